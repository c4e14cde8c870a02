namespace Allabex.WCF.RepmakerService.Client.Repmaker
{
    using System;
    using Allabex.WCF.Common;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace = "http://allabex.ru", ConfigurationName = "Repmaker.IServiceConnection", SessionMode = System.ServiceModel.SessionMode.Required)]    
    public interface IServiceConnection
    {
        [System.ServiceModel.OperationContractAttribute(Action="http://allabex.ru/IServiceConnection/Connect", ReplyAction="http://allabex.ru/IServiceConnection/ConnectResponse")]
        bool Connect(ClientInfo clientInfo);

        [System.ServiceModel.OperationContractAttribute(Action="http://allabex.ru/IServiceConnection/Disconnect", ReplyAction="http://allabex.ru/IServiceConnection/DisconnectResponse")]
        void Disconnect();
    }
}
