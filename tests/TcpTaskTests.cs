using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ReportPool.Core.Common;
using ReportPool.Core.Dispatcher;
using ReportPool.Core.Dispatcher.Tasks;
using Xunit;

namespace Tests
{
    public class TcpTaskTests
    {
        [Fact]
        public void A_task_sent_to_the_listener_runs_there_and_comes_back_with_its_path()
        {
            int port = TestSettings.FreePort();
            TestSettings.Use("[General]\nWorkMode=Local\nWorkDirectory=out\n[Task_TCP]\nServer=127.0.0.1\nLimit=2\nPort=" + port + "\n");
            PoolDispatcher.Instance.StartTCPListener();
            try
            {
                TCPTask task = new TCPTask(new TaskTemplate(TestSettings.Database, "select 'sent ' || n as name from generate_series(1, 2) n",
                    TestSettings.SampleTemplate, "", "", "#select 1 as k", "textfile", "tcp"));
                List<ReportStatus> statuses = new List<ReportStatus>();
                List<string> pathAtDone = null;
                task.StatusChanged += (sender, e) =>
                {
                    statuses.Add(e.Task.Status);
                    if (e.Task.Status == ReportStatus.DONE) pathAtDone = e.Task.Path;
                };

                task.Execute();
                for (int i = 0; i < 100 && task.Status != ReportStatus.DONE; i++)
                {
                    Thread.Sleep(200);
                    if (task.Status == ReportStatus.REMOTE_EXECUTING) task.CheckStatus();
                }

                Assert.Equal(new[] { ReportStatus.STARTING, ReportStatus.CONNECTING, ReportStatus.SENDING, ReportStatus.REMOTE_EXECUTING, ReportStatus.DONE }, statuses.ToArray());
                Assert.Contains("sent 2", File.ReadAllText(Assert.Single(pathAtDone)));
                ITask served = PoolDispatcher.Instance.tasks.Find(t => t.ID == task.ID);
                Assert.Equal("Local", served.taskType);
                Assert.Equal("select 1 as k", served.UserSettingsQuery);
            }
            finally
            {
                PoolDispatcher.Instance.Close();
            }
            Assert.All(PoolDispatcher.Instance.threads, thread => Assert.True(thread.Join(5000)));
        }
    }
}
