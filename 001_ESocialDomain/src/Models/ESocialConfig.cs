/*
 * Per-emitter settings with four SomenteRaizCNPJ flags, one each for the event id, the event
 * registration number, the employer batch send and the transmitter batch send.
 */
namespace ESocial.Domain.Models {
    public class SomenteRaizCNPJ {
        public bool EventoId { get; set; }
        public bool EventoNrInscricao { get; set; }
        public bool EnvioLoteEmpregador { get; set; }
        public bool EnvioLoteTransmissor { get; set; }
    }

    public class ESocialConfig {
        public int Emissor { get; set; }
        public SomenteRaizCNPJ SomenteRaizCNPJ { get; set; }
    }
}
