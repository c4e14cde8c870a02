using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.Text;
using Allabex.WCF.Common;
using Allabex.WCF.RepmakerService.Client;
using Allabex.WCF.RepmakerService.Client.Repmaker;
using Allabex.WCF.RepmakerService.Common;
using ReportPool.Core.Common;
using ReportPool.Core.Dispatcher;
using ReportPool.Core.Dispatcher.Tasks;
using Xunit;

namespace Tests
{
    public class ServiceTaskTests
    {
        [Fact]
        public void A_service_report_comes_back_into_the_work_folder()
        {
            int port = TestSettings.FreePort();
            ServiceHost host = RepmakerService.Program.Start("localhost", port);
            try
            {
                TestSettings.Use("[General]\nWorkMode=Service\nWorkDirectory=out\n[Task_Service]\nServer=localhost\nPort=" + port + "\n");
                List<ReportStatus> statuses = new List<ReportStatus>();
                ITask task = TestSettings.Run(new TaskTemplate(TestSettings.Database, "select 'served ' || n as name from generate_series(1, 2) n",
                    "", "", "", "#select 1 as k", "textfile", "service"), statuses: statuses);

                Assert.Equal(new[] { ReportStatus.WAITING, ReportStatus.STARTING, ReportStatus.CONNECTING, ReportStatus.REMOTE_EXECUTING,
                    ReportStatus.QUERING, ReportStatus.EXECUTING, ReportStatus.DONE }, statuses.ToArray());
                string report = Assert.Single(task.Path);
                Assert.StartsWith(Path.GetFullPath("out\\"), report);
                Assert.Contains("served 2", File.ReadAllText(report));
            }
            finally
            {
                // Abort, unlike Close, does not throw on a faulted host, so the finally block
                // cannot hide an assertion failure.
                host.Abort();
            }
        }

        [Fact]
        public void ServiceConnectionClient_connects_and_disconnects()
        {
            int port = TestSettings.FreePort();
            ServiceHost host = RepmakerService.Program.Start("localhost", port);
            try
            {
                // The binding must match the host's: NetTcpBinding with SecurityMode.None.
                ServiceConnectionClient client = new ServiceConnectionClient(new NetTcpBinding(SecurityMode.None),
                    new EndpointAddress("net.tcp://localhost:" + port + "/ServiceConnection"));
                Assert.True(client.Connect(ServiceUtils.GetClientInfo()));
                client.Disconnect();
            }
            finally
            {
                host.Abort();
            }
        }

        [Fact]
        public void With_no_service_the_task_ends_not_connected()
        {
            // A free port has nothing listening on it. The task must end in ERROR with the path
            // "NOT_CONNECTED", which has no '#'.
            TestSettings.Use("[General]\nWorkMode=Service\nWorkDirectory=out\n[Task_Service]\nServer=localhost\nPort=" + TestSettings.FreePort() + "\n");

            ITask task = TestSettings.Run(new TaskTemplate(TestSettings.Database, "select 1", "", "", "", "#", "excel", "service"));

            Assert.Equal(ReportStatus.ERROR, task.Status);
            Assert.Equal(new[] { "NOT_CONNECTED" }, task.Path);
        }

        [Fact]
        public void ReportMaker_writes_the_files_it_is_sent_within_the_folder()
        {
            int port = TestSettings.FreePort();
            ServiceHost host = FilesService.Start(port);
            try
            {
                ReportMaker reportMaker = new ReportMaker(new ConnectionParams("localhost", port));
                string outDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                StringBuilder protocol;

                // The first dictionary holds the main file and one extra file, and the second
                // holds only a key starting with '#'.
                FilesService.Reply = new[]
                {
                    new Dictionary<string, byte[]> { { "report.txt", Encoding.UTF8.GetBytes("main") }, { "part.csv", Encoding.UTF8.GetBytes("part") } },
                    new Dictionary<string, byte[]> { { "#NO_DATA", new byte[0] } }
                };
                List<string> paths = reportMaker.GenerateReport(new ReportParams(), outDir, out protocol);

                // The first entry becomes the report path in outDir, and the extra file goes into
                // the "report.files" folder. The key starting with '#' comes back as a path as it
                // is, with no file written.
                Assert.Equal(new[] { Path.Combine(outDir, "report.txt"), "#NO_DATA" }, paths);
                Assert.Equal("main", File.ReadAllText(paths[0]));
                Assert.Equal("part", File.ReadAllText(Path.Combine(outDir, "report.files", "part.csv")));

                // A name leading out of the folder must fail with an IOException inside and write
                // nothing above outDir.
                FilesService.Reply = new[] { new Dictionary<string, byte[]> { { "../escaped.txt", new byte[1] } } };
                Exception error = Assert.ThrowsAny<Exception>(() => reportMaker.GenerateReport(new ReportParams(), outDir, out protocol));
                Assert.IsType<IOException>(error.InnerException);
                Assert.False(File.Exists(Path.Combine(outDir, "..", "escaped.txt")));

                // An empty reply must fail, with the message given in the inner exception.
                FilesService.Reply = new Dictionary<string, byte[]>[0];
                error = Assert.ThrowsAny<Exception>(() => reportMaker.GenerateReport(new ReportParams(), outDir, out protocol));
                Assert.Equal("Сервис не вернул данные.", error.InnerException.Message);
            }
            finally
            {
                host.Abort();
            }
        }

        [Fact]
        public void A_service_task_sends_its_report_mode_and_its_ID_can_run_again()
        {
            int port = TestSettings.FreePort();
            ServiceHost host = FilesService.Start(port);
            try
            {
                TestSettings.Use("[General]\nWorkMode=Service\nWorkDirectory=out\n[Task_Service]\nServer=localhost\nPort=" + port + "\n");
                FilesService.Reply = new[] { new Dictionary<string, byte[]> { { "report.txt", new byte[1] } } };
                TaskTemplate template = new TaskTemplate(TestSettings.Database, "select 1", "", "", "", "#", "textfile", "again");

                Assert.Equal(ReportStatus.DONE, TestSettings.Run(template).Status);
                // The "textfile" mode is expected to reach the service as RepType 3. The second
                // run of the same template shows that its ID can be used again.
                Assert.Equal(3, FilesService.Received.RepType);
                Assert.Equal(ReportStatus.DONE, TestSettings.Run(template).Status);
            }
            finally
            {
                host.Abort();
            }
        }

        /// <summary>
        /// Answers GenerateReport with the files the test sets.
        /// </summary>
        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
        public class FilesService : IRepmakerService
        {
            /// <summary>
            /// Static because InstanceContextMode.Single serves every call from one instance and
            /// the tests set it before each call. Tests in one class never run in parallel under
            /// xUnit's defaults.
            /// </summary>
            public static Dictionary<string, byte[]>[] Reply;

            /// <summary>
            /// Holds the parameters of the last GenerateReport call for the test to inspect.
            /// </summary>
            public static ReportParams Received;

            public static ServiceHost Start(int port)
            {
                ServiceHost host = new ServiceHost(typeof(FilesService));
                host.AddServiceEndpoint(typeof(IRepmakerService), new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:" + port + "/RepmakerService");
                host.Open();
                return host;
            }

            public bool Connect(ClientInfo clientInfo) { return true; }

            public void Disconnect() { }

            public Dictionary<string, byte[]>[] GenerateReport(out string protocol, ReportParams reportParams)
            {
                protocol = "";
                Received = reportParams;
                return Reply;
            }

            public void BreakReportGenerating() { }
        }
    }
}
