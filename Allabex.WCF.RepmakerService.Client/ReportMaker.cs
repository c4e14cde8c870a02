/*
 * Opens a duplex WCF session over net.tcp to a report-generation service, registers this object as
 * the callback target and calls Connect before any other operation is used. GenerateReport sends
 * parameters, gets back an array of name-to-bytes dictionaries and writes them under an output
 * directory through CreateReportFiles, which passes every path through CombineWithinDirectory.
 * Service callbacks are forwarded to the ReportGenerated, ClientConnected and ClientDisconnected
 * events. Close or Dispose clears those events, sends Disconnect and closes the proxy, aborting it
 * if that fails, and the disposed flag makes this happen once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.ServiceModel.Channels;
using System.IO;
using Allabex.WCF.RepmakerService.Common;
using Allabex.WCF.RepmakerService.Client.Repmaker;
using Allabex.WCF.Common;
using Allabex.Repmaker;
using ReportParams = Allabex.WCF.RepmakerService.Common.ReportParams;

namespace Allabex.WCF.RepmakerService.Client
{
    public delegate void CallbackEventHandler(Object sender, CallbackEventArgs args);

    /// <summary>
    /// Multiple lets a callback be delivered while GenerateReport is still waiting for its reply,
    /// and with no synchronization context handlers run on service threads, so UI subscribers must
    /// marshal themselves.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple,
                      AutomaticSessionShutdown = true,
                      UseSynchronizationContext = false)]
    public class ReportMaker
        : IRepmakerServiceCallback,
          IDisposable
    {
        #region Events

        public event CallbackEventHandler ReportGenerated;
        public event ConnectionEventHandler ClientConnected;
        public event ConnectionEventHandler ClientDisconnected;

        #endregion

        public void OnGenerateReport(CallbackEventArgs args)
        {
            // Taking a local copy keeps an unsubscribe on another thread from nulling the delegate
            // between the check and the call.
            CallbackEventHandler reportGenerated = this.ReportGenerated;
            if (reportGenerated != null)
                lock (reportGenerated)
                {
                    // Re-reading the field skips the call if Dispose cleared the events after the
                    // copy was taken.
                    if (this.ReportGenerated != null)
                        reportGenerated(this, args);
                }
        }
        public void OnConnectionAction(ConnectionEventArgs args)
        {
            // Actions other than Connected and Disconnected are ignored.
            switch (args.Action)
            {
                case ConnectionAction.Connected:
                    ConnectionEventHandler clientConnected = ClientConnected;
                    if (clientConnected != null)
                        lock (clientConnected)
                        {
                            if (ClientConnected != null)
                                clientConnected(this, args);
                        }
                    break;

                case ConnectionAction.Disconnected:
                    ConnectionEventHandler clientDisconnected = ClientDisconnected;
                    if (clientDisconnected != null)
                        lock (clientDisconnected)
                        {
                            if (ClientDisconnected != null)
                                clientDisconnected(this, args);
                        }
                    break;
            }
        }

        protected bool disposed = false;

        /// <summary>
        /// The passed ConnectionParams is modified in place: Binding is replaced and an empty
        /// VirtualPage gets a default before the address is read.
        /// </summary>
        public ReportMaker(ConnectionParams connParams)
        {
            ConnectionParams = connParams;
            ConnectionParams.Binding = CreateTcpBinding(connParams);
            if (string.IsNullOrEmpty(ConnectionParams.VirtualPage))
                ConnectionParams.VirtualPage = "RepmakerService";
            string address = ConnectionParams.AddressAsString;
            EndpointAddress endpointAddress = new EndpointAddress(address);

            try
            {
                // The InstanceContext wraps this object so the service's one-way callbacks reach
                // OnGenerateReport and OnConnectionAction.
                context = new InstanceContext(this);
                proxy = new RepmakerServiceClient(context, ConnectionParams.Binding, endpointAddress);
                proxy.Open();
                ClientInfo clientInfo = ServiceUtils.GetClientInfo();

                // A false reply is treated like any other failure and ends in the catch below.
                if (!proxy.Connect(clientInfo))
                    throw new Exception("Ошибка при подключении к сервису.");
            }
            catch (Exception e)
            {
                // proxy is still null if creating the context or the client threw, so there is
                // nothing to abort.
                if (proxy != null)
                    proxy.Abort();
                throw new ConnectionException(string.Format("Не удалось установить соединение с сервисом генерации отчетов: {0}", address), e);
            }
        }

        private InstanceContext context;
        private RepmakerServiceClient proxy;

        private ConnectionParams m_ConnectionParams;
        public ConnectionParams ConnectionParams { get { return m_ConnectionParams; } private set { m_ConnectionParams = value; } }

        public void Close()
        {
            ((IDisposable)this).Dispose();
        }

        /// <summary>
        /// Quotas are raised to Int32.MaxValue because whole report files arrive as byte arrays in
        /// one reply; SendTimeout takes TimeOut as seconds, so 300 gives five minutes.
        /// </summary>
        private NetTcpBinding CreateTcpBinding(ConnectionParams connParams)
        {
            NetTcpBinding tcpBinding = new NetTcpBinding();
            tcpBinding.Name = "RepmakerService";
            tcpBinding.Namespace = "http://allabex.ru";

            tcpBinding.MaxBufferPoolSize = Int32.MaxValue;
            tcpBinding.MaxBufferSize = Int32.MaxValue;
            tcpBinding.MaxReceivedMessageSize = Int32.MaxValue;
            tcpBinding.ReaderQuotas.MaxArrayLength = Int32.MaxValue;
            tcpBinding.ReaderQuotas.MaxBytesPerRead = Int32.MaxValue;
            tcpBinding.ReaderQuotas.MaxDepth = Int32.MaxValue;
            tcpBinding.ReaderQuotas.MaxNameTableCharCount = Int32.MaxValue;
            tcpBinding.ReaderQuotas.MaxStringContentLength = Int32.MaxValue;

            tcpBinding.Security.Mode = SecurityMode.None;
            tcpBinding.SendTimeout = TimeSpan.FromSeconds(connParams.TimeOut);

            return tcpBinding;
        }

        /// <summary>
        /// Returns the written file paths plus any names starting with '#'; every failure,
        /// including an empty reply, is wrapped in a single exception, and protocol is assigned
        /// only when the service call returns.
        /// </summary>
        public List<String> GenerateReport(ReportParams reportParams, string outDir, out StringBuilder protocol)
        {
            try
            {
                string strProtocol;
                Dictionary<String, Byte[]>[] reportFiles = proxy.GenerateReport(out strProtocol, reportParams);
                protocol = new StringBuilder(strProtocol);
                if (reportFiles == null || reportFiles.Length <= 0)
                    throw new Exception("Сервис не вернул данные.");
                return CreateReportFiles(reportFiles, outDir);
            }
            catch (Exception e) { throw new Exception("Ошибка генерации отчета.", e); }
        }

        public void BreakReportGenerating()
        {
            try
            {
                proxy.BreakReportGenerating();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Each dictionary's first key in enumeration order is the report name; an empty dictionary
        /// throws. Names starting with '#' are returned unwritten. Otherwise that entry goes to
        /// outDir and is removed from the caller's dictionary, and the remaining entries go to a
        /// sibling folder: "sales.xlsx" with "a.png" gives outDir/sales.xlsx and
        /// outDir/sales.files/a.png.
        /// </summary>
        private List<String> CreateReportFiles(Dictionary<String, Byte[]>[] reportFiles, string outDir)
        {
            List<String> reports = new List<string>();
            try
            {
                if (!Directory.Exists(outDir))
                    Directory.CreateDirectory(outDir);

                foreach (Dictionary<String, Byte[]> reportFile in reportFiles)
                {
                    string reportname = reportFile.Keys.ToList()[0];
                    if (reportname.StartsWith("#"))
                    {
                        reports.Add(reportname);
                    }
                    else
                    {
                        string path = CombineWithinDirectory(outDir, reportname);
                        File.WriteAllBytes(path, reportFile[reportname]);
                        reports.Add(path);
                        reportFile.Remove(reportname);
                        if (reportFile.Count > 0)
                        {
                            string saldodir = CombineWithinDirectory(outDir, Path.ChangeExtension(reportname, ".files"));
                            if (!Directory.Exists(saldodir))
                                Directory.CreateDirectory(saldodir);
                            foreach (KeyValuePair<string, byte[]> resultFile in reportFile)
                            {
                                string resultFileName = CombineWithinDirectory(saldodir, resultFile.Key);
                                File.WriteAllBytes(resultFileName, resultFile.Value);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            return reports;
        }

        /// <summary>
        /// Resolves name against baseDir and rejects results outside it: with baseDir C:\out,
        /// "..\x.txt" becomes C:\x.txt and throws IOException. The trailing separator keeps
        /// C:\outer from passing as inside C:\out, an absolute name is only accepted if it lies
        /// inside, and an empty baseDir means the current directory.
        /// </summary>
        private static string CombineWithinDirectory(string baseDir, string name)
        {
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            string fullPath = Path.GetFullPath(Path.Combine(basePath, name));
            string prefix = basePath.EndsWith(Path.DirectorySeparatorChar.ToString())
                ? basePath
                : basePath + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new IOException(string.Format("Недопустимое имя файла: {0}", name));
            return fullPath;
        }

        #region IDisposable Members

        /// <summary>
        /// Only the disposing path touches the proxy; the finalizer path just sets the flag. The
        /// lock on this makes concurrent Close calls run the shutdown once.
        /// </summary>
        protected virtual void Dispose(Boolean disposing, Boolean immediately)
        {
            lock (this)
            {
                if (disposed)
                    return;

                if (disposing)
                {
                    try
                    {
                        // Events are cleared first so callbacks arriving during disconnect are no
                        // longer forwarded.
                        ReportGenerated = null;
                        ClientConnected = null;
                        ClientDisconnected = null;
                        // If Disconnect or Close throws, the channel is aborted instead, and no
                        // exception leaves Dispose.
                        proxy.Disconnect();
                        proxy.Close();
                    }
                    catch (Exception) { proxy.Abort(); }
                }

                disposed = true;
            }
        }

        void IDisposable.Dispose()
        {
            Dispose(true, false);
            // The finalizer is suppressed because the proxy has already been shut down.
            GC.SuppressFinalize(this);
        }

        ~ReportMaker()
        {
            Dispose(false, false);
        }
        #endregion
    }
}
