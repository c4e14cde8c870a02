/*
 * Runs a report on a remote report service without blocking the caller. Execute marks the task
 * STARTING and runs StartReport on a thread-pool thread through a delegate's BeginInvoke;
 * FinishedGeneration then sets DONE unless the task ended in ERROR or CANCELED. While a report
 * generates, its ReportMaker sits in the static reportMakers table under the task ID, so Stop and
 * StopAllTask can find it and break generation.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Allabex.Repmaker;
using System.IO;
using Allabex.Repmaker.RepmakerEnum;
using ReportPool.Core.Common;
using Allabex.WCF.RepmakerService.Common;
using ReportParams = Allabex.WCF.RepmakerService.Common.ReportParams;
using Allabex.WCF.RepmakerService.Client;
using Allabex.WCF.Common;
using System.Runtime.Remoting.Messaging;
using System.Collections;
using System.Diagnostics;

namespace ReportPool.Core.Dispatcher.Tasks
{
    class ServiceTask: AbstractTask
    {
        /// <summary>
        /// Synchronized table keyed by task ID; an entry exists only from just before
        /// REMOTE_EXECUTING until the finally block in StartReport. A second running task with the
        /// same ID makes Hashtable.Add throw, and that failure is handled as an ERROR.
        /// </summary>
        static System.Collections.Hashtable reportMakers = Hashtable.Synchronized(new Hashtable());

        public ServiceTask(TaskTemplate template)
            : base(template)
        {

        }
        

	    public override void Execute()
	    {
             StartTime = DateTime.Now;
             ChangeStatus(ReportStatus.STARTING);
           
            // BeginInvoke runs StartReport on a thread-pool thread and returns at once;
            // FinishedGeneration is called when it ends.
            CallRepmakerService callRepmakerService = new CallRepmakerService(StartReport);
            callRepmakerService.BeginInvoke(this, new AsyncCallback(FinishedGeneration), null);	    
	    }

         private static ITask StartReport(ITask task)
         {

            try
            {
                Repmaker repmaker = new Repmaker();
                // Matching ignores case; an unmatched mode leaves reportType as Repmaker sets it,
                // and a null repMode throws into the outer catch, which marks the task ERROR.
                if (task.repMode.ToLower() == "excel") repmaker.reportType = 1; 
                if (task.repMode.ToLower() == "openoffice") repmaker.reportType = 2;
                if (task.repMode.ToLower() == "textfile") repmaker.reportType = 3;
                if (task.repMode.ToLower() == "html") repmaker.reportType = 4;
                // ReportTemplateQuery fills both SqlTemplate and TemplateID.
                ReportParams reportParams = new ReportParams()
                {
                    RepType = repmaker.reportType,
                    SqlTemplate = task.ReportTemplateQuery,
                    SqlData = task.ReportDataQuery,
                    SqlNastr = task.UserSettingsQuery,
                    TemplateID = task.ReportTemplateQuery,
                    DBConnection = task.ConnectionString
                   
                };

                // When a user template is named but missing, Path gets the "#TEMPLATE_DAMAGED"
                // marker and the method returns with Status still STARTING, so FinishedGeneration
                // then sets DONE.
                if (!string.IsNullOrEmpty(task.ReportUserTemplate))
                {
                    if (File.Exists(task.ReportUserTemplate))
                    {
                        reportParams.TemplateFile = File.ReadAllBytes(task.ReportUserTemplate);
                    }
                    else
                    {

                        task.Path = new List<string>() {"#TEMPLATE_DAMAGED"};
                        return task;
                    }
                }
               
                 task.ChangeStatus(ReportStatus.CONNECTING);
                // Stays null until the ReportMaker constructor succeeds, which lets the catch tell
                // a failed connection (NOT_CONNECTED path) from a failure during generation.
                ReportMaker reportMaker = null;
                List<string> path;
                StringBuilder protocol;
     
                try
                {

                        ConnectionParams connectionParams = new ConnectionParams(DispatcherSettings.Current.ServiceIP, DispatcherSettings.Current.ServicePort);

                        using (reportMaker = new ReportMaker(connectionParams))
                        {
                            reportMakers.Add(task.ID, reportMaker);
                            task.ChangeStatus(ReportStatus.REMOTE_EXECUTING);

                            // Each status pushed by the service goes through ChangeStatus, so the
                            // dispatcher's listeners see it too.
                            reportMaker.ReportGenerated += delegate(object sender, CallbackEventArgs args)
                            {
                                task.ChangeStatus(args.ReportStatus);
                            };

                            // Blocks until the service returns the result paths and protocol; the
                            // ReportMaker is disposed right after.
                            path = reportMaker.GenerateReport(reportParams, DispatcherSettings.Current.WorkDir, out protocol);
                            
                        }

                        task.Path = path;
                        task.Protocol = protocol;
                }
                catch (Exception exception)
                {
                    string message = "Критическая ошибка при работе с сервисом:";
                    Logger.Error(message, exception);
                    task.ProtocolAppend(message, exception.Message);
                    if (reportMaker == null)
                    {
                        task.Path = new List<string>() { ReportStatus.NOT_CONNECTED.ToString() };
                        task.ChangeStatus(ReportStatus.ERROR);
                    }
                    else
                    {
                        // A cancel from StopReport sets CANCELED first, and the exception caused
                        // by breaking generation must not turn it into ERROR.
                        if (task.Status != ReportStatus.CANCELED)
                        {
                            task.ChangeStatus(ReportStatus.ERROR);
                        }

                    }
                }
                finally
                {
                    // Removes the entry whatever the outcome; Remove on an absent key does
                    // nothing, so a prior removal by StopReport is harmless.
                    reportMakers.Remove(task.ID);
                }

                task.FinishTime = DateTime.Now;
            }
            catch (Exception exception)
            {
                // Covers failures before the service call, such as a null repMode or an unreadable
                // template file.
                string message = "Критическая ошибка при генерации отчета (repmaker.dll):";
                Logger.Error(message, exception);
                task.ProtocolAppend(message, exception.Message);
                task.ChangeStatus(ReportStatus.ERROR);
            }

            return task;
         }

         private static void FinishedGeneration(IAsyncResult ar)
         {
             var result = ar as AsyncResult;

             if (result == null)
             {
                 Trace.WriteLine("Не удалось получить результат выполнения задачи.");
                 throw new ApplicationException("Не удалось получить результат выполнения задачи.");
             }

             var callRepmakerService = (CallRepmakerService)result.AsyncDelegate;

             if (callRepmakerService == null)
             {
                 Trace.WriteLine("Не удалось получить результат выполнения задачи.");
                 throw new ApplicationException("Не удалось получить результат выполнения задачи.");
             }


             // EndInvoke returns the task that StartReport returned, or rethrows what it threw.
             ITask task = callRepmakerService.EndInvoke(ar);

             if (task == null)
             {
                 Trace.WriteLine("Не удалось получить результат выполнения задачи.");
                 throw new ApplicationException("Не удалось получить результат выполнения задачи.");
             }

             // CANCELED and ERROR are final here; any other status becomes DONE.
             if (task.Status == ReportStatus.CANCELED)
                 return;
             
             if (task.Status != ReportStatus.ERROR)
             {
                 task.ChangeStatus(ReportStatus.DONE);
             }

         }

         /// <summary>
         /// Stamps the finish time and breaks generation asynchronously; CanceledGeneration is
         /// empty, so the result of StopReport is not used.
         /// </summary>
         public override void Stop()
         {
             FinishTime = DateTime.Now;
             CallRepmaker callRepmaker = new CallRepmaker(StopReport);
             callRepmaker.BeginInvoke(this, new AsyncCallback(CanceledGeneration), null);
         }

         private static ITask StopReport(ITask task)
         {
             // No entry means the task is not between connecting and finishing, so nothing is
             // broken and its status stays as it is.
             ReportMaker reportMaker = (ReportMaker)reportMakers[task.ID];

             if (reportMaker != null)
             {
                 try
                 {
                     // After breaking, and only when ReportDataQuery is non-empty, the task gets a
                     // cancel line in its protocol, a Path of one empty string and CANCELED;
                     // exceptions from this block are discarded.
                     reportMaker.BreakReportGenerating();
                     
                     //Защита от дурака. Удаляем результат отмененой задачи.
                     if (!string.IsNullOrEmpty(task.ReportDataQuery))
                     {
                         task.ProtocolAppend(">>> Операция отменена пользователем.", "");

                         task.Path = new List<string>() { "" };

                         task.ChangeStatus(ReportStatus.CANCELED);
                     }


                 }
                 catch
                 {
                 }
                 reportMaker = null;
                 // Removing the entry makes a repeated Stop find nothing.
                 reportMakers.Remove(task.ID);
             }


             return task;
         }

         private static void CanceledGeneration(IAsyncResult ar)
         {
             
         }

         /// <summary>
         /// Breaks every running generation but changes no status and removes no entry, leaving
         /// both to StartReport's own catch and finally.
         /// </summary>
         public static void StopAllTask()
         {
             ICollection ids;
             lock (reportMakers.SyncRoot)
             {
                 // Keys are copied under SyncRoot because enumerating even a synchronized
                 // Hashtable is not guarded against concurrent writes.
                 ids = new ArrayList(reportMakers.Keys);
             }

             foreach (Guid id in ids)
             {
                 ReportMaker reportMaker = (ReportMaker)reportMakers[id];
                 try
                 {
                     if (reportMaker != null) reportMaker.BreakReportGenerating();
                 }
                 catch
                 {
                 }
                 reportMaker = null;
             }
         }
    }
}
