/*
 * Checks the TCP path between a TCPTask and the dispatcher's listener in this process. A task is
 * sent, accepted and polled with CheckStatus until DONE. Messages written in two parts with a
 * pause between must be read whole. In the second test a fake server answers with text that is no
 * task, which must turn into ERROR both on a status check and on the first send.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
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
            // Local work mode makes the listener run each received task in this process. Limit=2
            // is taken from the same section as the port.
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
                // The loop polls for up to 100 × 200 ms = 20 seconds. It asks the listener through
                // CheckStatus only while the task waits remotely.
                for (int i = 0; i < 100 && task.Status != ReportStatus.DONE; i++)
                {
                    Thread.Sleep(200);
                    if (task.Status == ReportStatus.REMOTE_EXECUTING) task.CheckStatus();
                }

                // The task is executed directly, not through dispatcher.Add, so no WAITING is
                // expected.
                Assert.Equal(new[] { ReportStatus.STARTING, ReportStatus.CONNECTING, ReportStatus.SENDING, ReportStatus.REMOTE_EXECUTING, ReportStatus.DONE }, statuses.ToArray());
                Assert.Contains("sent 2", File.ReadAllText(Assert.Single(pathAtDone)));
                // The listener's copy of the task keeps the same ID and runs with the task type
                // from the INI. Its user settings query has lost the leading '#'.
                ITask served = PoolDispatcher.Instance.tasks.Find(t => t.ID == task.ID);
                Assert.Equal("Local", served.taskType);
                Assert.Equal("select 1 as k", served.UserSettingsQuery);
            }
            finally
            {
                PoolDispatcher.Instance.Close();
            }
            // Once the dispatcher is closed, every one of its threads must end within five
            // seconds.
            Assert.All(PoolDispatcher.Instance.threads, thread => Assert.True(thread.Join(5000)));
        }

        [Fact]
        public void Messages_that_come_in_parts_are_read_whole_and_a_reply_that_is_no_task_is_an_error()
        {
            int port = TestSettings.FreePort();
            TestSettings.Use("[General]\nWorkMode=Local\nWorkDirectory=out\n[Task_TCP]\nServer=127.0.0.1\nLimit=1\nPort=" + port + "\n");
            TCPTask task = new TCPTask(new TaskTemplate(TestSettings.Database, "select 1", TestSettings.SampleTemplate, "", "", "#", "textfile", "parts"));
            // QUERY_STATUS asks the listener to answer with the task, so the reply must carry the
            // same ID.
            task.Command = ReportCommand.QUERY_STATUS;
            PoolDispatcher.Instance.StartTCPListener();
            try
            {
                using (TcpClient client = new TcpClient("127.0.0.1", port))
                {
                    WriteInParts(client.GetStream(), Utilities.GetBytes(task));
                    // Shutting down the sending side marks the end of the request. CopyTo then
                    // reads the reply until the listener closes the connection.
                    client.Client.Shutdown(SocketShutdown.Send);
                    MemoryStream reply = new MemoryStream();
                    client.GetStream().CopyTo(reply);
                    Assert.Equal(task.ID, Utilities.GetTask(reply.ToArray()).ID);
                }
            }
            finally
            {
                PoolDispatcher.Instance.Close();
            }

            // The fake server takes three connections in order: first the task marked ACCEPTED,
            // then "not a task" twice. The INI now names only its port.
            TcpListener server = new TcpListener(IPAddress.Loopback, TestSettings.FreePort());
            server.Start();
            TestSettings.Use("[Task_TCP]\nServer=127.0.0.1\nPort=" + ((IPEndPoint)server.LocalEndpoint).Port + "\n");
            task.Command = ReportCommand.ACCEPTED;
            byte[] accepted = Utilities.GetBytes(task), notATask = Encoding.UTF8.GetBytes("not a task");
            Thread answering = new Thread(() =>
            {
                foreach (byte[] answer in new[] { accepted, notATask, notATask })
                    using (TcpClient client = server.AcceptTcpClient())
                    {
                        // Reading the request to its end means each reply is written only after
                        // the task has closed its sending side.
                        client.GetStream().CopyTo(Stream.Null);
                        WriteInParts(client.GetStream(), answer);
                    }
            }) { IsBackground = true };
            answering.Start();

            // The first connection receives ACCEPTED, which must bring the task to
            // REMOTE_EXECUTING within 50 × 200 ms = 10 seconds.
            task.Execute();
            for (int i = 0; i < 50 && task.Status != ReportStatus.REMOTE_EXECUTING; i++) Thread.Sleep(200);
            Assert.Equal(ReportStatus.REMOTE_EXECUTING, task.Status);

            // The status check gets the second connection's "not a task" and must end in ERROR.
            task.CheckStatus();
            Assert.Equal(ReportStatus.ERROR, task.Status);

            // A new task's first send gets the third reply and must fail, with that error text in
            // its protocol.
            TCPTask sent = new TCPTask(new TaskTemplate(TestSettings.Database, "select 1", TestSettings.SampleTemplate, "", "", "#", "textfile", "sent"));
            sent.Execute();
            for (int i = 0; i < 50 && sent.Status != ReportStatus.ERROR; i++) Thread.Sleep(200);
            Assert.Equal(ReportStatus.ERROR, sent.Status);
            Assert.Contains("Ошибка при восстановлении ответа от сервера.", sent.Protocol.ToString());
            server.Stop();
        }

        /// <summary>
        /// The first 10 bytes go out, then the rest after 300 ms. "not a task" is exactly 10 bytes,
        /// so its second write has length 0, and fewer than 10 bytes would make Stream.Write throw.
        /// </summary>
        static void WriteInParts(Stream stream, byte[] bytes)
        {
            stream.Write(bytes, 0, 10);
            stream.Flush();
            Thread.Sleep(300);
            stream.Write(bytes, 10, bytes.Length - 10);
        }
    }
}
