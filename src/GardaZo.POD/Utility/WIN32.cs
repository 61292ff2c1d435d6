using System;
using System.Runtime.InteropServices;

namespace GardaZo.POD.Utility
{
	/// <summary>
	/// Calls into the Windows API where there is one.
	/// </summary>
	public static class WIN32
	{
		/// <summary>
		/// Lets the given process bring its window to the foreground.
		/// </summary>
		/// <returns>False where it failed or there is no user32 (Mono on Linux).</returns>
		public static bool AllowSetForegroundWindow(int processId)
		{
			try
			{
				return NativeAllowSetForegroundWindow(processId);
			}
			catch (DllNotFoundException)
			{
				return false;
			}
			catch (EntryPointNotFoundException)
			{
				return false;
			}
		}

		[DllImport("user32.dll", EntryPoint = "AllowSetForegroundWindow")]
		private static extern bool NativeAllowSetForegroundWindow(int processId);
	}
}
