using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace Subassembly
{
	public class Curb_with_rounding_and_paving_gutter
	{
		// The runtime assembly provides implementation details remoated from this code
		private static object _subassemblyProxy = null;
		private static MethodInfo _DrawMethod = null;
		private static MethodInfo _GetLogicalNamesMethod = null;
		private static MethodInfo _GetInputParametersMethod = null;
		private static MethodInfo _GetOutputParametersMethod = null;
		private static SACRuntimeFilesStatus _SACRuntimeFilesStatus = SACRuntimeFilesStatus.NotFound;

		// Corridor specific information to report errors and warnings
		private static object _corridorState = null;
		private static MethodInfo _recordErrorMethod = null;
		private static int _corridorError_None;
		private static int _corridorErrorLevel_Severe;

		// Static constructor, will be invoked when the class is first time used
		static Curb_with_rounding_and_paving_gutter()
		{
			// Try to load SAC runtime assembly
			String applicationFolder = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
			// The runtime DLL is expected beside the host executable rather than beside this
			// subassembly.
			String runtimeAssembly = Path.Combine(applicationFolder, "Subassembly.CivilRuntime.dll");
			if (File.Exists(runtimeAssembly))
			{
				Assembly assembly = Assembly.LoadFrom(runtimeAssembly);
				if (assembly.GetName().Version >= Assembly.GetExecutingAssembly().GetName().Version)
				{
					// Passing true makes a missing proxy type throw, aborting initialization.
					// Later uses of the type then fail with TypeInitializationException.
					Type proxyType = assembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.SubassemblyProxy", true);

					// Cache the references to save on runtime 
					_DrawMethod = proxyType.GetMethod("Draw");
					_GetLogicalNamesMethod = proxyType.GetMethod("GetLogicalNames");
					_GetInputParametersMethod = proxyType.GetMethod("GetInputParameters");
					_GetOutputParametersMethod = proxyType.GetMethod("GetOutputParameters");

					// XAML content is stored on disk
					String xamlFile = GetXamlFile();
					// The single string is passed as the only constructor argument.
					_subassemblyProxy = Activator.CreateInstance(proxyType, xamlFile);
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

		// Get the XAML file
		private static String GetXamlFile()
		{
			// Resolved from this assembly's own location.
			string subassemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			return Path.Combine(subassemblyFolder, "29fb0d84fc574479b05b58a393cd9304.xaml");
		}

		/// <summary>
		/// Show error message for corridor rebuild.
		/// </summary>
		static private void ReportError()
		{
			// The lookup runs once, on the first error. Later errors reuse the cached state.
			if (_corridorState == null)
				InitializeCorridorState();

			if (_SACRuntimeFilesStatus == SACRuntimeFilesStatus.NotFound)
			{

				String msg = String.Format("{0} was created with Subassembly Composer, please visit Autodesk website (http://usa.autodesk.com/adsk/servlet/ps/dl/index?siteID=123112&id=2334440&linkID=9240698) to download the enabler extension.", "Curb_with_rounding_and_paving_gutter");
				// The five arguments are positional and must stay in RecordError's parameter
				// order.
				_recordErrorMethod.Invoke(_corridorState, new object[] { _corridorError_None, _corridorErrorLevel_Severe, msg, "Curb_with_rounding_and_paving_gutter", true });
			}
			else if (_SACRuntimeFilesStatus == SACRuntimeFilesStatus.OutDated)
			{

				String msg = String.Format("{0} was created with newer Subassembly Composer, please visit Autodesk website (http://usa.autodesk.com/adsk/servlet/ps/dl/index?siteID=123112&id=2334440&linkID=9240698) to download the latest enabler extension.", "Curb_with_rounding_and_paving_gutter");
				_recordErrorMethod.Invoke(_corridorState, new object[] { _corridorError_None, _corridorErrorLevel_Severe, msg, "Curb_with_rounding_and_paving_gutter", true });
			}
		}

		/// <summary>
		/// Initialize the CorridorState
		/// </summary>
		static private void InitializeCorridorState()
		{
			String applicationFolder = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
			String aeccDbMgdAssembly = Path.Combine(applicationFolder, "AeccDbMgd.dll");
			// Without AeccDbMgd.dll this throws FileNotFoundException, which reaches the caller of
			// the public method.
			if (File.Exists(aeccDbMgdAssembly))
			{
				// Load corridor state.
				Assembly assembly = Assembly.LoadFrom(aeccDbMgdAssembly);

				Type contextType = assembly.GetType("Autodesk.Civil.ApplicationServices.CivilApplication");
				// DeclaredOnly limits the search to properties declared on the type itself.
				object doc = contextType.InvokeMember("ActiveDocument", BindingFlags.GetProperty | BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public, null, null, null);
				_corridorState = doc.GetType().InvokeMember("CorridorState", BindingFlags.GetProperty | BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public, null, doc, null);
				_recordErrorMethod = _corridorState.GetType().GetMethod("RecordError");
				Type corridorErrorType = assembly.GetType("Autodesk.Civil.Runtime.CorridorError");
				FieldInfo corridorError_NoneField = corridorErrorType.GetField("None");
				// The cast requires an int-backed enum. The object passed to GetValue is ignored
				// for a static field.
				_corridorError_None = (int)corridorError_NoneField.GetValue(corridorErrorType);

				Type corridorErrorLevelType = assembly.GetType("Autodesk.Civil.Runtime.CorridorErrorLevel");
				FieldInfo corridorErrorLevel_SevereField = corridorErrorLevelType.GetField("Severe");
				_corridorErrorLevel_Severe = (int)corridorErrorLevel_SevereField.GetValue(corridorErrorLevelType);
			}
			else
			{
				throw new FileNotFoundException("AeccDbMgd.dll is not found.");
			}
		}

		/// <summary>
		/// Construct the subassembly parameters
		/// </summary>
		public void GetLogicalNames()
		{
			// The handles and proxy are only set when the status is Available.
			if (_SACRuntimeFilesStatus == SACRuntimeFilesStatus.Available)
			{
				_GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
			}
			else
			{
				// Report the failure to corridor
				ReportError();
			}
		}

		/// <summary>
		/// This method is called before base parameters are read from Civil 3D into the subassembly graphical user interface.
		/// This allows the subassembly logic to alter or constrain parameters before they reach the user interface.
		/// </summary>
		public void GetInputParameters()
		{
			if (_SACRuntimeFilesStatus == SACRuntimeFilesStatus.Available)
			{
				_GetInputParametersMethod.Invoke(_subassemblyProxy, null);
			}
			else
			{
				// Report the failure to corridor
				ReportError();
			}
		}

		/// <summary>
		/// This method is called after base parameters are read from the subassembly graphical user interface into Civil 3D.  
		/// This allows the subassembly logic to alter or constrain parameters after they reach the user interface.
		/// </summary>
		public void GetOutputParameters()
		{
			if (_SACRuntimeFilesStatus == SACRuntimeFilesStatus.Available)
			{
				_GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
			}
			else
			{
				// Report the failure to corridor
				ReportError();
			}
		}

		/// <summary>
		/// Draw the subassembly
		/// </summary>
		public void Draw()
		{
			if (_SACRuntimeFilesStatus == SACRuntimeFilesStatus.Available)
			{
				_DrawMethod.Invoke(_subassemblyProxy, null);
			}
			else
			{
				// Report the failure to corridor
				ReportError();
			}
		}
	}
}
