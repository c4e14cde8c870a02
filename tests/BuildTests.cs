/*
 * Checks, without a database or a service, how DispatcherSettings reads ReportPool.ini and saves
 * to it, and how ConnectionParams checks its host, port and third argument. It also checks how
 * Utilities serializes to files and to bytes, and how a TaskTemplate is filled from "@task:" text
 * holding an XML-serialized TaskCommands.
 */
using System;
using System.Data;
using System.IO;
using System.Xml.Serialization;
using Allabex.Repmaker;
using Allabex.WCF.RepmakerService.Client;
using Allabex.WCF.RepmakerService.Common;
using ReportPool.Core;
using ReportPool.Core.Common;
using ReportPool.Core.Dispatcher;
using ReportPool.Core.Dispatcher.Tasks;
using Xunit;

namespace Tests
{
    public class BuildTests
    {
        [Fact]
        public void Settings_come_from_the_ini_with_defaults_for_bad_or_missing_values()
        {
            DispatcherSettings settings = TestSettings.Use(
                "[General]\nWorkMode=tcp\nWorkDirectory=out\nOpenAfterGenerate=maybe\n[Task_TCP]\nPort=abc\nLimit=3\nServer=localhost\n[Task_Service]\nPort=\n");

            Assert.Equal(TaskType.TCP_TASK, settings.WorkMode);
            Assert.Equal("out\\", settings.WorkDir);
            Assert.False(settings.OpenAfterGenerate);
            Assert.Equal(18002, settings.ServerPort);
            Assert.Equal(3, settings.Limit);
            Assert.Equal("localhost", settings.ServerIP);
            Assert.Equal(25600, settings.BufferSize);
            Assert.Equal(12347, settings.ServicePort);
            Assert.Equal("127.0.0.1", settings.ServiceIP);
        }

        [Fact]
        public void Save_writes_the_settings_and_keeps_the_other_entries()
        {
            // The comment line before the first section and the unknown key Other must survive
            // Save, because Config.WriteValue replaces only the line of each key it sets.
            DispatcherSettings settings = TestSettings.Use("; kept\n[General]\nOther=1\nWorkMode=Local\n");
            settings.WorkMode = TaskType.SERVICE_TASK;
            settings.ServicePort = 2000;
            settings.Save();

            settings = TestSettings.Reload();
            Assert.Equal(TaskType.SERVICE_TASK, settings.WorkMode);
            Assert.Equal(2000, settings.ServicePort);
            // Lower-case names still find "[General]" and "Other=1", since FindKey compares names
            // without case.
            Assert.Equal("1", Config.ReadValue("general", "other", ""));
            Assert.StartsWith("; kept", File.ReadAllText(Config.FileName));

            // A new settings object that never read the file must still overwrite the saved
            // values, turning WorkMode back to TCP.
            new DispatcherSettings { WorkMode = TaskType.TCP_TASK, WorkDir = "other\\", BufferSize = 100, Limit = 1, ServerPort = 3000, ServicePort = 3001 }.Save();
            settings = TestSettings.Reload();
            Assert.Equal(TaskType.TCP_TASK, settings.WorkMode);
            Assert.Equal(3001, settings.ServicePort);
        }

        [Fact]
        public void ConnectionParams_refuses_values_out_of_range()
        {
            // Ports 1024 and 65536 are expected to be refused and 1025 taken. An empty host and a
            // negative third argument are refused, and 0 is taken.
            Assert.Throws<ArgumentException>(() => new ConnectionParams("localhost", 1024));
            Assert.Throws<ArgumentException>(() => new ConnectionParams("localhost", 65536));
            Assert.Throws<ArgumentException>(() => new ConnectionParams("", 2000));
            Assert.Throws<ArgumentException>(() => new ConnectionParams("localhost", 2000, -1));
            ConnectionParams connectionParams = new ConnectionParams("localhost", 1025, 0) { VirtualPage = "RepmakerService" };
            Assert.Equal("net.tcp://localhost:1025/RepmakerService", connectionParams.AddressAsString);
        }

        [Fact]
        public void Utilities_reads_back_what_it_wrote_and_names_a_missing_file()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
            Utilities.Serialize(file, new ReportParams { SqlData = "select 1", RepType = 3 });

            ReportParams read = (ReportParams)Utilities.Deserialize(file, typeof(ReportParams));
            Assert.Equal("select 1", read.SqlData);
            Assert.Equal(3, read.RepType);

            // A missing file must raise a plain Exception whose message names the path.
            Exception error = Assert.Throws<Exception>(() => Utilities.Deserialize(file + ".missing", typeof(ReportParams)));
            Assert.Contains(file + ".missing", error.Message);

            // The 5000-character query makes the serialized task large. The last byte must be '>',
            // so nothing follows the end of the markup, and reading back with the explicit length
            // must give the same ID.
            TCPTask task = new TCPTask(new TaskTemplate("Host=localhost", "select '" + new string('x', 5000) + "'", "", "", "", "#", "excel", "bytes"));
            byte[] bytes = Utilities.GetBytes(task);
            Assert.Equal((byte)'>', bytes[bytes.Length - 1]);
            Assert.Equal(task.ID, ((TCPTask)Utilities.Deserialize(bytes, typeof(TCPTask), bytes.Length)).ID);
        }

        [Fact]
        public void TaskTemplate_takes_the_fields_of_the_task_text()
        {
            DataSet data = new DataSet();
            data.Tables.Add("rows").Columns.Add("n", typeof(int));
            data.Tables[0].Rows.Add(7);
            TaskCommands commands = new TaskCommands
            {
                SqlDataQuery = "select 7", SqlTemplateQuery = "t 'x'", FileUserTemplate = "user.xml", FileSystemTemplate = "system.xml",
                ReportName = "name", SqlNastrQuery = "select 2", ConnectionString = "Host=localhost", ReportMode = "Excel", ReportData = data
            };
            StringWriter text = new StringWriter();
            new XmlSerializer(typeof(TaskCommands)).Serialize(text, commands);

            // ReportMode "Excel" is expected as "excel", SqlNastrQuery as UserSettingsQuery and
            // SqlTemplateQuery as ReportTemplateQuery. ReportTemplate stays null because it was
            // never set.
            TaskTemplate template = new TaskTemplate("@task:" + text);

            Assert.Equal("select 7", template.DataQuery);
            Assert.Equal("t 'x'", template.ReportTemplateQuery);
            Assert.Equal("user.xml", template.ReportUserTemplate);
            Assert.Equal("system.xml", template.ReportSystemTemplate);
            Assert.Equal("name", template.NameReport);
            Assert.Equal("select 2", template.UserSettingsQuery);
            Assert.Equal("Host=localhost", template.ConnectionString);
            Assert.Equal("excel", template.repMode);
            Assert.Equal(7, template.ReportData.Tables[0].Rows[0]["n"]);
            Assert.Null(template.ReportTemplate);
        }
    }
}
