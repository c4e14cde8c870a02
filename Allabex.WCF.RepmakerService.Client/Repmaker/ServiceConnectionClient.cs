namespace Allabex.WCF.RepmakerService.Client.Repmaker {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    public class ServiceConnectionClient : System.ServiceModel.ClientBase<Allabex.WCF.RepmakerService.Client.Repmaker.IServiceConnection>, Allabex.WCF.RepmakerService.Client.Repmaker.IServiceConnection {
        
        public ServiceConnectionClient() {
        }
        
        public ServiceConnectionClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public ServiceConnectionClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ServiceConnectionClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ServiceConnectionClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public bool Connect(Allabex.WCF.Common.ClientInfo clientInfo) {
            return base.Channel.Connect(clientInfo);
        }
        
        public void Disconnect() {
            base.Channel.Disconnect();
        }
    }
}
