/*
 * Entry point that runs PSChecker.Check and then Send on the first argument, and writes any
 * failure to the Windows event log rather than letting it escape.
 */
using System;
using System.Diagnostics;

namespace dnppodps2eps
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                if (args.Length < 1)
                {
                    throw new Exception("Argument exception.");
                }

                PSChecker checker = new PSChecker();
                // Only the first argument is read here.
                checker.Check(args[(int)PRINTMOD_ARGUS_INDEX.EPSPrifix]);
                checker.Send();
            }
            catch (Exception ex)
            {
				// Only the message is logged, with event ID 1, not the stack trace.
				EventLog.WriteEntry("Dot Pattern Printer", ex.Message, EventLogEntryType.Error, 1);
            }
        }

        /// <summary>
        /// Positions of the command-line arguments.
        /// </summary>
        enum PRINTMOD_ARGUS_INDEX
        {
            EPSPrifix = 0,
            EPSCount = 1,
            Duplex = 2,
            Copies = 3,
        }
    }
}
