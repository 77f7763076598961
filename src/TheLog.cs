using System;

namespace Garranix.Classes {
    /// <summary>
    /// The library's log: one console line a call, warnings and errors marked as such.
    /// </summary>
    static class TheLog {
        public static void WriteLine(string sFormat, params object[] args) {
            WriteLine(LogType.Info, sFormat, args);
        }

        public static void WriteLine(LogType type, string sFormat, params object[] args) {
            // Callers pass query text and tool output that may hold braces, so only a call with
            // arguments is formatted.
            string sLine = (args == null || args.Length == 0) ? sFormat : String.Format(sFormat, args);
            if (type != LogType.Info)
                sLine = type.ToString().ToUpper() + ": " + sLine;
            Console.WriteLine(sLine);
        }
    }
}
