/*
 * Acts as a thin forwarding shell for a curb-and-gutter subassembly. Each of the four public
 * methods forwards by reflection to a proxy object from a runtime DLL that sits beside the host
 * executable. The static constructor runs once: it finds that DLL, checks its version, and caches
 * the proxy and its method handles in static fields. It also sets a status flag that all instances
 * share. When that flag is not Available, each public method calls ReportError instead.
 * ReportError binds lazily to the host's corridor state through AeccDbMgd.dll and records a severe
 * error saying whether the runtime was missing or outdated.
 */
using System;

#pragma warning disable 0162, 0219, 0414, 109

#region Namespace Subassembly

namespace Subassembly
{
    #region Curb_rectangular_and_concrete_gutter

    public class Curb_rectangular_and_concrete_gutter
    {
        /// <summary>
        /// Calls the proxy's Draw with no arguments. The proxy and its method handle are static, so
        /// every instance of this class drives the same proxy object.
        /// </summary>
        public void Draw()
        {
            if (_SACRuntimeFilesStatus == SACRuntimeFilesStatus.Available)
            {
                _DrawMethod.Invoke(_subassemblyProxy, null);
            }
            else
            {
                // This means Subassembly Composer runtime files are not available.
                ReportError();
            }
        }

        /// <summary>
        /// Same gate as Draw: forwards to the proxy's GetLogicalNames only when the runtime loaded
        /// and passed the version check.
        /// </summary>
        public void GetLogicalNames()
        {
            if (_SACRuntimeFilesStatus == SACRuntimeFilesStatus.Available)
            {
                _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
            }
            else
            {
                // This means Subassembly Composer runtime files are not available.
                ReportError();
            }
        }

        /// <summary>
        /// Forwards to the proxy's GetInputParameters under the same status gate.
        /// </summary>
        public void GetInputParameters()
        {
            if (_SACRuntimeFilesStatus == SACRuntimeFilesStatus.Available)
            {
                _GetInputParametersMethod.Invoke(_subassemblyProxy, null);
            }
            else
            {
                // This means Subassembly Composer runtime files are not available.
                ReportError();
            }
        }

        /// <summary>
        /// Forwards to the proxy's GetOutputParameters under the same status gate.
        /// </summary>
        public void GetOutputParameters()
        {
            if (_SACRuntimeFilesStatus == SACRuntimeFilesStatus.Available)
            {
                _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
            }
            else
            {
                // This means Subassembly Composer runtime files are not available.
                ReportError();
            }
        }
        #region Private methods

        /// <summary>
        /// Created once in the static constructor with the XAML path as its only constructor
        /// argument. It is assigned only on the branch that marks the status Available.
        /// </summary>
        private static object _subassemblyProxy;

        private static System.Reflection.MethodInfo _DrawMethod;

        private static System.Reflection.MethodInfo _GetLogicalNamesMethod;

        private static System.Reflection.MethodInfo _GetInputParametersMethod;

        private static System.Reflection.MethodInfo _GetOutputParametersMethod;

        /// <summary>
        /// Shared by all instances and decided once in the static constructor. Every public method
        /// and ReportError branch on this value.
        /// </summary>
        private static SACRuntimeFilesStatus _SACRuntimeFilesStatus;

        /// <summary>
        /// Stays null until the first ReportError call runs InitializeCorridorState. The null check
        /// in ReportError means that binding is normally done only once.
        /// </summary>
        private static object _corridorState;

        private static System.Reflection.MethodInfo _recordErrorMethod;

        /// <summary>
        /// Integer copies of the host's CorridorError.None and CorridorErrorLevel.Severe values.
        /// They are passed as the first two RecordError arguments.
        /// </summary>
        private static int _corridorError_None;

        private static int _corridorErrorLevel_Severe;

        /// <summary>
        /// Static constructor.
        /// </summary>
        static Curb_rectangular_and_concrete_gutter()
        {
            // Initialize local fields
            _subassemblyProxy = null;
            _DrawMethod = null;
            _GetLogicalNamesMethod = null;
            _GetInputParametersMethod = null;
            _GetOutputParametersMethod = null;
            // The enum's default value 0 is Available, so the flag is set to NotFound before any
            // check decides otherwise.
            _SACRuntimeFilesStatus = SACRuntimeFilesStatus.NotFound;

            _corridorState = null;
            _recordErrorMethod = null;

            // Initialize runtime data
            // Here we initialize Subassembly Composer runtime data to avoid 
            // referencing those assemblies while initializing the class.

            // Check if runtime assembly is available
            string workingDir = System.IO.Path.GetDirectoryName(
                System.Windows.Forms.Application.ExecutablePath);

            // The runtime DLL is looked up next to the host executable. The XAML file in
            // GetXamlFile is looked up next to this assembly instead.
            string runtimeFile = System.IO.Path.Combine(
                workingDir,
                "Subassembly.CivilRuntime.dll");

            if (System.IO.File.Exists(runtimeFile))
            {
                // Load the file and check version

                System.Reflection.Assembly runtimeAssembly = System.Reflection.Assembly.LoadFrom(runtimeFile);
                // The runtime must be at least as new as this assembly. For example, runtime 2.1
                // with this assembly at 2.0 gives Available, and runtime 1.9 gives OutDated.
                if (runtimeAssembly.GetName().Version >= System.Reflection.Assembly.GetExecutingAssembly().GetName().Version)
                {
                    // Get proxy type
                    Type proxyType = runtimeAssembly.GetType(
                        "Autodesk.SubassemblyComposer.CivilRuntime.SubassemblyProxy", true); // do throw

                    // Get proxied methods
                    _DrawMethod = proxyType.GetMethod("Draw");

                    _GetLogicalNamesMethod = proxyType.GetMethod("GetLogicalNames");

                    _GetInputParametersMethod = proxyType.GetMethod("GetInputParameters");

                    _GetOutputParametersMethod = proxyType.GetMethod("GetOutputParameters");

                    // Create the proxy object
                    string xamlFile = GetXamlFile();
                    // The status is set to Available only after the four method handles are
                    // fetched and this proxy has been created.
                    _subassemblyProxy = Activator.CreateInstance(proxyType, new object[] { xamlFile });

                    // Set the status as available
                    _SACRuntimeFilesStatus = SACRuntimeFilesStatus.Available;
                }
                else
                {
                    // runtime files are outdated
                    _SACRuntimeFilesStatus = SACRuntimeFilesStatus.OutDated;
                }
            }
            else
            {
                // runtime files are not available
                _SACRuntimeFilesStatus = SACRuntimeFilesStatus.NotFound;
            }
        }

        /// <summary>
        /// Builds the XAML path from the directory of this assembly's own file location, so the
        /// XAML file must ship beside this DLL.
        /// </summary>
        private static string GetXamlFile()
        {
            string subAssemblyWorkingDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

            string xamlFile = System.IO.Path.Combine(subAssemblyWorkingDir,
                "97c6ebec0d9d4211ab9c4dabcb02f694.xaml");

            return xamlFile;
        }

        private static void ReportError()
        {
            // The runtime files are not found or outdated. This might happen if the Subassembly
            // Composer doesn't install correctly. Report an error.

            if (_corridorState == null)
                InitializeCorridorState();

            // Only NotFound and OutDated produce a message. If the status is Available, nothing is
            // recorded.
            if (_SACRuntimeFilesStatus == SACRuntimeFilesStatus.NotFound)
            {
                string errorMsg = string.Format("{0} was created with Subassembly Composer, please visit Autodesk website (http://usa.autodesk.com/adsk/servlet/ps/dl/index?siteID=123112&id=2334440&linkID=9240698) to download the enabler extension.", "Curb_rectangular_and_concrete_gutter");

                // Arguments in RecordError order: error code, severity level, message text,
                // subassembly name, and a final true flag.
                _recordErrorMethod.Invoke(_corridorState, new object[] { _corridorError_None, _corridorErrorLevel_Severe, errorMsg, "Curb_rectangular_and_concrete_gutter", true });
            }
            else if (_SACRuntimeFilesStatus == SACRuntimeFilesStatus.OutDated)
            {
                string errorMsg = string.Format("{0} was created with newer Subassembly Composer, please visit Autodesk website (http://usa.autodesk.com/adsk/servlet/ps/dl/index?siteID=123112&id=2334440&linkID=9240698) to download the latest enabler extension.", "Curb_rectangular_and_concrete_gutter");

                _recordErrorMethod.Invoke(_corridorState, new object[] { _corridorError_None, _corridorErrorLevel_Severe, errorMsg, "Curb_rectangular_and_concrete_gutter", true });
            }
        }

        /// <summary>
        /// Binds to the host's corridor state by reflection and reads the two enum values that
        /// ReportError passes along. If AeccDbMgd.dll is absent, it throws instead.
        /// </summary>
        private static void InitializeCorridorState()
        {
            // Check if AeccDbMgd.dll is available
            string workingDir = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);

            string aeccDbMgdFile = System.IO.Path.Combine(
                workingDir,
                "AeccDbMgd.dll");

            if (System.IO.File.Exists(aeccDbMgdFile))
            {
                // Load the file and get acive corridor state
                System.Reflection.Assembly aeccDbMgdFileAssembly = System.Reflection.Assembly.LoadFrom(aeccDbMgdFile);
                // ActiveDocument is read as a static property, so the target is null.
                // CorridorState is then read as an instance property of the document it returns.
                Type aeccApplication = aeccDbMgdFileAssembly.GetType("Autodesk.Civil.ApplicationServices.CivilApplication");

                // Get activeDocument.CorridorState
                object activeDocument = aeccApplication.InvokeMember(
                    "ActiveDocument",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.GetProperty,
                    null,
                    null,
                    null
                    );
                _corridorState = activeDocument.GetType().InvokeMember(
                        "CorridorState",
                        System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetProperty,
                        null,
                        activeDocument,
                        null
                        );

                // Get related methods and values
                _recordErrorMethod = _corridorState.GetType().GetMethod("RecordError");

                Type corridorErrorType = aeccDbMgdFileAssembly.GetType("Autodesk.Civil.Runtime.CorridorError");

                System.Reflection.FieldInfo corridorErrorNoneField = corridorErrorType.GetField("None");
                // None is a static field, so the argument to GetValue is ignored. The boxed enum
                // value is unboxed to its int underlying value.
                _corridorError_None = (int)corridorErrorNoneField.GetValue(corridorErrorType);

                Type corridorErrorLevelType = aeccDbMgdFileAssembly.GetType("Autodesk.Civil.Runtime.CorridorErrorLevel");

                System.Reflection.FieldInfo corridorErrorLevelSevereField = corridorErrorLevelType.GetField("Severe");
                _corridorErrorLevel_Severe = (int)corridorErrorLevelSevereField.GetValue(corridorErrorLevelType);
            }
            else
            {
                // This exception propagates out through ReportError and the public method that
                // called it, so no corridor error is recorded in that case.
                throw new System.IO.FileNotFoundException("AeccDbMgd.dll is not found.");
            }
        }
        #endregion
    }

    #endregion

    #region SACRuntimeFilesStatus

    /// <summary>
    /// Internal used only.
    /// </summary>
    internal enum SACRuntimeFilesStatus
    {
        /// <summary>
        /// Explicit values, with Available as 0, which is also the default for an unassigned field
        /// of this type.
        /// </summary>
        Available = 0,
        NotFound = 1,
        OutDated = 2,
    }

    #endregion
}
#endregion

#pragma warning restore 0162, 0219, 0414, 109
