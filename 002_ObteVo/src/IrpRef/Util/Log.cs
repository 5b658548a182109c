using System;

namespace ObteVo.IrpRef.Util {
    /// <summary>
    /// Static logging helpers that write only to the debug output; every line is prefixed with a
    /// bracketed tag, "ObteVo" when none is given.
    /// </summary>
    public static class Log {
        public static void D(string log) {
            D("ObteVo", log);
        }

        public static void D(string cls, string log) {
            Print("[" + cls + "] " + log);
        }

        public static void E(Exception ex) {
            E("ObteVo", ex);
        }

        public static void E(string cls, Exception ex) {
            // Logs the message and then the stack trace as two separate lines.
            Print("[" + cls + "] [Error]: " + ex?.Message);
            Print(ex?.StackTrace);
        }

        public static void LogSuccess(string log, string cls = "ObteVo") {
            Print("[" + cls + "] [Success] " + log);
        }
        private static void Print(string msg) {
            System.Diagnostics.Debug.WriteLine(msg);
        }
    }
}
