/*
 * Holds a trace switch that defaults to true and a WriteLine whose calls compile only in DEBUG
 * builds and whose body is empty.
 */
using System.Diagnostics;

namespace FLEXOBJ
{
	static internal class ObjTrace
	{
		[Conditional("DEBUG")]
		static public void WriteLine(string message, bool bForceToWrite = false)
		{
		}
		
		public static bool TraceEnabled { get; set; } = true;
	}
}
