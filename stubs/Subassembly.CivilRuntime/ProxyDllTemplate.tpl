// Stand-in for Subassembly Composer's ProxyDllTemplate.tpl: the source of a subassembly's proxy DLL, whose
// class creates the runtime's SubassemblyProxy for its XAML file beside the proxy DLL and forwards the four calls to it.
using System;
using System.IO;
using System.Reflection;

[assembly: AssemblyVersion("%Version_Proxy%")]

namespace Autodesk.SubassemblyComposer.CivilRuntime
{
	public class %SubassemblyClassName_Proxy%
	{
		private object _subassemblyProxy;

		public %SubassemblyClassName_Proxy%()
		{
			string hostFolder = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
			Assembly runtime = Assembly.LoadFrom(Path.Combine(hostFolder, "Subassembly.CivilRuntime.dll"));
			Type proxyType = runtime.GetType("Autodesk.SubassemblyComposer.CivilRuntime.SubassemblyProxy", true);
			string xamlFile = Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), "%XamlFileName_Proxy%.xaml");
			_subassemblyProxy = Activator.CreateInstance(proxyType, new object[] { xamlFile });
		}

		public void GetLogicalNames() { Forward("GetLogicalNames"); }

		public void GetInputParameters() { Forward("GetInputParameters"); }

		public void GetOutputParameters() { Forward("GetOutputParameters"); }

		public void Draw() { Forward("Draw"); }

		private void Forward(string method)
		{
			_subassemblyProxy.GetType().GetMethod(method).Invoke(_subassemblyProxy, null);
		}
	}
}
