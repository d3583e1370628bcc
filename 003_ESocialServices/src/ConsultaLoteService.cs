/*
 * Queries the status of an eSocial batch that was already sent, using its send protocol, and
 * records the result on the batch, its task and the task instances. Consultar runs the work on a
 * Task and waits for it. It loads items if needed and opens a database transaction. Then it builds
 * the consultation XML in Protocolar, checks it against an XSD in Validar, and sends it and
 * interprets the reply in Transmitir, which sets the batch status and collects per-event
 * occurrences. Only a stored, partially stored or inconsistent batch is confirmed, saved and
 * committed. Any other outcome or error is rolled back.
 */
using ESocial.Assets.Extensions;
using ESocial.Assets.Helpers;
using ESocial.Assets.Texts;
using ESocial.Assets.XML;
using ESocial.Domain.Models;
using ESocial.Domain.Services;
using ESocial.Repo.Pritenor;
using ESocial.Services.Receita;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace ESocial.Services
{
    /// <summary>
    /// Serviço de consulta de lote
    /// </summary>
    public class ConsultaLoteService : LoteService, IConsultaLoteService
    {
        /// <summary>
        /// Used only by BaixarInstanciasTarefa to record each item's transmission status and
        /// receipt number.
        /// </summary>
        private readonly IInstanciaTarefaService _instanciaTarefaService;

        /// <summary>
        /// Construtor padrao
        /// </summary>
        /// <param name="context"></param>
        public ConsultaLoteService(
            PritenorDbContext context,
            ILocalConfigService localConfigService,
            IEntidadeService entidadeService,
            ILayoutService layoutService,
            IConfigService configService,
            ITarefaService tarefaService,
            ICertificateService certificateService,
            IInstanciaTarefaService instanciaTarefaService
            ) : base(context, localConfigService, entidadeService, layoutService, configService, tarefaService, certificateService)
        {
            this._instanciaTarefaService = instanciaTarefaService;
        }

        /// <summary>
        /// The caller blocks on Wait until the delegate finishes. Failures inside the work are
        /// caught in the delegate and reported through lote.Status and lote.DescricaoResposta.
        /// </summary>
        public void Consultar(Profile profile, Lote lote, Certificate certificate)
        {
            var thConsultaLote = new Task(delegate {
                try
                {
                    // Items are loaded only when the list is null or empty. BaixarInstanciasTarefa
                    // later iterates lote.Itens.
                    if (lote.Itens == null || lote.Itens?.Count == 0)
                    {
                        CarregarItens(lote);
                    }

                    // From here until the commit, every database change made through the context
                    // belongs to this one transaction.
                    _context.Database.BeginTransaction();
                    try
                    {
                        _certificateService.RegistrarUtil(certificate, lote.Entidade);

                        // The order is required: Protocolar attaches the protocol to the batch,
                        // Validar checks its bytes, and Transmitir sends those bytes and updates
                        // the batch status and occurrences.
                        var protocoloLote = Protocolar(profile, lote);
                        Validar(profile, protocoloLote);
                        Transmitir(lote, protocoloLote, certificate);

                        // These are the only three statuses ConfirmarProcessamento accepts. A
                        // waiting, queued, rejected or unavailable result leaves nothing from this
                        // query committed.
                        if (lote.IsArmazenado || lote.IsParcialmenteArmazenado || lote.IsInconsistente)
                        {
                            ConfirmarProcessamento(lote);
                            this.Salvar(lote);
                            _context.Database.CurrentTransaction.Commit();
                            return;
                        }
                        else
                        {
                            _context.Database.CurrentTransaction.Rollback();
                        }
                    }
                    finally
                    {
                        //Sempre serah null com o commit bem sucedido
                        if(_context.Database.CurrentTransaction != null)
                        {
                            // Rolls back when an exception leaves the inner block. The outer catch
                            // then finds no transaction.
                            _context.Database.CurrentTransaction.Rollback();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A transaction still exists here only if the failure happened outside the
                    // inner try, for example while beginning it. A failure in CarregarItens has no
                    // transaction at all.
                    if (_context.Database.CurrentTransaction != null)
                    {
                        _context.Database.CurrentTransaction.Rollback();
                    }

                    lote.Status = StatusLote.ErroInterno;
                    // The message and stack trace are joined with no separator. The log file is
                    // named by batch id, for example Lote[42]-Consulta-Erro.txt.
                    lote.DescricaoResposta = ex.Message + ex.StackTrace;
                    WriteLog(String.Format("Lote[{0}]-Consulta-Erro.txt", lote.Id), ex.Message + Environment.NewLine + ex.StackTrace);
                }
            });

            thConsultaLote.Start();
            thConsultaLote.Wait();
        }

        /// <summary>
        /// Writes an indented document whose root eSocial element is in the profile's consultation
        /// namespace and wraps consultaLoteEventos with the batch's protocoloEnvio. The result is
        /// registered on the batch as a Consulta-type protocol.
        /// </summary>
        private ProtocoloLote Protocolar(Profile profile, Lote lote)
        {
            var settings = new XmlWriterSettings()
            {
                Indent = true,
                IndentChars = "  ",
                NewLineChars = "\r\n",
                Encoding = System.Text.Encoding.UTF8,
                NewLineHandling = NewLineHandling.Replace,
            };

            var sb = new Utf8StringWriter();
            using (XmlWriter writer = XmlWriter.Create(sb, settings))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("eSocial", profile.TransmissaoConsultaNameSpace);
                writer.WriteStartElement("consultaLoteEventos");
                writer.WriteElementString("protocoloEnvio", lote.ProtocoloEnvio);
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();
            }

            string xmlProtocolo = sb.ToString();

            // The request is stored as UTF-8 bytes. Validar and Transmitir both read these bytes
            // back rather than the string.
            var protocoloLote = new ProtocoloLote()
            {
                Lote = lote.Id,
                Tipo = TipoProtocoloLote.Consulta,
                XMLEnvio = Encoding.UTF8.GetBytes(xmlProtocolo),
            };

            // The list is created on first use so that the new protocol is always attached to the
            // batch.
            if (lote.Protocolos == null)
            {
                lote.Protocolos = new System.Collections.Generic.List<ProtocoloLote>();
            }

            lote.Protocolos.Add(protocoloLote);

            return protocoloLote;
        }

        /// <summary>
        /// An empty XSD name skips validation entirely, but a configured name whose file is missing
        /// is an error. On validation errors, every item is appended as "Severidade-Mensagem " to
        /// the exception text, and the validation JSON and the sent XML are logged under the batch
        /// id.
        /// </summary>
        protected void Validar(Profile profile, ProtocoloLote protocoloLote)
        {
            var xsd = _configService.GetPacoteXSDFileName(profile, profile.TransmissaoConsultaSchemaFileName);
            if (String.IsNullOrEmpty(xsd)) { return; }

            if (!File.Exists(xsd))
            {
                throw new IntegradorException(
                    String.Format("XSD para validação do protocolo de consulta não encontrado: {0}. Protocolo: {1}",
                    xsd, protocoloLote));
            }

            using (var stream = new MemoryStream(protocoloLote.XMLEnvio))
            {
                var validator = new XMLValidator(stream, profile.TransmissaoConsultaNameSpace, xsd);
                validator.Validar();

                if (validator.Validacao.TotalErros > 0)
                {
                    string errorMsg = string.Empty;
                    validator.Validacao.Itens.ForEach(x => { errorMsg = errorMsg + $"{x.Severidade}-{x.Mensagem} "; });
                    WriteLog(String.Format("Lote[{0}]-Consulta-Erro Validacao.json", protocoloLote.Lote), validator.Validacao.ToJson());
                    WriteLog(String.Format("Lote[{0}]-Consulta-Protocolo.XMLEnvio.xml", protocoloLote.Lote), Encoding.UTF8.GetString(protocoloLote.XMLEnvio));
                    throw new Exception("Não foi possível validar o protocolo de consulta com o XSD: " + errorMsg);
                }
            }
        }

        /// <summary>
        /// Requires a communicator for the current environment and a protocol of type Consulta,
        /// otherwise it throws before sending. The stored bytes are parsed into an XDocument and
        /// converted to an XmlElement for the call. The call is awaited synchronously through
        /// Result inside the task started by Consultar.
        /// </summary>
        private void Transmitir(Lote lote, ProtocoloLote protocoloLote, Certificate certificate)
        {
            var comunicador = GetComunicador();
            if (comunicador == null)
            {
                throw new IntegradorException(
                    String.Format("Não há comunicador da receita disponível para a configuração do seu ambiente: {0}", Env.DescricaoAmbiente));
            }

            if (!protocoloLote.IsConsultaLote)
            {
                throw new InvalidOperationException(
                    string.Format("Protocolo inválido para transmissão, esperado o tipo de protocolo: {0}",
                        TipoProtocoloLote.Consulta));
            }

            using (var stream = new MemoryStream(protocoloLote.XMLEnvio))
            {
                var document = XDocument.Load(stream);
                var xml = document.Root.ParseToXmlElement();
                var retorno = comunicador.ConsultarLoteAsync(xml, certificate).Result;

                WriteLog(String.Format("Lote[{0}]-Consulta-Retorno.xml", lote.Id), retorno.OuterXml);

                // The raw reply is kept on the protocol even when interpretation below fails.
                protocoloLote.XMLResposta = Encoding.Default.GetBytes(retorno.OuterXml);

                // Every failure in this block is rethrown as an IntegradorException carrying only
                // the original message. This includes the invalid-code exception and the
                // exceptions from ColetarOcorrencia and GetOcorrencia.
                try
                {
                    // Json.NET turns the reply into JSON and then into an ExpandoObject. Elements
                    // become dynamic members, attributes become keys prefixed with "@", and a
                    // repeated element becomes a list while a single one stays an object, which is
                    // why the IList checks below exist.
                    dynamic json = JsonConvert.DeserializeObject<System.Dynamic.ExpandoObject>(JsonConvert.SerializeXmlNode(retorno));
                    dynamic status = json.eSocial.retornoProcessamentoLoteEventos.status;
                    lote.DescricaoResposta = status.descResposta;
                    
                    // cdResposta comes from XML text, so it arrives as a string and must be
                    // parsed.
                    if (int.TryParse(status.cdResposta, out int codigo))
                    {
                        var statusLote = StatusLotePorCodigoRetorno(codigo);
                        // While the batch is waiting or queued, the method returns before
                        // CodResposta or the status is touched here. Consultar then finds none of
                        // its three statuses and rolls back.
                        if (statusLote == StatusLote.AguardandoProcessamento || StatusLote.NaFila == statusLote)
                        {
                            return;
                        }

                        lote.CodResposta = codigo;

                        QualificarLotePorStatus(lote);
                    }
                    else
                    {
                        throw new IntegradorException(
                            String.Format("Código de resposta inválido: {0}",
                                status.cdResposta));
                    }

                    // For these statuses the reply carries no retornoEventos, so reading events
                    // would fail. Returning keeps the status set by QualificarLotePorStatus.
                    if (lote.IsAguardandoProcessamento || lote.IsNaoProcessadoIndisponibilidade || lote.IsRejeitado)
                    {
                        // este retorno nao nos dah eventos
                        return;
                    }

                    dynamic ev = json.eSocial.retornoProcessamentoLoteEventos.retornoEventos.evento;
                    var ocorrencias = new OcorrenciaLote()
                    {
                        Itens = new System.Collections.Generic.List<OcorrenciaLoteItem>(),
                    };

                    // Several events arrive as a list, while a single event arrives as one object.
                    // Both paths read the event id from the "@Id" attribute key.
                    if (ev is IList)
                    {
                        foreach (dynamic evento in ev)
                        {
                            var idEvento = ((System.Collections.Generic.IDictionary<string, object>)evento)["@Id"];
                            var retornoEvento = evento.retornoEvento.eSocial.retornoEvento;
                            ColetarOcorrencia(ocorrencias, idEvento.ToString(), retornoEvento);
                        }
                    }
                    else
                    {
                        var idEvento = ((System.Collections.Generic.IDictionary<string, object>)ev)["@Id"];
                        var retornoEvento = ev.retornoEvento.eSocial.retornoEvento;
                        ColetarOcorrencia(ocorrencias, idEvento.ToString(), retornoEvento);
                    }

                    lote.Ocorrencias = ocorrencias;

                    QualificarLotePorOcorrencia(lote);
                    return;
                }
                catch(Exception ex)
                {
                    throw new IntegradorException(String.Format("Erro ao interpretar retorno da transmissão = {0}", ex.Message));
                }
            }
        }

        /// <summary>
        /// Adds one item per occurrence, or one item without an occurrence when processamento has
        /// no ocorrencias element. Keys are looked up case-insensitively through the dictionary
        /// view because reading a missing member of an ExpandoObject dynamically throws. A missing
        /// recibo element yields a null receipt.
        /// </summary>
        private void ColetarOcorrencia(OcorrenciaLote ocorrencia, string idEvento, dynamic retornoEvento)
        {
            var processamento = retornoEvento.processamento;

            bool possuiOcorrencias = ((System.Collections.Generic.IDictionary<string, object>)processamento)
                .Keys.Any(t => t.Equals("ocorrencias", StringComparison.OrdinalIgnoreCase)); //case insensistive

            var recibo = ((System.Collections.Generic.IDictionary<string, object>)retornoEvento)
                .Keys.Any(t => t.Equals("recibo", StringComparison.OrdinalIgnoreCase)) ? retornoEvento.recibo : null; //case insensistive            

            if (!possuiOcorrencias)
            {
                ocorrencia.Itens.Add(GetOcorrencia(idEvento, processamento, recibo, null));
                return;
            }

            // As with events, one occurrence is an object and several are a list.
            if (processamento.ocorrencias.ocorrencia is IList)
            {
                foreach(object itemProcessamento in processamento.ocorrencias.ocorrencia)
                {
                    ocorrencia.Itens.Add(GetOcorrencia(idEvento, processamento, recibo, itemProcessamento));
                }
            }
            else
            {
                dynamic item = processamento.ocorrencias.ocorrencia;
                ocorrencia.Itens.Add(GetOcorrencia(idEvento, processamento, recibo, item));
            }
        }

        /// <summary>
        /// Without an occurrence item, the event must have code 201 and a receipt, otherwise it
        /// throws; the result is a receipt notification. With an item, tipo 1 gives Erro and any
        /// other value gives Advertencia, including an unparseable one that parses to 0; for
        /// example, tipo "2" gives Advertencia. An unparseable codigo becomes 0.
        /// </summary>
        private OcorrenciaLoteItem GetOcorrencia(string idEvento, dynamic processamento, dynamic recibo, dynamic item)
        {
            if (item == null)
            {
                //Talvez o processamento não seja sucesso, o retorno está podre, pois indica que não há ocorrência, RETEM LOG
                int.TryParse(processamento.cdResposta, out int codigo);
                if (codigo != 201)
                {
                    throw new IntegradorException(String.Format("Não há ocorrências, mas o código de resposta ({0}) é diferente de 201. Verificar layout. Id Evento: {1}", codigo, idEvento));
                }

                //Processamento não tem ocorrências, EXIGE-SE O RECIBO
                if(recibo == null)
                {
                    throw new IntegradorException(String.Format("Evento processado com sucesso({0}), mas nã há recibo de entrega no XML de retorno. Verificar layout.", idEvento));
                }

                return new OcorrenciaLoteItem()
                {
                    IdEvento = idEvento,
                    Tipo = TipoOcorrenciaLoteItem.NotificacaoRecibo,
                    Codigo = codigo,
                    Mensagem = processamento.descResposta,
                    NrRecibo = recibo.nrRecibo,
                };
            }
            else
            {
                //Sistema processou o evento e pode haver ocorrências Erro ou Alerta
                int.TryParse(item.tipo, out int tipo);
                int.TryParse(item.codigo, out int codigo);

                string descricao = string.Empty;
                // The description is an object when the element carried attributes or split text.
                // Its "#text" key then holds either one string or a list of strings, which are
                // joined with single spaces.
                if (item.descricao is System.Dynamic.ExpandoObject)
                {
                    object textos = ((System.Collections.Generic.IDictionary<string, object>)item.descricao)["#text"];
                    string[] values = (textos is string ? new[] { textos } : ((IEnumerable)textos).Cast<object>()).Select(x => x.ToString()).ToArray();
                    descricao = string.Join(" ", values);
                }
                else
                {
                    descricao = item.descricao;
                }

                return new OcorrenciaLoteItem()
                {
                    IdEvento = idEvento,
                    Tipo = tipo == 1 ? TipoOcorrenciaLoteItem.Erro : TipoOcorrenciaLoteItem.Advertencia,
                    Codigo = codigo,
                    Mensagem = descricao,
                    NrRecibo = recibo?.nrRecibo,
                };
            }
        }

        /// <summary>
        /// A batch with no receipts is Inconsistente. With receipts, any error makes it
        /// ParcialmenteArmazenado, otherwise Armazenado. For example, 3 events with 2 receipts and
        /// 1 error gives ParcialmenteArmazenado.
        /// </summary>
        protected void QualificarLotePorOcorrencia(Lote lote)
        {
            if (lote.Ocorrencias.TotalRecibos == 0)
            {
                lote.Status = StatusLote.Inconsistente;
                return;
            }

            lote.Status = lote.Ocorrencias.TotalErros > 0 ? StatusLote.ParcialmenteArmazenado : StatusLote.Armazenado;
        }

        /// <summary>
        /// Stored and partially stored batches mark the transmission task Processado, and
        /// inconsistent ones mark it Erro. Both cases then update each task instance, and any other
        /// status throws.
        /// </summary>
        private void ConfirmarProcessamento(Lote lote)
        {
            var tarefa = _tarefaService.Get(lote.TarefaTransmissao);
            if (lote.IsArmazenado || lote.IsParcialmenteArmazenado)
            {
                _tarefaService.AtualizarStatus(tarefa, StatusTarefa.Processado);
                BaixarInstanciasTarefa(lote);
            }
            else if (lote.IsInconsistente)
            {
                _tarefaService.AtualizarStatus(tarefa, StatusTarefa.Erro);
                BaixarInstanciasTarefa(lote);
            }
            else
            {
                throw new InvalidOperationException(String.Format("A confirmação do lote não foi executada com sucesso. " +
                    " Esperado lote armazenado ou inconsistnte. Status do lote: {0}", lote.Status));
            }
        }

        /// <summary>
        /// For each batch item, the method finds its receipt occurrence and checks for any error
        /// occurrence with the same IdEvento. An item with no error is Sucesso, even when it has no
        /// occurrence at all, in which case the receipt passed is null. An item with an error is
        /// Falha. A receipt together with an error throws mid-loop, which leaves earlier items
        /// already updated within Consultar's transaction before it rolls back.
        /// </summary>
        public void BaixarInstanciasTarefa(Lote lote)
        {
            lote.Itens.ForEach(itemLote =>
            {
                var ocorrenciaItem = lote.Ocorrencias.Itens.FirstOrDefault(t => t.IsPossuiRecibo && t.IdEvento.Equals(itemLote.IdEvento));
                bool hasErro = lote.Ocorrencias.Itens.Any(t => t.IdEvento == itemLote.IdEvento && t.IsErro);
                
                if (hasErro && ocorrenciaItem != null)
                {
                    throw new IntegradorException(String.Format("Não pode haver recibo para evento com ocorrências de erro. Id Evento: {0}", itemLote.IdEvento));
                }

                var status = !hasErro
                    ? StatusTransmissaoInstanciaTarefa.Sucesso
                    : StatusTransmissaoInstanciaTarefa.Falha;

                _instanciaTarefaService.AtualizarStatusTransmissao(itemLote.InstanciaTarefa, status, ocorrenciaItem?.NrRecibo);
            });
        }

    }
}
