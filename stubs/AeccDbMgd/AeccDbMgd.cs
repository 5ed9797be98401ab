// Stand-in for Civil 3D's AeccDbMgd.dll: only the members that the subassemblies reach by reflection
// to record a corridor error. RecordError writes the error as one line to standard output.
using System;

namespace Autodesk.Civil.ApplicationServices
{
	public class CivilApplication
	{
		public static CivilDocument ActiveDocument { get; } = new CivilDocument();
	}

	public class CivilDocument
	{
		public Autodesk.Civil.Runtime.CorridorState CorridorState { get; } = new Autodesk.Civil.Runtime.CorridorState();
	}
}

namespace Autodesk.Civil.Runtime
{
	public enum CorridorError { None }

	public enum CorridorErrorLevel { Severe }

	public class CorridorState
	{
		public void RecordError(CorridorError error, CorridorErrorLevel level, string message, string source, bool flag)
		{
			Console.WriteLine("{0} {1}: {2}", level, source, message);
		}
	}
}
