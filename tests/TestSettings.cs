using System;
using System.IO;
using System.Reflection;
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

        public static DispatcherSettings Reload()
        {
            typeof(DispatcherSettings).GetField("_dispatcherSettings", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            return DispatcherSettings.Current;
        }
    }
}
