// Stand-in for the report service, a server outside this code that cannot be had here. It hosts
// IRepmakerService (with its callback) and IServiceConnection on net.tcp with no security, runs the
// data query through the SqlHelper stand-in and has the Repmaker stand-in write the report.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.ServiceModel;
using System.Threading;
using System.Xml;
using Allabex.Repmaker;
using Allabex.WCF.Common;
using Allabex.WCF.RepmakerService.Client;
using Allabex.WCF.RepmakerService.Client.Repmaker;
using Allabex.WCF.RepmakerService.Common;
using Microsoft.ApplicationBlocks.Data;
using ReportPool.Core.Dispatcher;

namespace RepmakerService
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class RepmakerServiceStandIn : IRepmakerService, IServiceConnection
    {
        private volatile bool broken;

        public bool Connect(ClientInfo clientInfo)
        {
            Console.WriteLine("Connected: {0} ({1})", clientInfo.MachineName, clientInfo.UserName);
            return true;
        }

        public void Disconnect()
        {
            IContextChannel channel = OperationContext.Current.Channel;
            OperationContext.Current.OperationCompleted += (sender, e) => channel.Close();
        }

        public Dictionary<string, byte[]>[] GenerateReport(out string protocol, ReportParams reportParams)
        {
            broken = false;
            IRepmakerServiceCallback callback = OperationContext.Current.GetCallbackChannel<IRepmakerServiceCallback>();
            callback.OnGenerateReport(new CallbackEventArgs(ReportStatus.QUERING));
            DataSet data = SqlHelper.ExecuteDataset(reportParams.DBConnection, CommandType.Text, reportParams.SqlData, 3600);
            DataTable settings = string.IsNullOrEmpty(reportParams.SqlNastr)
                ? reportParams.TableNastr
                : SqlHelper.ExecuteDataset(reportParams.DBConnection, CommandType.Text, reportParams.SqlNastr, 60).Tables[0];
            protocol = "";
            if (broken)
                return new Dictionary<string, byte[]>[0];

            callback.OnGenerateReport(new CallbackEventArgs(ReportStatus.EXECUTING));
            Repmaker repmaker = new Repmaker { reportType = reportParams.RepType };
            string file = repmaker.ReportGenerate(null, data, settings, Path.Combine(Path.GetTempPath(), "RepmakerService"), reportParams.SqlTemplate)[0];
            protocol = repmaker.protocol;
            return new[] { new Dictionary<string, byte[]> { { Path.GetFileName(file), File.ReadAllBytes(file) } } };
        }

        public void BreakReportGenerating()
        {
            broken = true;
        }
    }

    public static class Program
    {
        /// <summary>
        /// RepmakerService.exe [host [port]]: defaults localhost and 12347, as [Task_Service] has.
        /// </summary>
        static void Main(string[] args)
        {
            ServiceHost host = Start(args.Length > 0 ? args[0] : ConnectionParams.DEFAULT_SERVER, args.Length > 1 ? int.Parse(args[1]) : ConnectionParams.DEFAULT_PORT);
            Console.WriteLine("Listening at {0}", host.Description.Endpoints[0].Address);
            Thread.Sleep(Timeout.Infinite);
        }

        public static ServiceHost Start(string host, int port)
        {
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = int.MaxValue, ReaderQuotas = XmlDictionaryReaderQuotas.Max };
            ServiceHost serviceHost = new ServiceHost(typeof(RepmakerServiceStandIn));
            serviceHost.AddServiceEndpoint(typeof(IRepmakerService), binding, string.Format("net.tcp://{0}:{1}/RepmakerService", host, port));
            serviceHost.AddServiceEndpoint(typeof(IServiceConnection), binding, string.Format("net.tcp://{0}:{1}/ServiceConnection", host, port));
            serviceHost.Open();
            return serviceHost;
        }
    }
}
