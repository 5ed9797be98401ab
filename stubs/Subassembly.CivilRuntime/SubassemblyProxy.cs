// Stand-in for the Subassembly Composer runtime, Subassembly.CivilRuntime.dll: a proxy loads a subassembly's
// XAML file and each call writes "<x:Class of that XAML>: <method name>" to standard output.
using System;
using System.Xml;

namespace Autodesk.SubassemblyComposer.CivilRuntime
{
	public class SubassemblyProxy
	{
		private readonly string _className;

		public SubassemblyProxy(string xamlFile)
		{
			XmlDocument xaml = new XmlDocument();
			xaml.Load(xamlFile);
			_className = xaml.DocumentElement.GetAttribute("Class", "http://schemas.microsoft.com/winfx/2006/xaml");
		}

		public void GetLogicalNames() { Console.WriteLine(_className + ": GetLogicalNames"); }

		public void GetInputParameters() { Console.WriteLine(_className + ": GetInputParameters"); }

		public void GetOutputParameters() { Console.WriteLine(_className + ": GetOutputParameters"); }

		public void Draw() { Console.WriteLine(_className + ": Draw"); }
	}
}
