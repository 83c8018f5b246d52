// Stand-in for Ixvera.Proglibs.Dus, the product's trace and diagnostics library, which can't be had here.
// Only the members that BackupRestoreCore calls. Nothing throws: each call writes one line to standard error
// (kind, category or event, calling method, text); an Assert writes only when its condition is false.
using System;
using System.Runtime.CompilerServices;

namespace Ixvera.Proglibs.Dus
{
    public static class Dus
    {
        public enum SDSCat { HOST_MSG_ERR, sdszologbur, SysException, INTERNALWARNING }

        public enum SDSEvent { BACKUP_OPERATION_END_SUCCEEDED }

        public static void Trace2(string text = "", [CallerMemberName] string caller = "")
        {
            Write("trace", null, caller, text);
        }

        public static void Assert(bool condition, string text, SDSCat? category = null, [CallerMemberName] string caller = "")
        {
            if (!condition)
            {
                Write("assert", category, caller, text);
            }
        }

        public static void Fatal(string text, SDSCat? category = null, [CallerMemberName] string caller = "")
        {
            Write("fatal", category, caller, text);
        }

        public static void SDSEventLog(string text, SDSEvent sdsEvent, [CallerMemberName] string caller = "")
        {
            Write("event", sdsEvent, caller, text);
        }

        private static void Write(string kind, object categoryOrEvent, string caller, string text)
        {
            Console.Error.WriteLine(kind + " " + (categoryOrEvent ?? "-") + " " + caller + ": " + text);
        }
    }
}
