namespace wsConsultarLote_Producao {
    
    
    /// <remarks>Mesmo contrato da produção restrita; muda apenas o endereço do serviço.</remarks>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.3-preview3.21351.2")]
    public class ServicoConsultarLoteEventosClient : wsConsultarLote_ProducaoRestrita.ServicoConsultarLoteEventosClient {
        
        /// <remarks/>
        public ServicoConsultarLoteEventosClient() : 
                base(GetDefaultBinding(), new System.ServiceModel.EndpointAddress("https://webservices.consulta.esocial.gov.br/servicos/empregador/consultarloteevento" +
                        "s/WsConsultarLoteEventos.svc")) {
        }
    }
}
