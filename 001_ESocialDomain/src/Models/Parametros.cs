/*
 * Run parameters for one entity, exercise and event: environment number, certificate text and a
 * simplified-mode flag.
 */
namespace ESocial.Domain.Models {
    public class Parametros {
        public int Entidade { get; set; }
        public int Exercicio { get; set; }
        public string Evento { get; set; }
        public int Ambiente { get; set; }
        public string Certificado { get; set; }
        public bool Simplificado { get; set; }
    }
}
