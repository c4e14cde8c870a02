/*
 * Event arguments carrying a ReportStatus; marked serializable so instances can be serialized, and
 * printed as a status line.
 */
using System;
using ReportPool.Core.Dispatcher;

namespace Allabex.WCF.RepmakerService.Common
{
    [Serializable]
    public class CallbackEventArgs:EventArgs
    {
        /// <summary>
        /// Leaves ReportStatus at its default until the setter assigns it.
        /// </summary>
        public CallbackEventArgs()
        {
            
        }

        public CallbackEventArgs(ReportStatus reportStatus)
        {
            ReportStatus = reportStatus;
        }

        public ReportStatus ReportStatus { get; set; }

        public override string ToString()
        {
            // The status is formatted with its own ToString, e.g. "Status: " plus that text.
            return string.Format("Status: {0}",ReportStatus);
        }      
    }
}
