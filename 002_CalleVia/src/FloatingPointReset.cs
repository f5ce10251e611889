/*
 * Exposes the C runtime's _fpreset from msvcr100.dll, which reinitializes the floating-point
 * package, through Action.
 */
using System.Runtime.InteropServices;

namespace CalleVia
{
	public class FloatingPointReset
	{
		[DllImport("msvcr100.dll", EntryPoint = "_fpreset", CallingConvention = CallingConvention.Cdecl)]
		public static extern int _fpreset();

		public static void Action()
		{
			FloatingPointReset._fpreset();
		}
	}
}
