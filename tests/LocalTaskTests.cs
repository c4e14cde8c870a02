/*
 * Runs report tasks that are made in this process through TestSettings.Run against
 * TestSettings.Database, and checks the statuses, paths and files that result. The queries use
 * PostgreSQL's "||", generate_series and pg_sleep. The cases cover a plain query, damaged
 * templates, template and settings queries, data handed over in memory, an error code given from
 * outside, and Stop both while a query runs and after the task is done.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading;
using Allabex.Repmaker;
using Allabex.Repmaker.RepmakerEnum;
using ReportPool.Core.Common;
using ReportPool.Core.Dispatcher;
using ReportPool.Core.Dispatcher.Tasks;
using Xunit;

namespace Tests
{
    public class LocalTaskTests
    {
        [Fact]
        public void A_local_report_holds_the_rows_of_the_query()
        {
            TestSettings.Use("[General]\nWorkMode=Local\nWorkDirectory=out\n");
            List<ReportStatus> statuses = new List<ReportStatus>();
            // The arguments follow the order of the command line: connection string, data query,
            // user template, system template, template query, user settings, report mode and
            // report name. Here the sample is given as the system template.
            ITask task = TestSettings.Run(new TaskTemplate(TestSettings.Database, "select 'row ' || n as name from generate_series(1, 3) n",
                "", TestSettings.SampleTemplate, "", "#", "textfile", "sample"), statuses: statuses);

            // WAITING comes first because the task passes through the dispatcher queue before it
            // starts.
            Assert.Equal(new[] { ReportStatus.WAITING, ReportStatus.STARTING, ReportStatus.QUERING, ReportStatus.EXECUTING, ReportStatus.DONE }, statuses.ToArray());
            string report = File.ReadAllText(Assert.Single(task.Path));
            Assert.Contains("row 1", report);
            Assert.Contains("row 3", report);
            // The report is expected under the full path of the work folder "out\".
            Assert.StartsWith(Path.GetFullPath("out\\"), task.Path[0]);
        }

        /// <summary>
        /// The four cases are a user template file that is not a template, a system template
        /// DataSet of six empty tables, and a template query on a missing table, with and without a
        /// name filter. All four must end in ERROR with the path "#TEMPLATE_DAMAGED".
        /// </summary>
        [Theory]
        [InlineData("damaged.xml", "", "")]
        [InlineData("", "six.xml", "")]
        [InlineData("", "", "select * from no_such_table where name = 'sample'")]
        [InlineData("", "", "select * from no_such_table")]
        public void A_damaged_or_missing_template_ends_in_error(string userTemplate, string systemTemplate, string templateQuery)
        {
            TestSettings.Use("[General]\nWorkDirectory=out\n");
            File.WriteAllText("damaged.xml", "not a template");
            DataSet six = new DataSet();
            for (int i = 0; i < 6; i++) six.Tables.Add("Table" + i).Columns.Add("Value");
            six.WriteXml("six.xml", XmlWriteMode.WriteSchema);

            ITask task = TestSettings.Run(new TaskTemplate(TestSettings.Database, "select 1", userTemplate, systemTemplate, templateQuery, "#", "excel", "damaged"));

            Assert.Equal(ReportStatus.ERROR, task.Status);
            Assert.Equal(new[] { "#TEMPLATE_DAMAGED" }, task.Path);
        }

        [Fact]
        public void A_template_query_and_a_settings_query_run_on_the_database()
        {
            TestSettings.Use("[General]\nWorkDirectory=out\n");
            // The template query yields seven results, a row named 'sample' and then six single
            // values, and this is expected to succeed. The settings text after '#' is run as a
            // query, so UserSettingsTable holds the row with key "title".
            ITask task = TestSettings.Run(new TaskTemplate(TestSettings.Database, "select 1 as one", "", "",
                "select 'sample' as name; select 1; select 2; select 3; select 4; select 5; select 6", "#select 'title' as key", "excel", "query"));

            Assert.Equal(ReportStatus.DONE, task.Status);
            Assert.Equal("title", task.UserSettingsTable.Rows[0]["key"]);
            Assert.True(File.Exists(task.Path[0]));
        }

        [Fact]
        public void Data_given_in_memory_is_used_instead_of_the_database()
        {
            TestSettings.Use("[General]\nWorkDirectory=out\n");
            DataSet data = new DataSet();
            data.Tables.Add("data").Columns.Add("name");
            data.Tables[0].Rows.Add("in memory");
            DataSet template = new DataSet();
            template.ReadXml(TestSettings.SampleTemplate);
            DataTable settings = new DataTable("settings");

            ITask task = TestSettings.Run(new TaskTemplate(new TaskCommands
            {
                SqlDataQuery = "select 1", SqlNastrQuery = "#select 1", ConnectionString = "Host=127.0.0.1;Port=1",
                ReportMode = "Excel", ReportData = data, ReportTemplate = template, ReportNastr = settings, Protocol = "given with the data"
            }));

            Assert.Equal(ReportStatus.DONE, task.Status);
            Assert.Same(settings, task.UserSettingsTable);
            Assert.Contains("in memory", File.ReadAllText(task.Path[0]));
            Assert.Contains("given with the data", task.Protocol.ToString());
        }

        [Fact]
        public void An_external_error_code_becomes_the_path()
        {
            TestSettings.Use("[General]\nWorkDirectory=out\n");
            // An ErrorCode cast from 1 must become the path "#1". The given protocol text is kept,
            // and no work folder is created.
            ITask task = TestSettings.Run(new TaskTemplate(new TaskCommands
            {
                SqlDataQuery = "select 1", ErrorCode = (ErrorCode)1, Protocol = "failed outside"
            }));

            Assert.Equal(new[] { "#1" }, task.Path);
            Assert.Contains("failed outside", task.Protocol.ToString());
            Assert.False(Directory.Exists("out\\"));
        }

        [Fact]
        public void Stop_while_the_data_query_runs_cancels_the_report()
        {
            TestSettings.Use("[General]\nWorkDirectory=out\n");
            // The query sleeps 20 seconds. Once the task reaches QUERING, the callback queues a
            // Stop one second later on a pool thread.
            ITask task = TestSettings.Run(new TaskTemplate(TestSettings.Database, "select pg_sleep(20)", "", TestSettings.SampleTemplate, "", "#", "excel", "long"),
                ReportStatus.QUERING, running => ThreadPool.QueueUserWorkItem(_ => { Thread.Sleep(1000); PoolDispatcher.Instance.Stop(running); }));

            Assert.Equal(ReportStatus.CANCELED, task.Status);
            // After five more seconds the status must still be CANCELED, so the ending query must
            // not overwrite it. The path is a single empty string.
            Thread.Sleep(5000);
            Assert.Equal(ReportStatus.CANCELED, task.Status);
            Assert.Equal(new[] { "" }, task.Path);
            Assert.False(Directory.Exists("out\\"));
        }

        [Fact]
        public void Stop_after_the_report_is_done_aborts_no_other_work()
        {
            TestSettings.Use("[General]\nWorkDirectory=out\n");
            ITask task = TestSettings.Run(new TaskTemplate(TestSettings.Database, "select 1", "", TestSettings.SampleTemplate, "", "#", "excel", "done"));
            int aborted = 0;
            // Eight pool work items sleep for two seconds while Stop is called on a finished task.
            // The 300 ms pause lets them start sleeping first, and any ThreadAbortException among
            // them is counted.
            using (CountdownEvent others = new CountdownEvent(8))
            {
                for (int i = 0; i < 8; i++)
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try { Thread.Sleep(2000); }
                        catch (ThreadAbortException) { Interlocked.Increment(ref aborted); }
                        finally { others.Signal(); }
                    });
                Thread.Sleep(300);
                PoolDispatcher.Instance.Stop(task);
                Assert.True(others.Wait(TimeSpan.FromSeconds(30)));
            }
            Assert.Equal(0, aborted);
        }
    }
}
