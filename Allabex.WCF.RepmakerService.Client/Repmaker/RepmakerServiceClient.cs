namespace Allabex.WCF.RepmakerService.Client.Repmaker {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    public class RepmakerServiceClient : System.ServiceModel.DuplexClientBase<Allabex.WCF.RepmakerService.Client.Repmaker.IRepmakerService>, Allabex.WCF.RepmakerService.Client.Repmaker.IRepmakerService {
        
        public RepmakerServiceClient(System.ServiceModel.InstanceContext callbackInstance) : 
                base(callbackInstance) {
        }
        
        public RepmakerServiceClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName) : 
                base(callbackInstance, endpointConfigurationName) {
        }
        
        public RepmakerServiceClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName, string remoteAddress) : 
                base(callbackInstance, endpointConfigurationName, remoteAddress) {
        }
        
        public RepmakerServiceClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(callbackInstance, endpointConfigurationName, remoteAddress) {
        }
        
        public RepmakerServiceClient(System.ServiceModel.InstanceContext callbackInstance, System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(callbackInstance, binding, remoteAddress) {
        }
        
        public bool Connect(Allabex.WCF.Common.ClientInfo clientInfo) {
            return base.Channel.Connect(clientInfo);
        }
        
        public void Disconnect() {
            base.Channel.Disconnect();
        }
        
        public System.Collections.Generic.Dictionary<string, byte[]>[] GenerateReport(out string protocol, Allabex.WCF.RepmakerService.Common.ReportParams reportParams) {
            return base.Channel.GenerateReport(out protocol, reportParams);
        }
        
        public void BreakReportGenerating() {
            base.Channel.BreakReportGenerating();
        }
    }
}
