using System.Diagnostics;

namespace caltatra.DevTools
{
	/// <summary>
	/// Diagnostic trace of the library; the lines go to the trace listeners only.
	/// </summary>
	public static class Tracer
	{
		/// <summary>
		/// Writes one line to System.Diagnostics.Trace.
		/// </summary>
		public static void WriteLine(string _line)
		{
			Trace.WriteLine(_line);
		}
	}
}
