/*
 * Passes messages to the System.Diagnostics.Trace listeners; for an error, the exception's text
 * follows the message after a line break.
 */
using System;
using System.Diagnostics;

namespace ReportPool.Core.Common
{
    public static class Logger
    {
        public static void Info(string message)
        {
            Trace.WriteLine(message);
        }

        public static void Error(string message, Exception exception)
        {
            Trace.WriteLine(message + Environment.NewLine + exception);
        }
    }
}
