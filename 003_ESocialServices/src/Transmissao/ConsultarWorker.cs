/*
 * Queries the eSocial service for the processing result of batches already sent, then applies that
 * result to the batch, its task and storage. Consultar(EnviarAction) gathers pending batches for
 * the worker's event, entity and year and runs each one through a fixed chain: load items, build a
 * consultaLoteEventos request protocol, validate it, transmit it, validate the transmission,
 * confirm the task and save. Transmitir turns the XML reply into JSON and reads it through dynamic
 * ExpandoObjects. From it, Transmitir fills the batch's response code and description and an
 * OcorrenciaLote with one item per event occurrence or receipt. The batch status derived from
 * those occurrences then decides the task status in Confirmar. Progress goes to the optional
 * EnviarAction callback, which shares the _Abort flag by reference with every step.
 */
using ESocial.Assets.Texts;
using ESocial.Domain.Models;
using ESocial.Domain.Services;
using ESocial.Services.Receita;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Xml = System.Xml;

namespace ESocial.Services.Transmissao
{
    public class ConsultarWorker : TransmissaoWorker
    {
        private const int MaxItensPorLote = 50;

        private readonly ITarefaService _tarefaService;
        private readonly IConfigService _configService;

        /// <summary>
        /// Shared abort flag, passed by ref to every callback invocation so the caller can set it;
        /// reset to false at the start of each public Consultar run.
        /// </summary>
        private bool _Abort;

        public ConsultarWorker(
            TransmissaoService service,
            int entidade,
            int exercicio,
            string evento,
            IEntidadeService entidadeService,
            ITarefaService tarefaService,
            IConfigService configService,
            ITransmissaoService transmissaoService) : base(service, entidade, exercicio, evento, entidadeService, transmissaoService, configService)
        {
            _tarefaService = tarefaService;
            _configService = configService;
        }

        /// <summary>
        /// Concatenates three separate queries in a fixed order: awaiting processing, processed
        /// with success, then processed with warning. Results are appended without deduplication.
        /// </summary>
        public IEnumerable<Lote> GetLotesPendentes()
        {
            var result = new List<Lote>();
            result.AddRange(Service.ConsultarLotes(Evento, Entidade.Codigo, Exercicio, -1, (int)StatusLote.AguardandoProcessamento));
            result.AddRange(Service.ConsultarLotes(Evento, Entidade.Codigo, Exercicio, -1, (int)StatusLote.ProcessadoSucesso));
            result.AddRange(Service.ConsultarLotes(Evento, Entidade.Codigo, Exercicio, -1, (int)StatusLote.ProcessadoAdvertencia));
            return result;
        }
        protected EnviarAction OnAction { get; private set; }
        protected bool AbortRequested { get => _Abort; }

        /// <summary>
        /// Error handling depends on the callback. With no callback, exceptions propagate to the
        /// caller. With a callback, they are reported as "Falha: ..." and swallowed, so the caller
        /// sees a normal return.
        /// </summary>
        public void Consultar(EnviarAction onAction = null)
        {
            OnAction = onAction;
            _Abort = false;

            try
            {
                onAction?.Invoke("Buscando lotes pendentes de consulta", ref _Abort);

                OnAction?.Invoke($@"Entidade: {Entidade.Codigo} | Exercício: {Exercicio} | 
                            Evento: {Evento}", ref _Abort);

                var lotes = GetLotesPendentes().ToList();

                if (lotes.Count() == 0)
                {
                    OnAction?.Invoke("Não há lotes pendentes para consulta", ref _Abort);
                    return;
                }

                OnAction?.Invoke($"Lotes pendentes: {lotes.Count}", ref _Abort);

                lotes.ToList().ForEach(lote =>
                {
                    Consultar(lote);
                    if (AbortRequested) return;
                });
                OnAction?.Invoke("Consulta finalizada", ref _Abort);
            }
            catch (Exception ex)
            {
                // A bare throw keeps the original stack when there is no callback to report to.
                if (OnAction == null) throw;
                OnAction?.Invoke($"Falha: {ex.Message}", ref _Abort);
            }
        }

        /// <summary>
        /// Each step mutates the same Lote. Transmitir needs the protocol created by Protocolar,
        /// Confirmar needs the Status and Ocorrencias set in Transmitir, and Salvar persists every
        /// protocol accumulated in lote.Protocolos.
        /// </summary>
        private void Consultar(Lote lote)
        {
            CarregarItensLote(lote);

            var protocolo = Protocolar(lote);

            Validar(lote, protocolo);

            Transmitir(lote, protocolo);

            ValidarTransmissao(lote);

            Confirmar(lote);

            Salvar(lote);
        }

        private void CarregarItensLote(Lote lote)
        {
            throw new InvalidOperationException("Operação depreciada");
        }

        #region Protocolar

        protected override string ESocialNameSpace => "http://www.esocial.gov.br/schema/lote/eventos/envio/consulta/retornoProcessamento/v1_0_0";

        /// <summary>
        /// Builds the request document eSocial &gt; consultaLoteEventos &gt; protocoloEnvio from
        /// the batch's send protocol. It stores the UTF-8 bytes in a new Consulta-type
        /// ProtocoloLote, which is appended to lote.Protocolos; the list is created when null.
        /// </summary>
        private ProtocoloLote Protocolar(Lote lote)
        {
            OnAction?.Invoke("Protocolando", ref _Abort);

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Encoding = Encoding.UTF8;
            settings.Indent = true;
            settings.IndentChars = "  ";
            settings.NewLineChars = "\r\n";
            settings.NewLineHandling = NewLineHandling.Replace;

            Utf8StringWriter writer = new Utf8StringWriter();
            XmlWriter xml = XmlWriter.Create(writer, settings);

            xml.WriteStartDocument();
            xml.WriteStartElement("eSocial", ESocialNameSpace);
            xml.WriteStartElement("consultaLoteEventos");
            xml.WriteElementString("protocoloEnvio", lote.ProtocoloEnvio);
            xml.WriteEndElement();
            xml.WriteEndElement();
            xml.WriteEndDocument();
            xml.Flush();

            string xmlString = writer.ToString();
            var result = new ProtocoloLote()
            {
                XMLEnvio = Encoding.UTF8.GetBytes(xmlString),
                Tipo = TipoProtocoloLote.Consulta
            };

            if (lote.Protocolos == null) lote.Protocolos = new List<ProtocoloLote>();
            lote.Protocolos.Add(result);
            return result;
        }

        /// <summary>
        /// The schema path is assembly directory / config folder / DirXSDPacoteCom / relative XSD
        /// path. The config folder is E-Social_Config_S10 when Parametros.Simplificado is set, else
        /// E-Social_Config.
        /// </summary>
        protected override string SchemaFileName => Path.Combine(
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
            Handler.Parametros.Simplificado ?
                "E-Social_Config_S10" : "E-Social_Config",
            _configService.Get().DirXSDPacoteCom,
            "LoteEventos\\Consulta\\ConsultaLoteEventos-v1_0_0.xsd");

        #endregion Protocolar

        #region Transmitir
        /// <summary>
        /// Consultar lote de eventos
        /// </summary>
        private void Transmitir(Lote lote, ProtocoloLote protocoloLote)
        {
            OnAction?.Invoke("Transmitindo", ref _Abort);

            // A null communicator means no service endpoint matches the current environment, so
            // the step aborts before any XML is read.
            var comunicador = GetComunicador();

            if (comunicador == null)
            {
                throw new IntegradorException($@"Não há comunicador da receita disponível para a configuração do seu ambiente: {Env.DescricaoAmbiente}");
            }

            // necessário enviar o xml de consulta do lote
            if (protocoloLote.IsConsultaLote == false)
            {
                throw new InvalidOperationException($@"Protocolo inválido para transmissão, esperado o tipo de protocolo: {TipoProtocoloLote.Consulta}");
            }

            // The request bytes are reparsed into an XElement and converted to an XmlElement, the
            // type the communicator's ConsultarLoteAsync accepts. .Result blocks until the reply
            // arrives.
            using (MemoryStream xml = new MemoryStream(protocoloLote.XMLEnvio))
            {
                XElement doc = XDocument.Load(xml).Root;
                var xmlDoc = ParseXElementToXmlElement(doc);
                // transmitir
                var retorno = comunicador.ConsultarLoteAsync(xmlDoc, null).Result;
                // converter o retorno para bytes
                protocoloLote.XMLResposta = Encoding.Default.GetBytes(retorno.OuterXml);

                try
                {
                    // Json.NET maps XML attributes to "@name" keys and text beside attributes to
                    // "#text". A repeated element becomes an array and a single one becomes an
                    // object, which is why the code below checks for IList.
                    var json = JsonConvert.SerializeXmlNode(retorno);
                    dynamic converted = JsonConvert.DeserializeObject<ExpandoObject>(json);

                    // Reading a member that is absent from an ExpandoObject throws at runtime. A
                    // reply without this path therefore ends in the catch below.
                    dynamic status = converted.eSocial.retornoProcessamentoLoteEventos.status;

                    // Example: cdResposta "201" sets CodResposta to 201, while a non-numeric value
                    // throws. The description is stored only after a valid code.
                    if (int.TryParse(status.cdResposta, out int codRet))
                    {
                        lote.CodResposta = codRet;
                    }
                    else
                    {
                        throw new IntegradorException($@"Código de resposta inválido: {status.cdResposta}");
                    }
                    lote.DescricaoResposta = status.descResposta;

                    OnAction?.Invoke("Qualificando lote", ref _Abort);
                    // Status is derived from the response code first, so a batch that is
                    // unprocessed or still waiting stops here before any occurrences are
                    // collected.
                    this.QualificarLotePorStatus(lote);

                    // retorno processado? ele já deveria estar processado
                    if (lote.IsProcessado == false) throw new IntegradorException($"Lote não processado: {lote}");

                    // aguardando processamento da geração dos códigos de retorno?
                    if (lote.IsAguardandoProcessamento) throw new IntegradorException($"Lote ainda não foi processado: {lote}");

                    // salvar as ocorrencias do lote
                    dynamic retornoEventos = converted.eSocial.retornoProcessamentoLoteEventos.retornoEventos;
                    // A single OcorrenciaLote collects items from every event in the reply. It
                    // replaces lote.Ocorrencias only after all events have been read.
                    OcorrenciaLote ocorrencia = new OcorrenciaLote { Itens = new List<OcorrenciaLoteItem>() };

                    // Several <evento> elements arrive as a list and a single one as one
                    // ExpandoObject, so both shapes are handled. In both, the event id comes from
                    // the "@Id" attribute key.
                    if (retornoEventos.evento is System.Collections.IList)
                    {
                        foreach (dynamic evento in retornoEventos.evento)
                        {
                            var idEvento = ((IDictionary<string, object>)evento)["@Id"];
                            dynamic retornoEvento = evento.retornoEvento.eSocial.retornoEvento;

                            ColetarOcorrencia(ocorrencia, idEvento.ToString(), retornoEvento);
                        }
                    }
                    else
                    {
                        var idEvento = ((IDictionary<string, object>)retornoEventos.evento)["@Id"];
                        dynamic retornoEvento = retornoEventos.evento.retornoEvento.eSocial.retornoEvento;

                        ColetarOcorrencia(ocorrencia, idEvento.ToString(), retornoEvento);
                    }
                    lote.Ocorrencias = ocorrencia;

                    OnAction?.Invoke("Qualificando lote", ref _Abort);
                    this.QualificarLotePorOcorrencia(lote);
                }
                catch (Exception ex)
                {
                    // Every failure in this block, including the IntegradorExceptions thrown
                    // above, is rewrapped keeping only the message text.
                    throw new IntegradorException($"Erro ao interpretar retorno da transmissão = {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Adds at least one item per event. With no &lt;ocorrencias&gt;, it adds a single receipt
        /// item. Otherwise it adds one item per &lt;ocorrencia&gt;, each carrying the event's
        /// recibo when present.
        /// </summary>
        private void ColetarOcorrencia(OcorrenciaLote ocorrencia, string idEvento, dynamic retornoEvento)
        {
            dynamic processamento = retornoEvento.processamento;

            // Keys are tested through the dictionary view because accessing a missing dynamic
            // member would throw; the match ignores case.
            var hasItens = ((IDictionary<string, object>)processamento).Keys
                .Any(t => t.Equals("ocorrencias", StringComparison.OrdinalIgnoreCase));

            var hasRecibo = ((IDictionary<string, object>)retornoEvento).Keys
                .Any(t => t.Equals("recibo", StringComparison.OrdinalIgnoreCase));

            dynamic recibo = hasRecibo ? retornoEvento.recibo : null;

            if (hasItens == false)
            {
                ocorrencia.Itens.Add(GetOcorrencia(idEvento, processamento, recibo, null));
                return;
            }

            if (processamento.ocorrencias.ocorrencia is System.Collections.IList)
            {
                foreach (var itemProcessamento in processamento.ocorrencias.ocorrencia)
                {
                    ocorrencia.Itens.Add(GetOcorrencia(idEvento, processamento, recibo, itemProcessamento));
                }
            }
            else
            {
                var itemProcessamento = processamento.ocorrencias.ocorrencia;
                ocorrencia.Itens.Add(GetOcorrencia(idEvento, processamento, recibo, itemProcessamento));
            }
        }

        private OcorrenciaLoteItem GetOcorrencia(string idEvento, dynamic processamento, dynamic recibo, dynamic item)
        {
            // A null item means the event had no occurrences. In that case the response code must
            // parse to 201 and a recibo must exist, or an exception stops the whole reply. A
            // non-numeric cdResposta parses to 0 and therefore throws.
            if (item == null)
            {
                int.TryParse(processamento.cdResposta, out int cdResp);
                if (cdResp != 201)
                    throw new IntegradorException($@"Não há ocorrências, mas o código de resposta ({cdResp}) é diferente de 201. Verificar layout. Id Evento: {idEvento}");
                if (recibo == null)
                    throw new IntegradorException($@"Evento processado com sucesso({idEvento}), mas nã há recibo de entrega no XML de retorno. Verificar layout.");

                var result = new OcorrenciaLoteItem();
                result.IdEvento = idEvento;
                result.Tipo = TipoOcorrenciaLoteItem.NotificacaoRecibo;
                result.Codigo = cdResp;
                result.Mensagem = processamento.descResposta;
                result.NrRecibo = recibo == null ? null : recibo.nrRecibo;
                return result;
            }
            // A failed parse leaves 0. Only tipo 1 becomes Erro, so 0, 2 or any other value is
            // recorded as Advertencia.
            int.TryParse(item.tipo, out int tipo);
            int.TryParse(item.codigo, out int codigo);
            string descricao = string.Empty;
            // When <descricao> has attributes or mixed content it arrives as an ExpandoObject, and
            // its text sits under "#text" as one string or several. For example, fragments "Campo"
            // and "inválido" give "Campo inválido".
            if (item.descricao is System.Dynamic.ExpandoObject)
            {
                var textos = ((IDictionary<string, object>)item.descricao)["#text"];
                string[] result = (textos is string ? new[] { textos } : ((System.Collections.IEnumerable)textos).Cast<object>()).Select(x => x.ToString()).ToArray();
                descricao = string.Join(" ", result);
            }
            else
                descricao = item.descricao;

            var ocorrencia = new OcorrenciaLoteItem();
            ocorrencia.IdEvento = idEvento;
            ocorrencia.Tipo = tipo == 1 ? TipoOcorrenciaLoteItem.Erro : TipoOcorrenciaLoteItem.Advertencia;
            ocorrencia.Codigo = codigo;
            ocorrencia.Mensagem = descricao;
            ocorrencia.NrRecibo = recibo?.nrRecibo;
            return ocorrencia;
        }

        /// <summary>
        /// Zero receipts marks the batch Inconsistente. Otherwise any error gives
        /// ParcialmenteArmazenado and no errors gives Armazenado. Example: 3 receipts and 1 error
        /// give ParcialmenteArmazenado.
        /// </summary>
        protected void QualificarLotePorOcorrencia(Lote lote)
        {
            OnAction?.Invoke("Qualificando lote", ref _Abort);

            if (lote.Ocorrencias.TotalRecibos == 0)
            {
                // zero recibos
                lote.Status = StatusLote.Inconsistente;
                return;
            }
            lote.Status = lote.Ocorrencias.TotalErros > 0 ?
                StatusLote.ParcialmenteArmazenado : StatusLote.Armazenado;
        }

        #endregion Transmitir

        #region Confirmar

        /// <summary>
        /// Maps the batch status to the task: stored or partially stored sets the task to
        /// Processado, and Inconsistente sets it to Erro. Any other status throws without updating
        /// the task.
        /// </summary>
        private void Confirmar(Lote lote)
        {
            OnAction?.Invoke($"Confirmando lote {Handler.GetDescricao(lote.Status)}", ref _Abort);

            // atualizar tarefa
            var tarefa = _tarefaService.Get(lote.TarefaTransmissao);

            if (lote.IsArmazenado || lote.IsParcialmenteArmazenado)
            {
                _tarefaService.AtualizarStatus(tarefa, StatusTarefa.Processado);
                BaixarInstanciasTarefa(lote);
                return;
            }
            else if (lote.IsInconsistente)
            {
                _tarefaService.AtualizarStatus(tarefa, StatusTarefa.Erro);
                BaixarInstanciasTarefa(lote);
                return;
            }
            throw new InvalidOperationException($@"A confirmação do lote não foi executada com sucesso.  Esperado lote armazenado ou inconsistnte. Status do lote: {lote.Status}");
        }

        public static string Origem = "LogEvento_transmissão_eSocial";

        /// <summary>
        /// Checks each batch item against the collected occurrences. An event with both a receipt
        /// and an error throws, and an event with errors only is counted. Items with neither count
        /// as successful. Example: 10 items with 2 erroring events report "8/10, Erros: 2".
        /// </summary>
        public void BaixarInstanciasTarefa(Lote lote)
        {
            int totalErros = 0;

            lote.Itens.ForEach(itemLote =>
            {
                OcorrenciaLoteItem ocorrencia = lote.Ocorrencias.Itens.FirstOrDefault(t =>
                    t.IsPossuiRecibo && t.IdEvento.Equals(itemLote.IdEvento));

                bool hasErros = lote.Ocorrencias.Itens.Any(t => t.IdEvento == itemLote.IdEvento && t.IsErro);

                if (hasErros && ocorrencia != null)
                    throw new IntegradorException($"Não pode haver recibo para evento com ocorrências de erro. Id Evento: {itemLote.IdEvento}");
                else if (hasErros) totalErros++;
            });

            int ok = lote.Itens.Count - totalErros;

            OnAction?.Invoke($@"Eventos baixados com sucesso: {ok}/{lote.Itens.Count}, Erros: {totalErros}", ref _Abort);
        }

        #endregion Confirmar

        /// <summary>
        /// The batch is updated first. Each protocol is then linked to lote.Id before being added
        /// and copied, so every protocol, including the one built in Protocolar, is saved against
        /// this batch.
        /// </summary>
        private void Salvar(Lote lote)
        {
            Service.Atualizar(lote);
            lote.Protocolos.ForEach(protocolo =>
            {
                protocolo.Lote = lote.Id;
                Service.AdicionarProtocolo(protocolo);
                SalvarCopiaProtocolo(lote, protocolo);
            });
        }
    }
}
