namespace wsConsultarLote_ProducaoRestrita {
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.3-preview3.21351.2")]
    public class ServicoConsultarLoteEventosClient : System.ServiceModel.ClientBase<wsConsultarLote_ProducaoRestrita.ServicoConsultarLoteEventos>, wsConsultarLote_ProducaoRestrita.ServicoConsultarLoteEventos {
        
        /// <remarks/>
        public ServicoConsultarLoteEventosClient() : 
                base(ServicoConsultarLoteEventosClient.GetDefaultBinding(), ServicoConsultarLoteEventosClient.GetDefaultEndpointAddress()) {
            this.Endpoint.Name = EndpointConfiguration.Servicos_Empregador_ServicoConsultarLoteEventos.ToString();
        }
        
        /// <remarks/>
        public ServicoConsultarLoteEventosClient(EndpointConfiguration endpointConfiguration) : 
                base(ServicoConsultarLoteEventosClient.GetBindingForEndpoint(endpointConfiguration), ServicoConsultarLoteEventosClient.GetEndpointAddress(endpointConfiguration)) {
            this.Endpoint.Name = endpointConfiguration.ToString();
        }
        
        /// <remarks/>
        public ServicoConsultarLoteEventosClient(EndpointConfiguration endpointConfiguration, string remoteAddress) : 
                base(ServicoConsultarLoteEventosClient.GetBindingForEndpoint(endpointConfiguration), new System.ServiceModel.EndpointAddress(remoteAddress)) {
            this.Endpoint.Name = endpointConfiguration.ToString();
        }
        
        /// <remarks/>
        public ServicoConsultarLoteEventosClient(EndpointConfiguration endpointConfiguration, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(ServicoConsultarLoteEventosClient.GetBindingForEndpoint(endpointConfiguration), remoteAddress) {
            this.Endpoint.Name = endpointConfiguration.ToString();
        }
        
        /// <remarks/>
        public ServicoConsultarLoteEventosClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<wsConsultarLote_ProducaoRestrita.ConsultarLoteEventosResponse> wsConsultarLote_ProducaoRestrita.ServicoConsultarLoteEventos.ConsultarLoteEventosAsync(wsConsultarLote_ProducaoRestrita.ConsultarLoteEventosRequest request) {
            return base.Channel.ConsultarLoteEventosAsync(request);
        }
        
        /// <remarks/>
        public System.Threading.Tasks.Task<wsConsultarLote_ProducaoRestrita.ConsultarLoteEventosResponse> ConsultarLoteEventosAsync(System.Xml.XmlElement consulta) {
            wsConsultarLote_ProducaoRestrita.ConsultarLoteEventosRequest inValue = new wsConsultarLote_ProducaoRestrita.ConsultarLoteEventosRequest();
            inValue.Body = new wsConsultarLote_ProducaoRestrita.ConsultarLoteEventosRequestBody();
            inValue.Body.consulta = consulta;
            return ((wsConsultarLote_ProducaoRestrita.ServicoConsultarLoteEventos)(this)).ConsultarLoteEventosAsync(inValue);
        }
        
        /// <remarks/>
        public virtual System.Threading.Tasks.Task OpenAsync() {
            return System.Threading.Tasks.Task.Factory.FromAsync(((System.ServiceModel.ICommunicationObject)(this)).BeginOpen(null, null), new System.Action<System.IAsyncResult>(((System.ServiceModel.ICommunicationObject)(this)).EndOpen));
        }
        
        /// <remarks/>
        public virtual System.Threading.Tasks.Task CloseAsync() {
            return System.Threading.Tasks.Task.Factory.FromAsync(((System.ServiceModel.ICommunicationObject)(this)).BeginClose(null, null), new System.Action<System.IAsyncResult>(((System.ServiceModel.ICommunicationObject)(this)).EndClose));
        }
        
        private static System.ServiceModel.Channels.Binding GetBindingForEndpoint(EndpointConfiguration endpointConfiguration) {
            if ((endpointConfiguration == EndpointConfiguration.Servicos_Empregador_ServicoConsultarLoteEventos)) {
                System.ServiceModel.BasicHttpBinding result = new System.ServiceModel.BasicHttpBinding();
                result.MaxBufferSize = int.MaxValue;
                result.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max;
                result.MaxReceivedMessageSize = 2147483647;
                result.AllowCookies = true;
                result.Security.Mode = System.ServiceModel.BasicHttpSecurityMode.Transport;
                result.Security.Transport.ClientCredentialType = System.ServiceModel.HttpClientCredentialType.Certificate;
                return result;
            }
            throw new System.InvalidOperationException(string.Format("Não foi possível encontrar o ponto de extremidade com o nome \'{0}\'.", endpointConfiguration));
        }
        
        private static System.ServiceModel.EndpointAddress GetEndpointAddress(EndpointConfiguration endpointConfiguration) {
            if ((endpointConfiguration == EndpointConfiguration.Servicos_Empregador_ServicoConsultarLoteEventos)) {
                return new System.ServiceModel.EndpointAddress("https://webservices.producaorestrita.esocial.gov.br/servicos/empregador/consultarloteeven" +
                        "tos/WsConsultarLoteEventos.svc");
            }
            throw new System.InvalidOperationException(string.Format("Não foi possível encontrar o ponto de extremidade com o nome \'{0}\'.", endpointConfiguration));
        }
        
        protected static System.ServiceModel.Channels.Binding GetDefaultBinding() {
            return ServicoConsultarLoteEventosClient.GetBindingForEndpoint(EndpointConfiguration.Servicos_Empregador_ServicoConsultarLoteEventos);
        }
        
        private static System.ServiceModel.EndpointAddress GetDefaultEndpointAddress() {
            return ServicoConsultarLoteEventosClient.GetEndpointAddress(EndpointConfiguration.Servicos_Empregador_ServicoConsultarLoteEventos);
        }
        
        /// <remarks/>
        public enum EndpointConfiguration {
            
            /// <remarks/>
            Servicos_Empregador_ServicoConsultarLoteEventos,
        }
    }
}
