using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using ReportPool.Core.Common;
using ReportPool.Core.Dispatcher.Tasks;
using ReportPool.Core;
using ReportPool.Core.Dispatcher;
using Xunit;

// PoolDispatcher.Instance and DispatcherSettings.Current are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    static class TestSettings
    {
        public const string Database = "Host=127.0.0.1;Username=postgres;Password=postgres;Database=postgres";

        /// <summary>
        /// Moves the process into a new folder whose ReportPool.ini holds the text given, and
        /// has DispatcherSettings read it.
        /// </summary>
        public static DispatcherSettings Use(string ini)
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.CurrentDirectory = folder;
            File.WriteAllText(Config.FileName, ini);
            return Reload();
        }

        public static readonly string SampleTemplate = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SampleTemplate.xml");

        /// <summary>
        /// Adds the task to PoolDispatcher, runs it and waits until it is DONE, ERROR or CANCELED;
        /// whileRunning is called with the task once it reports the status given; statuses gets
        /// each status the task reports.
        /// </summary>
        public static ITask Run(TaskTemplate template, ReportStatus when = ReportStatus.ADDED, Action<ITask> whileRunning = null, List<ReportStatus> statuses = null)
        {
            ManualResetEventSlim finished = new ManualResetEventSlim();
            EventHandler<TaskEvent> handler = (sender, e) =>
            {
                if (e.Task.ID != template.ID) return;
                if (statuses != null) lock (statuses) statuses.Add(e.Task.Status);
                if (e.Task.Status == when && whileRunning != null) whileRunning(e.Task);
                if (e.Task.Status == ReportStatus.DONE || e.Task.Status == ReportStatus.ERROR || e.Task.Status == ReportStatus.CANCELED) finished.Set();
            };
            PoolDispatcher.Instance.ReportStatusChanged += handler;
            try
            {
                ITask task = PoolDispatcher.Instance.Add(template);
                PoolDispatcher.Instance.Execute(task);
                Assert.True(finished.Wait(TimeSpan.FromSeconds(120)), "the task did not end");
                return task;
            }
            finally
            {
                PoolDispatcher.Instance.ReportStatusChanged -= handler;
            }
        }

        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static DispatcherSettings Reload()
        {
            typeof(DispatcherSettings).GetField("_dispatcherSettings", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            return DispatcherSettings.Current;
        }
    }
}
