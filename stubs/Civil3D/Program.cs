// Stand-in for the host program, Civil 3D: loads a subassembly library, creates the named subassembly and
// calls it as a corridor rebuild does. Usage: mono Civil3D.exe <path of Subassembly.dll> <class's full name>
using System;
using System.Reflection;

namespace Civil3D
{
	static class Program
	{
		static int Main(string[] args)
		{
			try
			{
				Type type = Assembly.LoadFrom(args[0]).GetType(args[1], true);
				object subassembly = Activator.CreateInstance(type);
				foreach (string method in new[] { "GetLogicalNames", "GetInputParameters", "GetOutputParameters", "Draw" })
					type.GetMethod(method).Invoke(subassembly, null);
				return 0;
			}
			catch (Exception e)
			{
				while (e.InnerException != null)
					e = e.InnerException;
				Console.Error.WriteLine(e.Message);
				return 1;
			}
		}
	}
}
