/*
 * Carries the inputs for one report as plain settable properties: a database connection string,
 * SQL texts, a template given by file name, raw bytes and ID, a DataTable and an integer report
 * type, with no logic of its own.
 */
using System;
using System.Data;

namespace Allabex.WCF.RepmakerService.Common
{
    [Serializable]
    public class ReportParams
    {
        public ReportParams() { }

        public string DBConnection { get; set; }
        public string SqlTemplate { get; set; }
        public string TemplateFileName { get; set; }
        public byte[] TemplateFile { get; set; }
        public string SqlData { get; set; }
        public string SqlNastr { get; set; }
        public DataTable TableNastr { get; set; }
        public string TemplateID { get; set; }
        public int RepType { get; set; }

        public override string ToString() => base.ToString();
    }
}
