/*
 * Forwards a subassembly's entry points by reflection to a proxy object from a runtime library
 * found beside the host executable. The static constructor loads that library once and checks its
 * version against this assembly's. It then binds the proxy's Draw, GetLogicalNames,
 * GetInputParameters and GetOutputParameters methods and builds the proxy from a XAML file. The
 * outcome goes into a shared status field. Each public method either invokes the bound proxy
 * method or logs a severe error through the host's corridor state, which is looked up when the
 * first error is reported.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
namespace Subassembly
{
	public class Curb_with_rounding_and_concrete_gutter
	{
		private static object _subassemblyProxy;
		private static MethodInfo _DrawMethod;
		private static MethodInfo _GetLogicalNamesMethod;
		private static MethodInfo _GetInputParametersMethod;
		private static MethodInfo _GetOutputParametersMethod;
		/// <summary>
		/// Set in the static constructor; only Available means the proxy and the four method fields
		/// were assigned, and every public method branches on it.
		/// </summary>
		private static SACRuntimeFilesStatus _SACRuntimeFilesStatus;
		private static object _corridorState;
		private static MethodInfo _recordErrorMethod;
		/// <summary>
		/// Integer values of the host's error enum members None and Severe, read in
		/// InitializeCorridorState and passed to RecordError.
		/// </summary>
		private static int _corridorError_None;
		private static int _corridorErrorLevel_Severe;
		static Curb_with_rounding_and_concrete_gutter() {
			_subassemblyProxy = null;
			_DrawMethod = null;
			_GetLogicalNamesMethod = null;
			_GetInputParametersMethod = null;
			_GetOutputParametersMethod = null;
			_SACRuntimeFilesStatus = SACRuntimeFilesStatus.NotFound;
			_corridorState = null;
			_recordErrorMethod = null;
			string applicationInstallationPath = Path.GetDirectoryName(Application.ExecutablePath);
			string subassemblyRuntimeDllPath = Path.Combine(applicationInstallationPath, "Subassembly.CivilRuntime.dll");
			if (File.Exists(subassemblyRuntimeDllPath))
			{
				Assembly subassemblyRuntimeDll = Assembly.LoadFrom(subassemblyRuntimeDllPath);
				// The runtime must be at least as new as this assembly: for example, runtime 2.0
				// against this assembly's 2.1 gives OutDated, and no methods are bound.
				if (subassemblyRuntimeDll.GetName().Version >= Assembly.GetExecutingAssembly().GetName().Version)
				{
					// Passing true makes GetType throw when the proxy type is absent instead of
					// returning null.
					Type civilRuntimeSubassemblyProxy = subassemblyRuntimeDll.GetType("Autodesk.SubassemblyComposer.CivilRuntime.SubassemblyProxy", true);
					_DrawMethod = civilRuntimeSubassemblyProxy.GetMethod("Draw");
					_GetLogicalNamesMethod = civilRuntimeSubassemblyProxy.GetMethod("GetLogicalNames");
					_GetInputParametersMethod = civilRuntimeSubassemblyProxy.GetMethod("GetInputParameters");
					_GetOutputParametersMethod = civilRuntimeSubassemblyProxy.GetMethod("GetOutputParameters");
					// The XAML path is the proxy's only constructor argument.
					string xamlFilePath = GetXamlFile();
					_subassemblyProxy =
							Activator.CreateInstance(
							 civilRuntimeSubassemblyProxy, new object[] 
							{
								xamlFilePath
							});
					_SACRuntimeFilesStatus = SACRuntimeFilesStatus.Available;
				}
				else
				{
					_SACRuntimeFilesStatus = SACRuntimeFilesStatus.OutDated;
				}
			}
			else
			{
				_SACRuntimeFilesStatus = SACRuntimeFilesStatus.NotFound;
			}
		}
		/// <summary>
		/// Resolves against this assembly's own location, not the executable folder used for the
		/// runtime library.
		/// </summary>
		private static string GetXamlFile() {
			string dllFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			string xamlFilePath = Path.Combine(dllFolder, "728ed632aba34e9d8e6acb35134df011.xaml");
			return xamlFilePath;
		}
		private static void ReportError() {
			string message;
			// The corridor state and RecordError method are looked up on the first report and then
			// reused by later reports.
			if (_corridorState == null)
				InitializeCorridorState();
			// Only NotFound and OutDated build a message; the public methods call this only when
			// the status is not Available.
			if (_SACRuntimeFilesStatus == SACRuntimeFilesStatus.NotFound) {
				message =
				 string.Format(
				 "{0} was created with Subassembly Composer, please visit Autodesk website (http://usa.autodesk.com/adsk/servlet/ps/dl/index?siteID=123112&id=2334440&linkID=9240698) to download the enabler extension.", "Curb_with_rounding_and_concrete_gutter");
				// Arguments follow RecordError's parameter order: error code, level, message,
				// source name, then a true flag.
				_recordErrorMethod.Invoke(_corridorState, 
				 new object[]
				{
					_corridorError_None,
					_corridorErrorLevel_Severe,
					message,
					"Curb_with_rounding_and_concrete_gutter",
					true
				});
			}
			else if (_SACRuntimeFilesStatus == SACRuntimeFilesStatus.OutDated) {
				message =
				 string.Format(
				 "{0} was created with newer Subassembly Composer, please visit Autodesk website (http://usa.autodesk.com/adsk/servlet/ps/dl/index?siteID=123112&id=2334440&linkID=9240698) to download the latest enabler extension.", "Curb_with_rounding_and_concrete_gutter");
				_recordErrorMethod.Invoke(_corridorState, 
				 new object[]
				{
					_corridorError_None,
					_corridorErrorLevel_Severe,
					message,
					"Curb_with_rounding_and_concrete_gutter",
					true
				});
			}
		}
		/// <summary>
		/// Reads the host's static ActiveDocument property, takes that document's CorridorState and
		/// binds its RecordError method. It throws FileNotFoundException when the host's managed
		/// library is not beside the executable.
		/// </summary>
		private static void InitializeCorridorState() {
			string apppath = Path.GetDirectoryName(Application.ExecutablePath);
			string dllPath = Path.Combine(apppath, "AeccDbMgd.dll");
			if (File.Exists(dllPath))
			{
				Assembly aecDll = Assembly.LoadFrom(dllPath);
				Type civilApplicationType = aecDll.GetType("Autodesk.Civil.ApplicationServices.CivilApplication");
				object doc = civilApplicationType.InvokeMember("ActiveDocument", BindingFlags.GetProperty | BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public, null, null, null);
				_corridorState = doc.GetType().InvokeMember("CorridorState", BindingFlags.GetProperty | BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public, null, doc, null);
				_recordErrorMethod = _corridorState.GetType().GetMethod("RecordError");
				Type corridorErrorType = aecDll.GetType("Autodesk.Civil.Runtime.CorridorError");
				FieldInfo corridorErrorEnum_None = corridorErrorType.GetField("None");
				// The Type passed as target is ignored, because GetValue on a static field does
				// not use its target argument.
				_corridorError_None = (int)corridorErrorEnum_None.GetValue(corridorErrorType);
				Type corridorErrorLevelType = aecDll.GetType("Autodesk.Civil.Runtime.CorridorErrorLevel");
				FieldInfo corridorErrorLevelEnum_Severe = corridorErrorLevelType.GetField("Severe");
				_corridorErrorLevel_Severe = (int)corridorErrorLevelEnum_Severe.GetValue(corridorErrorLevelType);
			}
			else
			{
				throw new FileNotFoundException("AeccDbMgd.dll is not found.");
			}
		}
		/// <summary>
		/// Whatever the proxy call returns is discarded; the same check on the status gates all
		/// four entry points.
		/// </summary>
		public void GetLogicalNames() {
			if (_SACRuntimeFilesStatus == SACRuntimeFilesStatus.Available)
			{
				_GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
			}
			else
			{
				ReportError();
			}
		}
		public void GetInputParameters() {
			if (_SACRuntimeFilesStatus == SACRuntimeFilesStatus.Available)
			{
				_GetInputParametersMethod.Invoke(_subassemblyProxy, null);
			}
			else
			{
				ReportError();
			}
		}
		public void GetOutputParameters() {
			if (_SACRuntimeFilesStatus == SACRuntimeFilesStatus.Available)
			{
				_GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
			}
			else
			{
				ReportError();
			}
		}
		/// <summary>
		/// Invokes the proxy's Draw when the runtime is Available; otherwise the missing or
		/// outdated runtime is reported as an error.
		/// </summary>
		public void Draw() {
			if (_SACRuntimeFilesStatus == SACRuntimeFilesStatus.Available)
			{
				_DrawMethod.Invoke(_subassemblyProxy, null);
			}
			else
			{
				ReportError();
			}
		}
	}
}
