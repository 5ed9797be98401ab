/*
 * Forwards four subassembly operations to a runtime proxy that is loaded by reflection from a DLL
 * beside the host executable, so this assembly needs no compile-time reference to it. The static
 * constructor runs once per process: it finds the runtime DLL, checks that its assembly version is
 * at least this assembly's version, caches the proxy's method handles, and builds the proxy from a
 * XAML file stored next to this assembly. Each public method then either invokes its cached handle
 * on the shared proxy, or, when the runtime was missing or older, records a severe corridor error
 * through the host's corridor state. That corridor state is looked up lazily, on the first error.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace Subassembly
{
	public class Channel
	{
		#region constructors

		static Channel()
		{
			_subassemblyProxy = null;
			_DrawMethod = null;
			_GetLogicalNamesMethod = null;
			_GetInputParametersMethod = null;
			_GetOutputParametersMethod = null;
			_SACRuntimeFilesStatus = SACRuntimeFilesStatus.NotFound;
			_corridorState = null;
			_recordErrorMethod = null;

			string civilPath = Path.GetDirectoryName(Application.ExecutablePath);
			string runtimePath = Path.Combine(civilPath, "Subassembly.CivilRuntime.dll");

			if (File.Exists(runtimePath) == true)
			{
				Assembly runtimeAssembly = Assembly.LoadFrom(runtimePath);
				if (runtimeAssembly.GetName().Version >= Assembly.GetExecutingAssembly().GetName().Version)
				{
					// Passing true makes GetType throw instead of returning null when the proxy
					// type is absent, so the failure surfaces as a type-initialization exception
					// rather than as null handles.
					Type type = runtimeAssembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.SubassemblyProxy", true);

					_DrawMethod = type.GetMethod("Draw");
					_GetLogicalNamesMethod = type.GetMethod("GetLogicalNames");
					_GetInputParametersMethod = type.GetMethod("GetInputParameters");
					_GetOutputParametersMethod = type.GetMethod("GetOutputParameters");

					string filePath = GetXamlFile();
					// The proxy is built after every method handle is looked up and before the
					// status becomes Available, so Available means the proxy and all four handles
					// were assigned without an exception.
					_subassemblyProxy = Activator.CreateInstance(type, new object[] { filePath });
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
		/// Resolved against this assembly's own folder, not the executable folder used to find the
		/// runtime and host DLLs.
		/// </summary>
		private static string GetXamlFile()
		{
			string location = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			string path = Path.Combine(location, "42941ace2ecd4368914cd1aad0b10f9f.xaml");
			return path;
		}

		private static void ReportError()
		{
			// The lookup runs only while the corridor state is still null, so it happens at most
			// once per process once it succeeds.
			if (_corridorState == null) InitializeCorridorState();

			if (_SACRuntimeFilesStatus == SACRuntimeFilesStatus.NotFound)
			{
				string message = string.Format("{0} was created with Subassembly Composer, please visit Autodesk website " +
					"(http://usa.autodesk.com/adsk/servlet/ps/dl/index?siteID=123112&id=2334440&linkID=9240698) to download the enabler extension.",
					"Channel");
				_recordErrorMethod.Invoke(_corridorState, new object[] { _corridorError_None, _corridorErrorLevel_Severe, message, "Channel", true });
			}
			else if (_SACRuntimeFilesStatus == SACRuntimeFilesStatus.OutDated)
			{
				string message = string.Format("{0} was created with newer Subassembly Composer, please visit Autodesk website " +
					"(http://usa.autodesk.com/adsk/servlet/ps/dl/index?siteID=123112&id=2334440&linkID=9240698) to download the latest enabler extension.",
					"Channel");
				_recordErrorMethod.Invoke(_corridorState, new object[] { _corridorError_None, _corridorErrorLevel_Severe, message, "Channel", true });
			}
		}

		/// <summary>
		/// Reads the active document's corridor state via reflection, then caches its RecordError
		/// method and the integer values of the None error and Severe level, so ReportError can
		/// pass them as plain ints.
		/// </summary>
		private static void InitializeCorridorState()
		{
			string civilPath = Path.GetDirectoryName(Application.ExecutablePath);
			string aeccPath = Path.Combine(civilPath, "AeccDbMgd.dll");

			if (File.Exists(aeccPath) == true)
			{
				Assembly aeccAssembly = Assembly.LoadFrom(aeccPath);

				Type civilApplicationType = aeccAssembly.GetType("Autodesk.Civil.ApplicationServices.CivilApplication");
				object document = civilApplicationType.InvokeMember("ActiveDocument", 
					BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly | BindingFlags.GetProperty, 
					null, null, null);

				_corridorState = document.GetType().InvokeMember("CorridorState",
					BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly | BindingFlags.GetProperty,
					null, document, null);

				_recordErrorMethod = _corridorState.GetType().GetMethod("RecordError");

				var errType = aeccAssembly.GetType("Autodesk.Civil.Runtime.CorridorError");
				var noneField = errType.GetField("None");
				// The static field is read and its boxed enum value is cast to int.
				_corridorError_None = (int)noneField.GetValue(errType);

				var errLevelType = aeccAssembly.GetType("Autodesk.Civil.Runtime.CorridorErrorLevel");
				var severeField = errLevelType.GetField("Severe");
				_corridorErrorLevel_Severe = (int)severeField.GetValue(errLevelType);
			}
			else
			{
				// Thrown when the host's managed library is not beside the executable, in which
				// case ReportError records nothing.
				throw new FileNotFoundException("AeccDbMgd.dll is not found.");
			}
		}

		#endregion constructors

		#region methods

		/// <summary>
		/// The proxy method is invoked with no arguments, and any return value is discarded; the
		/// other three public methods follow the same pattern.
		/// </summary>
		public void GetLogicalNames()
		{
			if (_SACRuntimeFilesStatus == SACRuntimeFilesStatus.Available)
			{
				_GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
			}
			else
			{
				ReportError();
			}
		}

		public void GetInputParameters()
		{
			if (_SACRuntimeFilesStatus == SACRuntimeFilesStatus.Available)
			{
				_GetInputParametersMethod.Invoke(_subassemblyProxy, null);
			}
			else
			{
				ReportError();
			}
		}

		public void GetOutputParameters()
		{
			if (_SACRuntimeFilesStatus == SACRuntimeFilesStatus.Available)
			{
				_GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
			}
			else
			{
				ReportError();
			}
		}

		public void Draw()
		{
			if (_SACRuntimeFilesStatus == SACRuntimeFilesStatus.Available)
			{
				_DrawMethod.Invoke(_subassemblyProxy, null);
			}
			else
			{
				ReportError();
			}
		}

		#endregion methods

		#region variables

		/// <summary>
		/// All fields are static, so every Channel instance shares one proxy, one status, and one
		/// cached corridor state.
		/// </summary>
		static private object _subassemblyProxy;
		static private MethodInfo _DrawMethod;
		static private MethodInfo _GetLogicalNamesMethod;
		static private MethodInfo _GetInputParametersMethod;
		static private MethodInfo _GetOutputParametersMethod;
		static private SACRuntimeFilesStatus _SACRuntimeFilesStatus;

		static private object _corridorState;
		static private MethodInfo _recordErrorMethod;
		static private int _corridorError_None;
		static private int _corridorErrorLevel_Severe;

		#endregion variables
	}
}
