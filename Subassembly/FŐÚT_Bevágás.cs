using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.CSharp;

namespace Subassembly
{
	/// <summary>
	/// Each public call is forwarded by reflection to a proxy type. That type is compiled at first
	/// use from a shared template and held in static fields, so every instance shares one proxy
	/// object.
	/// </summary>
	internal class FŐÚT_Bevágás
	{
		/// <summary>
		/// Generates the proxy assembly when it is missing or older than the template, then loads it.
		/// </summary>
		static FŐÚT_Bevágás()
		{
			_subassemblyProxy = null;
			_DrawMethod = null;
			_GetLogicalNamesMethod = null;
			_GetInputParametersMethod = null;
			_GetOutputParametersMethod = null;
			string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

			// The proxy dll sits next to this assembly, while the template is read from the host
			// executable's folder. These may be different folders.
			string proxyDllPath = Path.Combine(directory, "132516de4a014809a6ab1b6194c32e15_Proxy.dll");
			string templateFilePath = Path.GetDirectoryName(Application.ExecutablePath);
			templateFilePath = Path.Combine(templateFilePath, "ProxyDllTemplate.tpl");
			
			bool generateProxyDll = false;
			// Rebuild when the dll is missing, or when the template was written strictly later
			// than the dll. Equal times keep the dll. If neither file exists, the read below
			// throws, the static constructor fails, and every use of this class throws
			// TypeInitializationException.
			if(File.Exists(proxyDllPath) == false)
				generateProxyDll = true;
			else
			{
				///Keeps the existing proxy if the template file doesn't exist;
				if(File.Exists(templateFilePath))
				{
					DateTime proxyDllModified = File.GetLastWriteTime(proxyDllPath);
					DateTime templateFileModified = File.GetLastWriteTime(templateFilePath);
					if(proxyDllModified < templateFileModified)
						generateProxyDll = true;
				}
			}
			
			if(generateProxyDll)
			{
				///Creates the source codes of the temporary assembly;
				string templateCodes = File.ReadAllText(templateFilePath);
				// The class name put in here must match the type name that InitializeMethods looks
				// up.
				string sourceCodes = templateCodes.Replace("%SubassemblyClassName_Proxy%", "FŐÚT_Bevágás");
				sourceCodes = sourceCodes.Replace("%XamlFileName_Proxy%", "132516de4a014809a6ab1b6194c32e15");
				sourceCodes = sourceCodes.Replace("%Version_Proxy%", "13.0.1361.0");

				///Extra assemblies that should be referenced;
				string winformSystemAssembly = @"System.Windows.Forms.dll";
				string cSharpAssembly = @"Microsoft.CSharp.dll";
				string systemAssembly = @"System.dll";
				string[] assembliesReferenced = new string[] { winformSystemAssembly, cSharpAssembly, systemAssembly };

				// Deleting first means a failed compile leaves no dll, so the next process
				// regenerates it.
				if(File.Exists(proxyDllPath))
					File.Delete(proxyDllPath);

				///Compiles the temporary assembly;
				CompileCodes(sourceCodes, assembliesReferenced, proxyDllPath);
			}

			///Initializes the static method references;
			InitializeMethods(proxyDllPath);
		}
		
		private static void InitializeMethods(string dllFile)
		{
			try
			{
				// If anything here throws, the fields stay null and each public call throws
				// NullReferenceException.
				Assembly asm = Assembly.LoadFrom(dllFile);
				Type proxy = asm.GetType("Autodesk.SubassemblyComposer.CivilRuntime.FŐÚT_Bevágás", true);
				_DrawMethod = proxy.GetMethod("Draw");
				_GetLogicalNamesMethod = proxy.GetMethod("GetLogicalNames");
				_GetInputParametersMethod = proxy.GetMethod("GetInputParameters");
				_GetOutputParametersMethod = proxy.GetMethod("GetOutputParameters");
				_subassemblyProxy = Activator.CreateInstance(proxy);
			}
			catch(Exception )
			{
				///The old dll may block the new dll to be generated. If so, this error will be caught;
			}
		}

		private static void CompileCodes(string sourceCodes, 
			string[] assembliesReferenced, 
			string outputDLLPath)
		{
			// The third argument asks for debug information. GenerateExecutable false makes a
			// library.
			System.CodeDom.Compiler.CompilerParameters cp = new System.CodeDom.Compiler.CompilerParameters(assembliesReferenced, outputDLLPath, true);
			cp.GenerateExecutable = false;
			using(CSharpCodeProvider provider = new CSharpCodeProvider())
			{
				System.CodeDom.Compiler.CompilerResults cr = provider.CompileAssemblyFromSource(cp, sourceCodes);
				if(cr.Errors.HasErrors)
				{
					// This escapes the static constructor, so the class cannot be used for the
					// rest of the process.
					throw new ApplicationException("Failed to compile assembly from source!" + cr.Errors.ToString());
				}
			}
		}

		private static object _subassemblyProxy;
		private static System.Reflection.MethodInfo _DrawMethod;
		private static System.Reflection.MethodInfo _GetLogicalNamesMethod;
		private static System.Reflection.MethodInfo _GetInputParametersMethod;
		private static System.Reflection.MethodInfo _GetOutputParametersMethod;

#region Public functions

		/// <summary>
		/// Public function Draw
		/// </summary>
		public void Draw()
		{
			_DrawMethod.Invoke(_subassemblyProxy, null);
		}

		/// <summary>
		/// Public function GetLogicalNames
		/// </summary>
		public void GetLogicalNames()
		{
			_GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
		}

		/// <summary>
		/// Public function GetOutputParameters
		/// </summary>
		public void GetOutputParameters()
		{
			_GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
		}

		/// <summary>
		/// Public function GetInputParameters
		/// </summary>
		public void GetInputParameters()
		{
			_GetInputParametersMethod.Invoke(_subassemblyProxy, null);
		}
#endregion
	}
}
