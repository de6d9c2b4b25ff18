/*
 * Carries a LogEntry as an exception for import failures. The string overloads build the entry
 * themselves, using the localized Word Import subsystem unless one is given, and an error id of -1
 * by default.
 */
using TELTATRO.CoreKit;

namespace TELTATRO.CatapultMsWordImportKit
{
    public class MsWordImportException : LogEntryException
    {
        public MsWordImportException(LogEntry e)
            : base(e)
        {
        }

        public MsWordImportException(string msg, int errorID = -1)
            : base(new LogEntry(S.Get(14, "Word Import"), msg, errorID))
        {
        }

        public MsWordImportException(string subsystem, string msg, int errorID = -1)
            : base(new LogEntry(subsystem, msg, errorID))
        {
        }
    }
}
