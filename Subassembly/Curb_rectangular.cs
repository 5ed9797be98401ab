/*
 * Forwards a subassembly's entry points to a proxy that is loaded by reflection from a runtime DLL
 * in the host executable's folder. If that DLL is missing or older than this assembly, the calls
 * record a severe corridor error instead. The static constructor runs once: it sets the runtime
 * status and caches the proxy and its four MethodInfo objects. Each public method checks that
 * status before it invokes anything. Error reporting finds the corridor state on the first failure
 * and reuses it afterwards.
 */
using System;

namespace Subassembly
{
  public class Curb_rectangular
  {
    /// <summary>
    /// Proxy instance built from the XAML definition; it stays null unless the status becomes
    /// Available.
    /// </summary>
    static object _subassemblyProxy;
    static System.Reflection.MethodInfo _DrawMethod;
    static System.Reflection.MethodInfo _GetLogicalNamesMethod;
    static System.Reflection.MethodInfo _GetInputParametersMethod;
    static System.Reflection.MethodInfo _GetOutputParametersMethod;
    /// <summary>
    /// Set only by the static constructor; every public method branches on this value.
    /// </summary>
    static SACRuntimeFilesStatus _SACRuntimeFilesStatus;
    /// <summary>
    /// Stays null until the first ReportError call, and that null check is what triggers
    /// InitializeCorridorState.
    /// </summary>
    static object _corridorState;
    static System.Reflection.MethodInfo _recordErrorMethod;
    /// <summary>
    /// These two enum values are read by reflection and kept as ints so they can be passed to
    /// RecordError.
    /// </summary>
    static int _corridorError_None;
    static int _corridorErrorLevel_Severe;
    
    static Curb_rectangular()
    {
      _subassemblyProxy = null;
      _DrawMethod = null;
      _GetLogicalNamesMethod = null;
      _GetInputParametersMethod = null;
      _GetOutputParametersMethod = null;
      _SACRuntimeFilesStatus = SACRuntimeFilesStatus.NotFound;
      _corridorState = null;
      _recordErrorMethod = null;
      // The runtime is looked up in the host executable's folder, not in the folder of this
      // assembly.
      string currentProcessPath = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
      string subassemblyRuntime = System.IO.Path.Combine(currentProcessPath, "Subassembly.CivilRuntime.dll");
      if (System.IO.File.Exists(subassemblyRuntime))
      {
        System.Reflection.Assembly assembly = System.Reflection.Assembly.LoadFrom(subassemblyRuntime);
        // The runtime must be at least this assembly's version. For example, runtime 2.0 against
        // assembly 2.1 gives OutDated, and the proxy is never created.
        if (assembly.GetName().Version >= System.Reflection.Assembly.GetExecutingAssembly().GetName().Version)
        {
          // Passing true makes a missing type throw out of the static constructor instead of
          // returning null.
          Type t = assembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.SubassemblyProxy", true);
          _DrawMethod = t.GetMethod("Draw");
          _GetLogicalNamesMethod = t.GetMethod("GetLogicalNames");
          _GetInputParametersMethod = t.GetMethod("GetInputParameters");
          _GetOutputParametersMethod = t.GetMethod("GetOutputParameters");
          string xmlFile = GetXamlFile();
          // The proxy constructor receives the full path of the XAML file.
          _subassemblyProxy = Activator.CreateInstance(t, new object[] { xmlFile });
          // The status is set last, so Available implies that the proxy and all four methods are
          // assigned.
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
    static private string GetXamlFile()
    {
      // The XAML file is resolved next to this assembly, unlike the runtime DLL, which sits next
      // to the executable.
      string dllFolder = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
      string xmlfile = System.IO.Path.Combine(dllFolder, "c8e7fc08e3f044d29ad9727f0fb9e981.xaml");
      return xmlfile;
    }
    private static void ReportError()
    {
      if (_corridorState == null)
        InitializeCorridorState();

      // Only NotFound and OutDated produce a message; any other status records nothing.
      if (_SACRuntimeFilesStatus == SACRuntimeFilesStatus.NotFound)
      {
        string error = string.Format("{0} was created with Subassembly Composer, please visit Autodesk website (http://usa.autodesk.com/adsk/servlet/ps/dl/index?siteID=123112&id=2334440&linkID=9240698) to download the enabler extension.", "Curb_rectangular");

        // Arguments passed in order: error code None, level Severe, the message, the subassembly
        // name and a true flag.
        _recordErrorMethod.Invoke(_corridorState, new object[] { _corridorError_None, _corridorErrorLevel_Severe, error, "Curb_rectangular", true});
      }
       else if (_SACRuntimeFilesStatus == SACRuntimeFilesStatus.OutDated)
      {
        string error = string.Format("{0} was created with newer Subassembly Composer, please visit Autodesk website (http://usa.autodesk.com/adsk/servlet/ps/dl/index?siteID=123112&id=2334440&linkID=9240698) to download the latest enabler extension.", "Curb_rectangular");

        _recordErrorMethod.Invoke(_corridorState, new object[] { _corridorError_None, _corridorErrorLevel_Severe, error, "Curb_rectangular", true });
      }
    }
    private static void InitializeCorridorState()
    {
      string currentProcessPath = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
      string aeccDb = System.IO.Path.Combine(currentProcessPath, "AeccDbMgd.dll");
      if (System.IO.File.Exists(aeccDb))
      {
        System.Reflection.Assembly assembly = System.Reflection.Assembly.LoadFrom(aeccDb);
        Type type = assembly.GetType("Autodesk.Civil.ApplicationServices.CivilApplication");
        // ActiveDocument is a public static property declared on CivilApplication, so no target
        // object is passed.
        object activeDocument = type.InvokeMember("ActiveDocument", System.Reflection.BindingFlags.GetProperty | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, null, null);
        _corridorState = activeDocument.GetType().InvokeMember("CorridorState", System.Reflection.BindingFlags.GetProperty | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, null, activeDocument, null);
        _recordErrorMethod = _corridorState.GetType().GetMethod("RecordError");
        Type corridorErrorType = assembly.GetType("Autodesk.Civil.Runtime.CorridorError");
        System.Reflection.FieldInfo corridorError_NoneField = corridorErrorType.GetField("None");
        // For a static field, GetValue ignores its object argument.
        _corridorError_None = (int)corridorError_NoneField.GetValue(corridorErrorType);
        Type corridorErrorLevelType = assembly.GetType("Autodesk.Civil.Runtime.CorridorErrorLevel");
        System.Reflection.FieldInfo corridorErrorLevel_SevereField = corridorErrorLevelType.GetField("Severe");
        _corridorErrorLevel_Severe = (int)corridorErrorLevel_SevereField.GetValue(corridorErrorLevelType);
      }
      else
      {
        // Because this runs inside ReportError, the exception propagates out of whichever public
        // method failed.
        throw new System.IO.FileNotFoundException("AeccDbMgd.dll is not found.");
      }
    }
    
    /// <summary>
    /// The four public methods follow one pattern: when Available, call the matching parameterless
    /// proxy method and discard its result; otherwise report the error.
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
    
    /// <summary>
    /// Same pattern as above; with the runtime absent, drawing only records the error.
    /// </summary>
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
  }
}
