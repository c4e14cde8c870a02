/*
 * Declares what a report task exposes: its identity, queries, settings tables, loaded data sets,
 * status, error code, timing and protocol text, together with Execute, Stop and ChangeStatus to
 * drive it. Utilities.GetBytes serializes a task to XML by its runtime type, and GetTask restores
 * one as TCPTask. Utilities.GetTaskString reads many of these members to print a task.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Xml.Serialization;
using System.IO;
using System.Net.Sockets;
using Allabex.Repmaker;
using Repmaker = Allabex.Repmaker.Repmaker;
using ReportPool.Core.Common;
using ReportPool.Core.Dispatcher;

namespace ReportPool.Core.Dispatcher.Tasks
{
    public interface ITask
    {
        DateTime FinishTime { get;set; }
        DateTime StartTime { get;set; }
        List<string> Path { get;set; }
        ReportStatus Status { get;set; }
        ReportCommand Command { get;set; }
        string UserSettings { get;set; }
        string ReportTemplateQuery { get;set; }
        string ReportUserTemplate { get;set; }
        string ReportSystemTemplate { get;set; }
        string ReportDataQuery { get;set; }
        DataTable UserSettingsTable { get;set; }
        string UserSettingsQuery { get;set; }
        Guid ID { get; set; }
        string ConnectionString { get; set; }
        string repMode { get; set; }
        string taskType { get; set; }
         
        /// <summary>
        /// Protocol is a mutable StringBuilder, so text appended through one reference is seen by
        /// every holder of the same instance.
        /// </summary>
        StringBuilder Protocol { get; set; }
        void Execute();
        void ChangeStatus(ReportStatus reportStatus);
        void ProtocolAppend(string str, string append = null);
        Repmaker Repmaker { get; set; }
        string NameReport { get; set; }
        Thread ThreadReport { get; set; }
        void Stop();
        DataSet ReportData { get; set; }
        DataSet ReportTemplate { get; set; }
        DataTable ReportNastr { get; set; }
        Allabex.Repmaker.RepmakerEnum.ErrorCode ErrorCode { get; set; }
        string ExternalProtocol { get; set; }
    }
}
