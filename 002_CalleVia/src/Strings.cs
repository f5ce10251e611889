/*
 * Builds the invariant-culture text reported when the process behind an ECM operation fails.
 */
using System.Globalization;

namespace CalleVia
{
	internal static class Strings
	{
		internal static string ECMOperationCalledProcessFailed(string operation)
		{
			return string.Format(CultureInfo.InvariantCulture, "ECM operation {0}: the called process failed.", operation);
		}
	}
}
