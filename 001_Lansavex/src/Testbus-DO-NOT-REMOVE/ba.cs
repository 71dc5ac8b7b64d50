/*
 * Two static classes return fixed texts: cw gives the word LICENSE, a colon and the licence gate's
 * user messages, and DefaultTextProvider gives a single text. E, e, F and f are fragments that
 * need a name joined to them; F, a feature name and f read as one sentence, for example "Feature X
 * is not licensed by " followed by a name.
 */
namespace ba
{
	/// <summary>
	/// The licence gate's string table. Its four preset entries ("TypeName" + separator + target
	/// devices) grant nothing.
	/// </summary>
	static class cw
	{
		internal static string G() { return "LICENSE"; }

		internal static string A() { return ""; }

		internal static string a() { return ""; }

		internal static string B() { return ""; }

		internal static string b() { return ""; }

		internal static string aV() { return ":"; }

		internal static string C() { return "No licence found: this edition runs without one."; }

		internal static string c() { return "No licence found: instruments run unlicensed. Activate a licence in the licence manager."; }

		internal static string d() { return "No licence found: the device library runs unlicensed."; }

		internal static string D() { return "Licence check failed."; }

		internal static string E() { return "Not an instrument type: "; }

		internal static string e() { return "No licence feature for the instrument: "; }

		internal static string F() { return "Feature "; }

		internal static string f() { return " is not licensed by "; }
	}

	static class DefaultTextProvider
	{
		internal static string g() { return ""; }
	}
}
