// Stand-in for the report engine (Allabex.Repmaker, repmaker.dll), which cannot be had here.
// It keeps only the members this code calls: ReportGenerate writes the rows of the data as a
// plain text file instead of a spreadsheet.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

namespace Allabex.Repmaker
{
    public class Repmaker
    {
        public int reportType;

        public string protocol = "";

        public List<string> ReportGenerate(DataSet template, DataSet data, DataTable settings, string workDir, string templateQuery)
        {
            Directory.CreateDirectory(workDir);
            string path = Path.GetFullPath(Path.Combine(workDir, Guid.NewGuid().ToString("N") + ".txt"));
            using (StreamWriter writer = new StreamWriter(path))
            {
                foreach (DataTable table in data.Tables)
                {
                    writer.WriteLine(string.Join("\t", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
                    foreach (DataRow row in table.Rows)
                        writer.WriteLine(string.Join("\t", row.ItemArray));
                }
            }
            return new List<string> { path };
        }
    }

    /// <summary>
    /// A report job as a caller hands it over; the string form is this class written by XmlSerializer.
    /// </summary>
    public class TaskCommands
    {
        public TaskCommands() { }

        public TaskCommands(string xml)
        {
            object read = new XmlSerializer(typeof(TaskCommands)).Deserialize(new StringReader(xml));
            foreach (PropertyInfo property in typeof(TaskCommands).GetProperties())
                property.SetValue(this, property.GetValue(read));
        }

        public string SqlDataQuery { get; set; }
        public string SqlTemplateQuery { get; set; }
        public string FileUserTemplate { get; set; }
        public string FileSystemTemplate { get; set; }
        public string ReportName { get; set; }
        public string SqlNastrQuery { get; set; }
        public Guid ID { get; set; }
        public string ConnectionString { get; set; }
        public string ReportMode { get; set; }
        public DataSet ReportData { get; set; }
        public DataTable ReportNastr { get; set; }
        public DataSet ReportTemplate { get; set; }
        public RepmakerEnum.ErrorCode ErrorCode { get; set; }
        public string Protocol { get; set; }
    }
}

namespace Allabex.Repmaker.RepmakerEnum
{
    public enum ErrorCode
    {
        Undefined = 0
    }
}
