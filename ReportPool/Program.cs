/*
 * Runs the report pool from the command line. It either starts the TCP listener and returns at
 * once, or builds one task from the arguments, hands it to the dispatcher singleton and blocks
 * until a final status arrives. The status handler writes that status into a shared local and
 * releases the wait. The exit code is 0 for DONE, 1 for ERROR or CANCELED, and 2 for a wrong
 * number of arguments.
 */
using System;
using System.Threading;
using ReportPool.Core.Common;
using ReportPool.Core.Dispatcher;
using ReportPool.Core.Dispatcher.Tasks;

namespace ReportPool
{
    /// <summary>
    /// The start: "serve" runs the TCP task server; otherwise the arguments make one report task,
    /// which runs as WorkMode in ReportPool.ini says.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            PoolDispatcher dispatcher = PoolDispatcher.Instance;
            ManualResetEvent finished = new ManualResetEvent(false);
            ReportStatus result = ReportStatus.ERROR;
            // Subscribed before Add and Execute so that no status of the task is missed. The
            // result is read only after the event is set.
            dispatcher.ReportStatusChanged += (sender, e) =>
            {
                ReportStatus status = e.Task.Status;
                Console.WriteLine("{0} {1}", e.Task.ID, status);
                if (status == ReportStatus.DONE || status == ReportStatus.ERROR || status == ReportStatus.CANCELED)
                {
                    result = status;
                    finished.Set();
                }
            };

            if (args.Length == 1 && args[0] == "serve")
            {
                // The exit code here is 0 whatever the listener later does.
                dispatcher.StartTCPListener();
                return 0;
            }

            TaskTemplate template;
            if (args.Length == 1)
                template = new TaskTemplate(args[0]);
            else if (args.Length == 8)
                template = new TaskTemplate(args[0], args[1], args[2], args[3], args[4], args[5], args[6], args[7]);
            else
            {
                Console.Error.WriteLine("usage: ReportPool.exe serve | \"@task:<TaskCommands XML>\" |");
                Console.Error.WriteLine("       ReportPool.exe <connection string> <data query> <user template> <system template> <template query> <user settings> <report mode> <report name>");
                return 2;
            }

            ITask task = dispatcher.Add(template);
            // Cancelling the key press keeps the process alive. Ctrl+C instead asks the dispatcher
            // to stop the task, so the wait can still end and the output still be printed.
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                dispatcher.Stop(task);
            };
            dispatcher.StartCheckTask();
            dispatcher.Execute(task);
            finished.WaitOne();

            // Path can be null, so an empty list takes its place.
            foreach (string path in task.Path ?? new System.Collections.Generic.List<string>())
                Console.WriteLine(path);
            Console.WriteLine(task.Protocol);
            return result == ReportStatus.DONE ? 0 : 1;
        }
    }
}
