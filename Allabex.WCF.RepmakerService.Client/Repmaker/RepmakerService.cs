namespace Allabex.WCF.RepmakerService.Client.Repmaker
{
    using System;
    using Allabex.WCF.RepmakerService.Common;
    using Allabex.WCF.Common;
    using Allabex.Repmaker;
    using ReportParams = Allabex.WCF.RepmakerService.Common.ReportParams;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace = "http://allabex.ru", ConfigurationName = "Repmaker.IRepmakerService", SessionMode = System.ServiceModel.SessionMode.Required, CallbackContract = typeof(IRepmakerServiceCallback))]    
    public interface IRepmakerService
    {
        [System.ServiceModel.OperationContractAttribute(Action="http://allabex.ru/IServiceConnection/Connect", ReplyAction="http://allabex.ru/IServiceConnection/ConnectResponse")]
        bool Connect(ClientInfo clientInfo);

        [System.ServiceModel.OperationContractAttribute(Action="http://allabex.ru/IServiceConnection/Disconnect", ReplyAction="http://allabex.ru/IServiceConnection/DisconnectResponse")]
        void Disconnect();

        [System.ServiceModel.OperationContractAttribute(Action = "http://allabex.ru/IRepmakerService/GenerateReport", ReplyAction = "http://allabex.ru/IRepmakerService/GenerateReportResponse")]
        System.Collections.Generic.Dictionary<string, byte[]>[] GenerateReport(out string protocol, ReportParams reportParams);

        [System.ServiceModel.OperationContractAttribute(Action="http://allabex.ru/IRepmakerService/BreakReportGenerating", ReplyAction="http://allabex.ru/IRepmakerService/BreakReportGeneratingResponse")]
        void BreakReportGenerating();
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    public interface IRepmakerServiceCallback {
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://allabex.ru/IRepmakerService/OnGenerateReport")]
        void OnGenerateReport(CallbackEventArgs args);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://allabex.ru/IRepmakerService/OnConnectionAction")]
        void OnConnectionAction(ConnectionEventArgs args);
    }
}
