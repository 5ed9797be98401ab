/*
 * Builds a helper DLL from a text template by filling three placeholders and compiling it with the
 * CodeDom C# compiler. It then loads the DLL by reflection and forwards four parameterless calls
 * to one shared instance of the proxy type. The static constructor runs once for the type. It
 * compiles the DLL beside the running assembly when the DLL is absent or older than the template,
 * then loads it. The instance methods hold no state of their own and rely on the static proxy
 * object and cached MethodInfo handles being filled first.
 */
using System;
using System.Reflection;
using System.IO;
using Microsoft.CSharp;
using System.CodeDom.Compiler;
using System.Windows.Forms;

namespace Subassembly
{
    internal class FŐÚT_Átmenő_sáv
    {
        /// <summary>
        /// One proxy object shared by every instance of this class; it stays null if loading fails.
        /// </summary>
        private static object _subassemblyProxy;
        /// <summary>
        /// Reflection handles are set together in InitializeMethods, and each stays null if an
        /// earlier step there threw.
        /// </summary>
        private static System.Reflection.MethodInfo _DrawMethod;
        private static System.Reflection.MethodInfo _GetLogicalNamesMethod;
        private static System.Reflection.MethodInfo _GetInputParametersMethod;
        private static System.Reflection.MethodInfo _GetOutputParametersMethod;

        static FŐÚT_Átmenő_sáv()
        {
            // Every cached member is reset before any attempt, so a failed load leaves them all
            // null.
            _subassemblyProxy = null;
            _DrawMethod = null;
            _GetLogicalNamesMethod = null;
            _GetInputParametersMethod = null;
            _GetOutputParametersMethod = null;

            // The DLL path comes from this assembly's folder, while the template comes from the
            // host executable's folder, and the two may differ.
            var currentFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var proxyDll = Path.Combine(currentFolder, "c344837d3b3b48dda7fb1238b4df73ad_Proxy.dll");
            var appFolder = Path.GetDirectoryName(Application.ExecutablePath);
            var templateFile = Path.Combine(appFolder, "ProxyDllTemplate.tpl");
            // When the DLL is missing, the template must exist, or ReadAllText throws and the type
            // fails to initialize.
            if(!File.Exists(proxyDll))
            {
                //if the proxy dll has not been created yet, generate it by template file
                var codes = File.ReadAllText(templateFile);
                // These three replacements are repeated in the rebuild branch below, so both
                // copies must stay in step.
                codes = codes.Replace("%SubassemblyClassName_Proxy%", "FŐÚT_Átmenő_sáv");
                codes = codes.Replace("%XamlFileName_Proxy%", "c344837d3b3b48dda7fb1238b4df73ad");
                codes = codes.Replace("%Version_Proxy%", "13.0.1361.0");
                var referencedAssemblyPaths = new string[]{
                        "System.Windows.Forms.dll","Microsoft.CSharp.dll","System.dll"
                    };

                //compile proxy dll
                CompileCodes(codes, referencedAssemblyPaths, proxyDll);
            }
            else
            {
                //if the proxy dll has been created previously, some old version proxy dlls may be loaded
                //wrongly by Civil core for its filename is certain. 
                //For preventing this problem happened, we delete the proxy dll if its create time is earlier
                //than the tpl file's modification time.
                if(File.Exists(templateFile))
                {
                    //get the tpl file's modification time
                    var templateChangedTime = File.GetLastWriteTime(templateFile);

                    //get the proxy dll's creation time.
                    var proxyCreationTime = File.GetLastWriteTime(proxyDll);
                    // Both sides use last-write time: a DLL written at 10:00 with a template
                    // edited at 10:05 gives true and triggers a rebuild, while equal times keep
                    // the DLL.
                    if(proxyCreationTime < templateChangedTime)
                    {
                        //if tpl changed, the dll is an old version
                        var codes = File.ReadAllText(templateFile);
                        codes = codes.Replace("%SubassemblyClassName_Proxy%", "FŐÚT_Átmenő_sáv");
                        codes = codes.Replace("%XamlFileName_Proxy%", "c344837d3b3b48dda7fb1238b4df73ad");
                        codes = codes.Replace("%Version_Proxy%", "13.0.1361.0");
                        var referencedAssemblyPaths = new string[]{
                            "System.Windows.Forms.dll","Microsoft.CSharp.dll","System.dll"
                        };

                        //delete the old dll
                        if(File.Exists(proxyDll))
                        {
                            // The existing file is removed so the compiler can write a fresh one
                            // to the same path.
                            File.Delete(proxyDll);
                        }
                        //compile proxy dll
                        CompileCodes(codes, referencedAssemblyPaths, proxyDll);
                    }
                }
            }
			// This runs on every path, including when no template exists and an existing DLL is
			// kept without a check.
			InitializeMethods(proxyDll);        
        }

        private static void InitializeMethods(string dllFile)
        {
            try
            {
                // The type lookup uses throwOnError true, so a missing type throws, the empty
                // catch absorbs it, and the handles after that point stay null.
                var assembly = System.Reflection.Assembly.LoadFrom(dllFile);
                Type typeSubassemblyProxy = assembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.FŐÚT_Átmenő_sáv", true);
                 _DrawMethod = typeSubassemblyProxy.GetMethod("Draw");
                 _GetLogicalNamesMethod = typeSubassemblyProxy.GetMethod("GetLogicalNames");
                 _GetInputParametersMethod = typeSubassemblyProxy.GetMethod("GetInputParameters");
                 _GetOutputParametersMethod = typeSubassemblyProxy.GetMethod("GetOutputParameters");
                _subassemblyProxy = Activator.CreateInstance(typeSubassemblyProxy);
            }
            catch(Exception)
            {
            }
        }

        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument asks for debug information, and the assembly is written to
            // outputDLLPath rather than kept only in memory.
            CompilerParameters compilerParameters = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
            compilerParameters.GenerateExecutable = false;
            using(CSharpCodeProvider codeProvider = new CSharpCodeProvider())
            {
                var results = codeProvider.CompileAssemblyFromSource(compilerParameters, new string[] { sourceCodes });
                // Compile errors become an exception, which escapes the static constructor as a
                // type-initialization failure.
                if(results.Errors.HasErrors)
                {
                    throw new ApplicationException("Failed to compile assembly from source!" + results.Errors.ToString());
                }

            }
        }

        public void Draw()
        {
			// The call passes no arguments and drops any return value, and an exception thrown
			// inside the proxy arrives wrapped in TargetInvocationException.
			_DrawMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetLogicalNames()
        {
			// This uses the same forwarding as Draw, on the same shared proxy object.
			_GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetOutputParameters()
        {
			// The proxy's result is not returned to the caller.
			_GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetInputParameters()
        {
			// Like the others, this needs the static constructor to have cached the handle, or
			// Invoke is called on null.
			_GetInputParametersMethod.Invoke(_subassemblyProxy, null);
        }
    }
}
