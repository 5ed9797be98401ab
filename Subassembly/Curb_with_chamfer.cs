/*
 * Forwards a corridor subassembly's four entry points to a runtime proxy that is loaded by
 * reflection from an assembly in the host executable's folder. The static constructor runs once
 * and sets a status: the proxy is built only when that assembly exists and its version is at least
 * this assembly's own. Each public method calls the matching proxy method when the status is
 * Available, and otherwise reports a severe corridor error. The error path lazily fetches the
 * active document's corridor state and two enum values, also by reflection, so this class needs no
 * compile-time reference to the host libraries.
 */
namespace Subassembly {
    using System;
    using System.IO;
    using System.Reflection;
    using System.Windows.Forms;
    public class Curb_with_chamfer {
        /// <summary>
        /// Shared by all instances. It stays null unless the runtime assembly loaded and passed the
        /// version check; in that case the four MethodInfo fields below are set as well.
        /// </summary>
        private static object _subassemblyProxy = null;
        private static MethodInfo _DrawMethod = null;
        private static MethodInfo _GetLogicalNamesMethod = null;
        private static MethodInfo _GetInputParametersMethod = null;
        private static MethodInfo _GetOutputParametersMethod = null;
        /// <summary>
        /// Read by every public method to choose between forwarding the call and reporting an
        /// error.
        /// </summary>
        private static SACRuntimeFilesStatus _SACRuntimeFilesStatus = SACRuntimeFilesStatus.NotFound;
        /// <summary>
        /// Filled on the first error report by InitializeCorridorState. Until then the two int
        /// fields below stay zero.
        /// </summary>
        private static object _corridorState = null;
        private static MethodInfo _recordErrorMethod = null;
        private static int _corridorError_None = 0;
        private static int _corridorErrorLevel_Severe = 0;
        static Curb_with_chamfer() {
            string executingDir = Path.GetDirectoryName(Application.ExecutablePath);
            string coreAssemblyPath = Path.Combine(executingDir, "Subassembly.CivilRuntime.dll");
            if (File.Exists(coreAssemblyPath)) {
                Assembly coreAssembly = Assembly.LoadFrom(coreAssemblyPath);
                // A runtime older than this assembly counts as OutDated; for example, runtime 1.2
                // against assembly 1.3 is rejected. An equal or newer runtime is accepted.
                if ((coreAssembly.GetName().Version >= Assembly.GetExecutingAssembly().GetName().Version)) {
                    // The true argument makes GetType throw rather than return null when the proxy
                    // type is missing, so the static constructor fails instead of leaving the
                    // method fields null.
                    Type type = coreAssembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.SubassemblyProxy", true);
                    _DrawMethod = type.GetMethod("Draw");
                    _GetLogicalNamesMethod = type.GetMethod("GetLogicalNames");
                    _GetInputParametersMethod = type.GetMethod("GetInputParameters");
                    _GetOutputParametersMethod = type.GetMethod("GetOutputParameters");
                    string xamlPath = GetXamlFile();
                    // The proxy is constructed with the path of the definition file that
                    // GetXamlFile builds next to this assembly.
                    _subassemblyProxy = System.Activator.CreateInstance(type, xamlPath);
                    _SACRuntimeFilesStatus = SACRuntimeFilesStatus.Available;
                }
                else {
                    _SACRuntimeFilesStatus = SACRuntimeFilesStatus.OutDated;
                }
            }
            else {
                _SACRuntimeFilesStatus = SACRuntimeFilesStatus.NotFound;
            }
        }
        /// <summary>
        /// Looks beside this assembly's own location, not beside the host executable where the
        /// constructor looks for the runtime.
        /// </summary>
        private static string GetXamlFile() {
            string assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string filepath = Path.Combine(assemblyDirectory, "c3fda3aa014240cd9f25fd264912170c.xaml");
            return filepath;
        }
        private static void ReportError() {
            string message = null;
            // The corridor state is fetched only on the first report and reused afterwards.
            if ((_corridorState == null)) {
                InitializeCorridorState();
            }
            // Only NotFound and OutDated produce a message. Both record it with the cached None
            // code, the Severe level and this subassembly's name.
            if ((_SACRuntimeFilesStatus == SACRuntimeFilesStatus.NotFound)) {
                message = String.Format("{0} was created with Subassembly Composer, please visit Autodesk website (http://usa.autodesk.com/adsk/servlet/ps/dl/index?siteID=123112&id=2334440&linkID=9240698) to download the enabler extension.", "Curb_with_chamfer");
                _recordErrorMethod.Invoke(_corridorState, new object[] {
                            _corridorError_None,
                            _corridorErrorLevel_Severe,
                            message,
                            "Curb_with_chamfer",
                            true});
            }
            else if ((_SACRuntimeFilesStatus == SACRuntimeFilesStatus.OutDated)) {
                message = String.Format("{0} was created with newer Subassembly Composer, please visit Autodesk website (http://usa.autodesk.com/adsk/servlet/ps/dl/index?siteID=123112&id=2334440&linkID=9240698) to download the latest enabler extension.", "Curb_with_chamfer");
                _recordErrorMethod.Invoke(_corridorState, new object[] {
                            _corridorError_None,
                            _corridorErrorLevel_Severe,
                            message,
                            "Curb_with_chamfer",
                            true});
            }
        }
        /// <summary>
        /// Reads the host's active document through a static property, then reads that document's
        /// CorridorState instance property. It caches RecordError and the numeric values of the
        /// None and Severe enum members, so ReportError can pass them as plain ints.
        /// </summary>
        private static void InitializeCorridorState() {
            string executingDir = Path.GetDirectoryName(Application.ExecutablePath);
            string aeccAssemblyPath = Path.Combine(executingDir, "AeccDbMgd.dll");
            if (File.Exists(aeccAssemblyPath)) {
                Assembly aeccAssembly = Assembly.LoadFrom(aeccAssemblyPath);
                Type aeccApplicationType = aeccAssembly.GetType("Autodesk.Civil.ApplicationServices.CivilApplication");
                object activeDocument = aeccApplicationType.InvokeMember("ActiveDocument", (BindingFlags.Static | 
                                (BindingFlags.Public | (BindingFlags.DeclaredOnly | BindingFlags.GetProperty))), null, null, null);
                _corridorState = activeDocument.GetType().InvokeMember("CorridorState", (BindingFlags.Instance | 
                                (BindingFlags.Public | (BindingFlags.DeclaredOnly | BindingFlags.GetProperty))), null, activeDocument, null);
                _recordErrorMethod = _corridorState.GetType().GetMethod("RecordError");
                Type corridorErrorType = aeccAssembly.GetType("Autodesk.Civil.Runtime.CorridorError");
                FieldInfo corridorErrorType_NoneField = corridorErrorType.GetField("None");
                _corridorError_None = (int)corridorErrorType_NoneField.GetValue(corridorErrorType);
                Type corridorErrorLevelType = aeccAssembly.GetType("Autodesk.Civil.Runtime.CorridorErrorLevel");
                FieldInfo corridorErrorLevelType_SevereField = corridorErrorLevelType.GetField("Severe");
                _corridorErrorLevel_Severe = (int)corridorErrorLevelType_SevereField.GetValue(corridorErrorLevelType);
            }
            else {
                // Without the host's corridor assembly there is nowhere to record the error, so
                // the report itself fails with this exception.
                throw new FileNotFoundException("AeccDbMgd.dll is not found.");
            }
        }
        /// <summary>
        /// All four entry points share this shape. The proxy method is invoked with no arguments,
        /// and any return value is discarded.
        /// </summary>
        public void GetLogicalNames() {
            if ((_SACRuntimeFilesStatus == SACRuntimeFilesStatus.Available)) {
                _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
            }
            else {
                ReportError();
            }
        }
        public void GetInputParameters() {
            if ((_SACRuntimeFilesStatus == SACRuntimeFilesStatus.Available)) {
                _GetInputParametersMethod.Invoke(_subassemblyProxy, null);
            }
            else {
                ReportError();
            }
        }
        public void GetOutputParameters() {
            if ((_SACRuntimeFilesStatus == SACRuntimeFilesStatus.Available)) {
                _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
            }
            else {
                ReportError();
            }
        }
        public void Draw() {
            if ((_SACRuntimeFilesStatus == SACRuntimeFilesStatus.Available)) {
                _DrawMethod.Invoke(_subassemblyProxy, null);
            }
            else {
                ReportError();
            }
        }
    }
}
