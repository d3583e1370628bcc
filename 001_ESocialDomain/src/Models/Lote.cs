/*
 * Models a transmission batch. Lote groups the ItemLote entries of one entity, exercise and month,
 * and ties them to the remittance and transmission tasks. Each send or query exchange is kept as a
 * ProtocoloLote with request and response XML, next to the reply code, status and per-event
 * occurrences. OcorrenciaLote counts occurrences by type. ModelExtensions adds the signing, send
 * and query checks and the display text for statuses.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ESocial.Domain.Models {
    /// <summary>
    /// Each occurrence belongs to one event through IdEvento and may carry a receipt number.
    /// </summary>
    [Serializable]
    public class OcorrenciaLoteItem {
        public string IdEvento { get; set; }
        public int Codigo { get; set; }
        public string Mensagem { get; set; }
        public TipoOcorrenciaLoteItem Tipo { get; set; }
        public bool IsErro => Tipo == TipoOcorrenciaLoteItem.Erro;
        public bool IsAdvertencia => Tipo == TipoOcorrenciaLoteItem.Advertencia;
        public bool IsNotificacaoRecibo => Tipo == TipoOcorrenciaLoteItem.NotificacaoRecibo;
        public string NrRecibo { get; set; }
        /// <summary>
        /// Checks NrRecibo rather than Tipo, so an occurrence of any type can report a receipt.
        /// </summary>
        public bool IsPossuiRecibo => !string.IsNullOrEmpty(NrRecibo);

        /// <summary>
        /// For example, event ID1 as an Erro with code 140 and message M prints "ID1 Erro:140 (M)".
        /// </summary>
        public override string ToString() => $"{IdEvento} {Tipo}:{Codigo} ({Mensagem})";
    }

    [Serializable]
    public class OcorrenciaLote {
        public List<OcorrenciaLoteItem> Itens { get; set; }

        /// <summary>
        /// Each total rescans Itens, which must not be null. TotalRecibos counts every item with a
        /// receipt whatever its type. Erro, NotificacaoRecibo with a receipt and Advertencia with a
        /// receipt give TotalErros 1, TotalNotificacaoRecibo 1 and TotalRecibos 2.
        /// </summary>
        public int TotalErros => Itens.Where((t) => t.Tipo == TipoOcorrenciaLoteItem.Erro).Count();
        public int TotalAdvertencia => Itens.Where((t) => t.Tipo == TipoOcorrenciaLoteItem.Advertencia).Count();
        public int TotalNotificacaoRecibo => Itens.Where((t) => t.Tipo == TipoOcorrenciaLoteItem.NotificacaoRecibo).Count();
        public int TotalRecibos => Itens.Where((t) => !string.IsNullOrEmpty(t.NrRecibo)).Count();
    }

    public class Lote {
        public int Id { get; set; }
        public int Entidade { get; set; }
        public int Exercicio { get; set; }
        public int MesRef { get; set; }
        public int TarefaRemessa { get; set; }
        public int TarefaTransmissao { get; set; }
        public string Evento { get; set; }
        public int? CodResposta { get; set; }
        public string DescricaoResposta { get; set; }
        public StatusLote Status { get; set; }

        public bool IsAguardandoProcessamento => Status == StatusLote.AguardandoProcessamento;
        /// <summary>
        /// Processed covers both plain success and success with warnings.
        /// </summary>
        public bool IsProcessado => Status == StatusLote.ProcessadoSucesso || Status == StatusLote.ProcessadoAdvertencia;
        public bool IsNaoProcessadoIndisponibilidade => Status == StatusLote.NaoProcessadoIndisponibilidade;
        public bool IsRejeitado => Status == StatusLote.Rejeitado;
        public bool IsArmazenado => Status == StatusLote.Armazenado;
        public bool IsParcialmenteArmazenado => Status == StatusLote.ParcialmenteArmazenado;
        public bool IsInconsistente => Status == StatusLote.Inconsistente;
        public bool NaFila => Status == StatusLote.NaFila;

        public string SendCertificate { get; set; }
        public string ReceiveCertificate { get; set; }
        public List<ItemLote> Itens { get; set; }
        public List<ProtocoloLote> Protocolos { get; set; }
        public DateTime? Recepcao { get; set; }
        public string VersaoAppRecepcao { get; set; }

        public string ProtocoloEnvio { get; set; }

        public OcorrenciaLote Ocorrencias { get; set; }

        public int TipoInscricao { get; set; }
        public string Inscricao { get; set; }

        /// <summary>
        /// Id 7 with 3 items and ProtocoloEnvio P1 prints "7, itens 3, Protocolo envio: P1"; null
        /// Itens prints nothing after "itens".
        /// </summary>
        public override string ToString() {
            string result = $"{Id}, itens {Itens?.Count}";
            if (!string.IsNullOrEmpty(ProtocoloEnvio)) {
                result += $", Protocolo envio: {ProtocoloEnvio}";
            }
            return result;
        }
    }

    /// <summary>
    /// One send or query exchange for the batch whose Id is in Lote, keeping the request and
    /// response XML bytes.
    /// </summary>
    public class ProtocoloLote {
        public int Id { get; set; }
        public int Lote { get; set; }
        public TipoProtocoloLote Tipo { get; set; }
        public bool IsEnvioLote => Tipo == TipoProtocoloLote.EnvioLote;
        public bool IsConsultaLote => Tipo == TipoProtocoloLote.Consulta;

        public byte[] XMLEnvio { get; set; }
        public byte[] XMLResposta { get; set; }

        public override string ToString() => $"Id: {Id}, Tipo: {Tipo}";
    }

    /// <summary>
    /// One event in a batch, linked to the remittance and transmission tasks and to the task
    /// instance it came from.
    /// </summary>
    public class ItemLote {
        public int TarefaRemessa { get; set; }
        public int TarefaTransmissao { get; set; }
        public int InstanciaTarefa { get; set; }
        public string Situacao { get; set; }

        /// <summary>
        /// Unlike InstanciaTarefa, there is no trimming and unknown codes fall back to
        /// DadosGerados: "suc" reads as Sucesso, "err" as Erro, and "DG " or any other text as
        /// DadosGerados. Situacao must be set, because Equals on null throws. The setter writes DG
        /// for every value except Sucesso and Erro.
        /// </summary>
        public StatusItemLote Status {
            get {
                if (Situacao.Equals("SUC", StringComparison.OrdinalIgnoreCase)) {
                    return StatusItemLote.Sucesso;
                } else
                if (Situacao.Equals("ERR", StringComparison.OrdinalIgnoreCase)) {
                    return StatusItemLote.Erro;
                } else {
                    return StatusItemLote.DadosGerados;
                }
            }
            set {
                switch (value) {
                    case StatusItemLote.Sucesso:
                        Situacao = "SUC";
                        break;

                    case StatusItemLote.Erro:
                        Situacao = "ERR";
                        break;

                    default:
                        Situacao = "DG";
                        break;
                }
            }
        }

        public int MesRef { get; set; }
        public string IdEvento { get; set; }
        public string Evento { get; set; }
        public byte[] DEL_XMLEvento { get; set; }    // XML sem as tags de envelope do xml de leiaute
        public byte[] SignedXML { get; set; }
    }

    /// <summary>
    /// Batch item that also carries its own transmission status.
    /// </summary>
    public class ItemLoteResult : ItemLote {
        public StatusTransmissaoInstanciaTarefa DEL_StatusTransmissao { get; set; }
    }

    public class MaxLote {
        public int Max { get; set; }
    }

    public static class ModelExtensions {
        /// <summary>
        /// Only instances whose validation is still Aguardando may be signed.
        /// </summary>
        public static bool IsPermiteAssinar(this InstanciaTarefa self) => self.Status == StatusInstanciaTarefa.Aguardando;

        /// <summary>
        /// Values outside the enum also print Aguardando.
        /// </summary>
        public static string ToDescription(this StatusInstanciaTarefa self) {
            switch (self) {
                case StatusInstanciaTarefa.Aguardando:
                    return "Aguardando";

                case StatusInstanciaTarefa.Integro:
                    return "Íntegro";

                case StatusInstanciaTarefa.IntegroAlertas:
                    return "Alerta";

                case StatusInstanciaTarefa.Inconsistente:
                    return "Inconsistência";

                default:
                    return "Aguardando";
            }
        }

        /// <summary>
        /// AguardandoProcessamento and any value without its own case print "Aguardando
        /// processamento".
        /// </summary>
        public static string ToDescription(this StatusLote self) {
            switch (self) {
                case StatusLote.ProcessadoSucesso:
                    return "Processado com sucesso";

                case StatusLote.ProcessadoAdvertencia:
                    return "Processado com advertência";

                case StatusLote.NaoProcessadoIndisponibilidade:
                    return "Não processado (Indisponibilidade)";

                case StatusLote.Rejeitado:
                    return "Rejeitado";

                case StatusLote.Armazenado:
                    return "Armazenado";

                case StatusLote.ParcialmenteArmazenado:
                    return "Parcialmente armazenado";

                case StatusLote.Inconsistente:
                    return "Inconsistente";

                case StatusLote.NaFila:
                    return "Na fila para processamento";

                default:
                    return "Aguardando processamento";
            }
        }

        public static bool IsPendenteEnvio(this Lote lote) => lote.Status == StatusLote.AguardandoProcessamento;

        /// <summary>
        /// Both processed states still count as pending a query, as NaFila does.
        /// </summary>
        public static bool IsPendenteConsulta(this Lote lote) => lote.Status == StatusLote.ProcessadoSucesso || lote.Status == StatusLote.ProcessadoAdvertencia || lote.Status == StatusLote.NaFila;

        public static bool IsPermiteReenvio(this Lote lote) => false;
    }
}
