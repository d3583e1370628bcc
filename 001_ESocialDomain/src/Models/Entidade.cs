/*
 * Holds an employer entity's code, acronym, registration type and number, legal nature and the
 * code of its transmitting entity; ToString gives Codigo-Sigla.
 */
namespace ESocial.Domain.Models {
    public class Entidade {
        public int Codigo { get; set; }
        public string Sigla { get; set; }
        public string RazaoSocial { get; set; }
        public int TipoInscricao { get; set; }

        public string NrInscricao { get; set; }

        public decimal NaturezaJuridica { get; set; }
        public int EntidadeTransmissora { get; set; }

        public override string ToString() => $"{Codigo}-{Sigla}";
    }
}
