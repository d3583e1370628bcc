/*
 * One generated event instance of a task. It holds the XML, the signed XML and the schema-check
 * result, its validation status, and a transmission state kept as a short text code in Situacao.
 * StatusTransmissao converts between that code and the enum, and the join fields carry the event,
 * entity, period and signing data read with it. Instancia is a flat variant with a raw int status.
 */
using System;

namespace ESocial.Domain.Models {
    public class InstanciaTarefa {
        public int Id { get; set; }
        public int Tarefa { get; set; }
        public string IdEvento { get; set; }
        public StatusInstanciaTarefa Status { get; set; }
        public string Situacao { get; set; }

        /// <summary>
        /// The getter trims and ignores case, so " dg " reads as DadosGerados, "suc" as Sucesso,
        /// and any other text, ERR included, as Falha. Situacao must be set, because Trim on null
        /// throws. The setter writes DG, SUC or ERR and leaves Situacao unchanged for an undefined
        /// enum value.
        /// </summary>
        public StatusTransmissaoInstanciaTarefa StatusTransmissao {
            get {
                if (Situacao.Trim().Equals("DG", StringComparison.OrdinalIgnoreCase)) {
                    return StatusTransmissaoInstanciaTarefa.DadosGerados;
                } else
                if (Situacao.Trim().Equals("SUC", StringComparison.OrdinalIgnoreCase)) {
                    return StatusTransmissaoInstanciaTarefa.Sucesso;
                } else {
                    return StatusTransmissaoInstanciaTarefa.Falha;
                }
            }
            set {
                switch (value) {
                    case StatusTransmissaoInstanciaTarefa.DadosGerados:
                        Situacao = "DG";
                        break;

                    case StatusTransmissaoInstanciaTarefa.Sucesso:
                        Situacao = "SUC";
                        break;

                    case StatusTransmissaoInstanciaTarefa.Falha:
                        Situacao = "ERR";
                        break;
                }
            }
        }

        public bool IsDadosGerados => StatusTransmissao == StatusTransmissaoInstanciaTarefa.DadosGerados;
        public bool IsTransmitido => StatusTransmissao == StatusTransmissaoInstanciaTarefa.Sucesso;

        /// <summary>
        /// Only Integro counts; IntegroAlertas does not.
        /// </summary>
        public bool IsValidadoSucesso => Status == StatusInstanciaTarefa.Integro;

        public byte[] XML { get; set; }
        public byte[] SignedXML { get; set; }
        public byte[] XSDResult { get; set; }

        public long ESocialIdArquivo { get; set; }

        public string Log { get; set; }

        // join
        public string Evento { get; set; }

        public DateTime? SignAt { get; set; }
        public Certificate SignCertificate { get; set; }
        public int Entidade { get; set; }
        public int Exercicio { get; set; }
        public int MesRef { get; set; }
        public string ProfileAlias { get; set; }
    }

    public class Instancia {
        public int Id { get; set; }
        public int Tarefa { get; set; }
        public string IdEvento { get; set; }
        public int Status { get; set; }
        public long ESocialIdArquivo { get; set; }
        public string Log { get; set; }
        public string Situacao { get; set; }
    }
}
