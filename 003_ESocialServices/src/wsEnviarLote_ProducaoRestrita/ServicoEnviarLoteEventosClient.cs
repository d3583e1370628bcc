namespace wsEnviarLote_ProducaoRestrita {
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.3-preview3.21351.2")]
    public class ServicoEnviarLoteEventosClient : System.ServiceModel.ClientBase<wsEnviarLote_ProducaoRestrita.ServicoEnviarLoteEventos>, wsEnviarLote_ProducaoRestrita.ServicoEnviarLoteEventos {
        
        /// <remarks/>
        public ServicoEnviarLoteEventosClient() : 
                base(ServicoEnviarLoteEventosClient.GetDefaultBinding(), ServicoEnviarLoteEventosClient.GetDefaultEndpointAddress()) {
            this.Endpoint.Name = EndpointConfiguration.Servicos_Empregador_ServicoEnviarLoteEventos.ToString();
        }
        
        /// <remarks/>
        public ServicoEnviarLoteEventosClient(EndpointConfiguration endpointConfiguration) : 
                base(ServicoEnviarLoteEventosClient.GetBindingForEndpoint(endpointConfiguration), ServicoEnviarLoteEventosClient.GetEndpointAddress(endpointConfiguration)) {
            this.Endpoint.Name = endpointConfiguration.ToString();
        }
        
        /// <remarks/>
        public ServicoEnviarLoteEventosClient(EndpointConfiguration endpointConfiguration, string remoteAddress) : 
                base(ServicoEnviarLoteEventosClient.GetBindingForEndpoint(endpointConfiguration), new System.ServiceModel.EndpointAddress(remoteAddress)) {
            this.Endpoint.Name = endpointConfiguration.ToString();
        }
        
        /// <remarks/>
        public ServicoEnviarLoteEventosClient(EndpointConfiguration endpointConfiguration, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(ServicoEnviarLoteEventosClient.GetBindingForEndpoint(endpointConfiguration), remoteAddress) {
            this.Endpoint.Name = endpointConfiguration.ToString();
        }
        
        /// <remarks/>
        public ServicoEnviarLoteEventosClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<wsEnviarLote_ProducaoRestrita.EnviarLoteEventosResponse> wsEnviarLote_ProducaoRestrita.ServicoEnviarLoteEventos.EnviarLoteEventosAsync(wsEnviarLote_ProducaoRestrita.EnviarLoteEventosRequest request) {
            return base.Channel.EnviarLoteEventosAsync(request);
        }
        
        /// <remarks/>
        public System.Threading.Tasks.Task<wsEnviarLote_ProducaoRestrita.EnviarLoteEventosResponse> EnviarLoteEventosAsync(System.Xml.XmlElement loteEventos) {
            wsEnviarLote_ProducaoRestrita.EnviarLoteEventosRequest inValue = new wsEnviarLote_ProducaoRestrita.EnviarLoteEventosRequest();
            inValue.Body = new wsEnviarLote_ProducaoRestrita.EnviarLoteEventosRequestBody();
            inValue.Body.loteEventos = loteEventos;
            return ((wsEnviarLote_ProducaoRestrita.ServicoEnviarLoteEventos)(this)).EnviarLoteEventosAsync(inValue);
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
            if ((endpointConfiguration == EndpointConfiguration.Servicos_Empregador_ServicoEnviarLoteEventos)) {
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
            if ((endpointConfiguration == EndpointConfiguration.Servicos_Empregador_ServicoEnviarLoteEventos)) {
                return new System.ServiceModel.EndpointAddress("https://webservices.producaorestrita.esocial.gov.br/servicos/empregador/enviarloteeventos/" +
                        "WsEnviarLoteEventos.svc");
            }
            throw new System.InvalidOperationException(string.Format("Não foi possível encontrar o ponto de extremidade com o nome \'{0}\'.", endpointConfiguration));
        }
        
        protected static System.ServiceModel.Channels.Binding GetDefaultBinding() {
            return ServicoEnviarLoteEventosClient.GetBindingForEndpoint(EndpointConfiguration.Servicos_Empregador_ServicoEnviarLoteEventos);
        }
        
        private static System.ServiceModel.EndpointAddress GetDefaultEndpointAddress() {
            return ServicoEnviarLoteEventosClient.GetEndpointAddress(EndpointConfiguration.Servicos_Empregador_ServicoEnviarLoteEventos);
        }
        
        /// <remarks/>
        public enum EndpointConfiguration {
            
            /// <remarks/>
            Servicos_Empregador_ServicoEnviarLoteEventos,
        }
    }
}
