/*
 * Base class for report tasks that holds every ITask property as plain settable state, copied from
 * a TaskTemplate by the main constructor. ChangeStatus is the path that sets Status and raises
 * StatusChanged, which PoolDispatcher relays to its listeners. Protocol collects a text log
 * through ProtocolAppend, and subclasses override the empty Execute and Stop.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Microsoft.ApplicationBlocks.Data;
using System.Data;
using Allabex.Repmaker;
using Allabex.Repmaker.RepmakerEnum;
using System.IO;
using ReportPool.Core.Common;




namespace ReportPool.Core.Dispatcher.Tasks
{
    public abstract class AbstractTask : ITask
    {
        /// <summary>
        /// Leaves every property at its default, including a null Protocol, which ProtocolAppend
        /// needs set first.
        /// </summary>
        public AbstractTask() { }

        public AbstractTask(TaskTemplate taskTemplate)
        {
            Status = ReportStatus.WAITING;
            ReportDataQuery = taskTemplate.DataQuery;
            ReportTemplateQuery = taskTemplate.ReportTemplateQuery;
            ReportUserTemplate = taskTemplate.ReportUserTemplate;
            ReportSystemTemplate = taskTemplate.ReportSystemTemplate;
            UserSettings = taskTemplate.UserSettings;
            UserSettingsQuery = taskTemplate.UserSettingsQuery;
            ID = taskTemplate.ID;
            UserSettingsTable = taskTemplate.UserSettingsTable;
            ConnectionString = taskTemplate.ConnectionString;
            repMode = taskTemplate.repMode;
            taskType = taskTemplate.taskType;
            NameReport = taskTemplate.NameReport;
            ReportData = taskTemplate.ReportData;
            ReportNastr = taskTemplate.ReportNastr;            
            ReportTemplate = taskTemplate.ReportTemplate;
            ErrorCode = taskTemplate.ErrorCode;
            ExternalProtocol = taskTemplate.ExternalProtocol;

            
            // Protocol starts empty here so ProtocolAppend can be used as soon as the task exists.
            Protocol = new StringBuilder();
        }

        /// <summary>
        /// Only this method raises StatusChanged; assigning Status directly changes the value
        /// silently.
        /// </summary>
        public void ChangeStatus(ReportStatus reportStatus)
        {
            Status = reportStatus;
            DropStatusChangedMessage(this);
        }

        /// <summary>
        /// ProtocolAppend("Error:", "timeout") adds "Error:" and "- timeout" as two lines, while
        /// "-x" keeps its own dash; a null or empty second argument adds only the first line.
        /// </summary>
        public void ProtocolAppend(string str, string append = null)
        {
            Protocol.AppendLine(str);
            if (!string.IsNullOrEmpty(append))
            {
                Protocol.Append((append.StartsWith("-") ? append : "- " + append));
                Protocol.AppendLine();
            }
        }
        

        #region ITask Members

        public ReportCommand Command { get; set; }

        public string ConnectionString { get; set; }

        public virtual void Execute()
        {
        }

        public System.DateTime FinishTime { get; set; }


        public Guid ID { get; set; }

        public List<string> Path { get; set; }

        public string ReportDataQuery { get; set; }

        public string ReportTemplateQuery { get; set; }
        public string ReportUserTemplate { get; set; }
        public string ReportSystemTemplate { get; set; }

        public System.DateTime StartTime { get; set; }

        public ReportStatus Status { get; set; }

        public string UserSettings { get; set; }

        public DataTable UserSettingsTable { get; set; }

        public string UserSettingsQuery { get; set; }

        public string repMode { get; set; }

        public string taskType { get; set; }

        public StringBuilder Protocol { get; set; }

        public Repmaker Repmaker { get; set; }

        public string NameReport { get; set; }

        public event EventHandler<TaskEvent> StatusChanged;

        /// <summary>
        /// XmlIgnore keeps the thread out of XML serialization of the task.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public Thread ThreadReport { get; set; }

        public virtual void Stop()
        {
        }

        public DataSet ReportData { get; set; }
        public DataSet ReportTemplate { get; set; }

        public DataTable ReportNastr { get; set; }

        public ErrorCode ErrorCode { get; set; }

        public string ExternalProtocol { get; set; }

        #endregion


        /// <summary>
        /// The sender is always this task, even when a different task is passed in as the event
        /// argument.
        /// </summary>
        public void DropStatusChangedMessage(ITask task)
        {
            TaskEvent args = new TaskEvent(task);
            if (StatusChanged != null)
            {
                StatusChanged(this, args);
            }
        }
    }
}
