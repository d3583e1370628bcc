namespace wsEnviarLote_Producao {
    
    
    /// <remarks>Mesmo contrato da produção restrita; muda apenas o endereço do serviço.</remarks>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.3-preview3.21351.2")]
    public class ServicoEnviarLoteEventosClient : wsEnviarLote_ProducaoRestrita.ServicoEnviarLoteEventosClient {
        
        /// <remarks/>
        public ServicoEnviarLoteEventosClient() : 
                base(GetDefaultBinding(), new System.ServiceModel.EndpointAddress("https://webservices.envio.esocial.gov.br/servicos/empregador/enviarloteeventos/WsEnv" +
                        "iarLoteEventos.svc")) {
        }
    }
}
