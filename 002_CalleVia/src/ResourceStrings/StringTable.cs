// Stand-in for the obfuscator's table of hidden strings. The table is not decoded: GetString
// returns the id itself as invariant text, so whatever a hidden string names (the splash image,
// the StartupUri, the App resource locator, the mutex and the log texts) is not found here.
using System.Globalization;

namespace ResourceStrings
{
	internal static class StringTable
	{
		internal static string GetString(int id)
		{
			return id.ToString(CultureInfo.InvariantCulture);
		}
	}
}
