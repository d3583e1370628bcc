/*
 * Sends a lote of signed eSocial events and records the response on the lote. Enviar runs the
 * steps inside one database transaction: register the certificate use, build and attach the
 * envioLoteEventos protocol (Protocolar), check it against the configured XSD (Validar), then send
 * it and copy the response into the lote (Transmitir). Only a lote that is processed or awaiting
 * processing has its task confirmed and is saved. A failure at any step rolls back and leaves the
 * lote marked ErroInterno with the error message. MarcarNovoEnvio resets a lote in the database
 * and in memory so it can be sent again.
 */
using ESocial.Assets;
using ESocial.Assets.Helpers;
using ESocial.Assets.Texts;
using ESocial.Assets.XML;
using ESocial.Domain.Models;
using ESocial.Domain.Services;
using ESocial.Services.Receita;
using ESocial.Repo.Pritenor;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Entidade = ESocial.Domain.Models.Entidade;
using ProtocoloLote = ESocial.Domain.Models.ProtocoloLote;
using ItemLote = ESocial.Domain.Models.ItemLote;

namespace ESocial.Services
{
    public class EnvioLoteService : LoteService, ESocial.Domain.Services.IEnvioLoteService
    {
        public EnvioLoteService(
            PritenorDbContext context,
            ILocalConfigService localConfigService,
            IEntidadeService entidadeService,
            ILayoutService layoutService,
            IConfigService configService,
            ITarefaService tarefaService,
            ICertificateService certificateService
        ) : base(
            context, localConfigService, entidadeService, layoutService, configService, tarefaService, certificateService
        )
        { }

        /// <summary>
        /// Runs the whole send on a separate task and blocks until it finishes, so the call is
        /// synchronous for the caller. Exceptions from the steps are caught inside the task and
        /// recorded on the lote with a log file. Callers must check lote.Status rather than expect
        /// an exception.
        /// </summary>
        public void Enviar(Profile profile, Lote lote, Certificate certificate)
        {
            var t = new Task(() =>
            {
                try
                {
                    // The transaction covers the certificate registration, the new protocol and
                    // the lote save, so a failed or rejected send persists none of them.
                    _context.Database.BeginTransaction();

                    try
                    {
                        _certificateService.RegistrarUtil(certificate, lote.Entidade);
                        var protocoloLote = Protocolar(profile, lote);
                        Validar(profile, protocoloLote);
                        Transmitir(lote, protocoloLote, certificate);

                        // Any other response, such as a rejection, is rolled back. The in-memory
                        // lote keeps the response fields, but nothing is saved.
                        if (lote.IsProcessado || lote.IsAguardandoProcessamento)
                        {
                            ConfirmarProcessamento(lote);
                            Salvar(lote);
                            _context.Database.CurrentTransaction.Commit();
                        }
                        else
                        {
                            _context.Database.CurrentTransaction.Rollback();
                        }
                    }
                    finally
                    {
                        // Rolls back any transaction still open when leaving this block, which
                        // covers exceptions thrown by the steps above before the outer catch runs.
                        if (_context.Database.CurrentTransaction != null)
                        {
                            _context.Database.CurrentTransaction.Rollback();
                        }
                    }
                }
                catch (Exception e)
                {
                    // Repeats the open-transaction rollback for errors raised outside the inner
                    // try, including BeginTransaction itself.
                    if (_context.Database.CurrentTransaction != null)
                    {
                        _context.Database.CurrentTransaction.Rollback();
                    }

                    // These assignments happen after the rollback and are not saved here, so the
                    // error status exists only on the in-memory lote.
                    lote.Status = StatusLote.ErroInterno;
                    lote.DescricaoResposta = e.Message;
                    WriteLog($"Lote[{lote.Id}]-Envio-Erro.txt", e.Message + Environment.NewLine + e.StackTrace);
                }

            });

            t.Start();
            t.Wait();
        }

        /// <summary>
        /// Formats an inscription number for the XML. With somenteRaiz only the first 8 characters
        /// are kept, so the input must have at least 8. With preencherZero, a result shorter than
        /// 14 is right-padded with '0'. Example: "12345678000190" with somenteRaiz=true gives
        /// "12345678", then padding gives "12345678000000"; with preencherZero=false it stays
        /// "12345678".
        /// </summary>
        public static string GetNrInscricao(string nrInscricao, bool somenteRaiz, bool preencherZero = true)
        {
            string result = somenteRaiz ? nrInscricao.Substring(0, 8) : nrInscricao;
            if (preencherZero && result.Length < 14)
            {
                result = result.PadRight(14, '0');
            }
            return result;
        }

        /// <summary>
        /// Builds the envioLoteEventos document, logs it, wraps it in a new EnvioLote protocol
        /// appended to lote.Protocolos and returns that protocol. lote.Entidade must match an
        /// entidade Codigo and lote.Evento a layout Identificador, because both results are used
        /// directly below and a missing match throws.
        /// </summary>
        private ESocial.Domain.Models.ProtocoloLote Protocolar(Profile profile, Lote lote)
        {
            var entidade = _entidadeService.Entidades.FirstOrDefault(e => e.Codigo.Equals(lote.Entidade));
            var evento = _layoutService.Get(profile).Eventos.FirstOrDefault(e => e.Identificador.Equals(lote.Evento));

            // Produces UTF-8 with two-space indentation and CRLF line breaks.
            // NewLineHandling.Replace turns line breaks in written text into NewLineChars.
            var xmlSettings = new XmlWriterSettings
            {
                Encoding = Encoding.UTF8,
                Indent = true,
                IndentChars = "  ",
                NewLineChars = "\r\n",
                NewLineHandling = NewLineHandling.Replace
            };

            var sw = new Utf8StringWriter();

            var writer = XmlWriter.Create(sw, xmlSettings);

            writer.WriteStartDocument();
            writer.WriteStartElement("eSocial", profile.TransmissaoEnvioNameSpace);
            writer.WriteStartElement("envioLoteEventos");
            // The grupo attribute comes from the event type of lote.Evento, so every item in the
            // lote is sent under that single type.
            writer.WriteAttributeString("grupo", _layoutService.GetIdTipoEvento(evento.Tipo));

            writer.WriteStartElement("ideEmpregador");
            writer.WriteComment(entidade.ToString());
            writer.WriteElementString("tpInsc", entidade.TipoInscricao.ToString());
            // The employer number is never zero-padded. SomenteRaizCNPJ.EnvioLoteEmpregador
            // decides whether only its first 8 characters are sent.
            writer.WriteElementString("nrInsc", GetNrInscricao(entidade.NrInscricao, _configService.ESocialConfig.SomenteRaizCNPJ.EnvioLoteEmpregador, false));
            writer.WriteEndElement();

            // TipoInscricao 1 pads the lote's Inscricao to 14 through GetNrInscricao, 2 sends it
            // unchanged, and any other value aborts before any event is written.
            if (lote.TipoInscricao == 1)
            {
                writer.WriteStartElement("ideTransmissor");
                writer.WriteComment(entidade.ToString());
                writer.WriteElementString("tpInsc", lote.TipoInscricao.ToString());
                writer.WriteElementString("nrInsc", GetNrInscricao(lote.Inscricao, _configService.ESocialConfig.SomenteRaizCNPJ.EnvioLoteTransmissor, true));
                writer.WriteEndElement();
            }
            else if (lote.TipoInscricao == 2)
            {
                writer.WriteStartElement("ideTransmissor");
                writer.WriteComment("Pessoa Física: " + lote.Inscricao);
                writer.WriteElementString("tpInsc", lote.TipoInscricao.ToString());
                writer.WriteElementString("nrInsc", lote.Inscricao);
                writer.WriteEndElement();
            }
            else
            {
                throw new Exception("Tipo de inscrição do lote inválido para transmissão. Esperado 1 (PJ) ou 2 (PF)");
            }

            writer.WriteStartElement("eventos");

            lote.Itens.ForEach(itemLote =>
            {
                writer.WriteStartElement("evento");
                writer.WriteAttributeString("Id", itemLote.IdEvento);

                // Each item's signed XML is decoded as UTF-8 and written without escaping, so its
                // markup becomes the child content of its evento element as it is.
                var xml = Encoding.UTF8.GetString(itemLote.SignedXML);

                writer.WriteRaw(Environment.NewLine + xml + Environment.NewLine);

                writer.WriteEndElement();
            });

            // These close eventos and envioLoteEventos. WriteEndDocument closes the eSocial root,
            // and Flush pushes buffered output into sw before it is read.
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Flush();

            var XMLEnvio = sw.ToString();

            // The request is logged before the protocol is built, so it is on disk even if
            // validation or transmission fails later.
            WriteLog($"Lote[{lote.Id}]-Envio-Envio.xml", XMLEnvio);

            // XMLEnvio is stored as UTF-8 bytes, and both Validar and Transmitir read the XML back
            // from these bytes.
            var protocolo = new ESocial.Domain.Models.ProtocoloLote()
            {
                Tipo = TipoProtocoloLote.EnvioLote,
                XMLEnvio = System.Text.Encoding.UTF8.GetBytes(XMLEnvio),
                Lote = lote.Id
            };

            if (lote.Protocolos == null)
                lote.Protocolos = new List<ProtocoloLote>();

            lote.Protocolos.Add(protocolo);

            return protocolo;
        }

        /// <summary>
        /// Validates the protocol XML against the file named by
        /// profile.TransmissaoEnvioSchemaFileName. An empty configured path skips validation
        /// entirely, while a configured path whose file is missing throws IntegradorException.
        /// </summary>
        protected void Validar(Profile profile, ProtocoloLote protocoloLote)
        {
            string schemaPath = _configService.GetPacoteXSDFileName(profile, profile.TransmissaoEnvioSchemaFileName);
            if (string.IsNullOrEmpty(schemaPath)) return;

            if (!File.Exists(schemaPath))
            {
                throw new IntegradorException($"XSD para validação do protocolo de envio não encontrado: {schemaPath}. Protocolo: {protocoloLote}");
            }

            using (var stream = new MemoryStream(protocoloLote.XMLEnvio))
            {
                var validator = new XMLValidator(stream, profile.TransmissaoEnvioNameSpace, schemaPath);
                validator.Validar();

                if (validator.Validacao.TotalErros.Equals(0))
                    return;

                var errorMsg = string.Empty;
                // Each item appends "Severidade-Mensagem " to the message; items with severities
                // S1 and S2 and messages M1 and M2 give "S1-M1 S2-M2 ".
                validator.Validacao.Itens.ForEach(x => { errorMsg += $"{x.Severidade}-{x.Mensagem} "; });
                // The full validation result and the rejected XML are logged before throwing,
                // because the exception text carries only the messages.
                WriteLog($"Lote[{protocoloLote.Lote}]-Envio-Erro Validacao.json", ObjectHelper.ToJson(validator.Validacao));
                WriteLog($"Lote[{protocoloLote.Lote}]-Envio-Protocolo.XMLEnvio.xml", Encoding.UTF8.GetString(protocoloLote.XMLEnvio));
                throw new Exception($"Não foi possível validar o protocolo de envio com o XSD: {errorMsg}");
            }
        }

        /// <summary>
        /// Sends the protocol XML through the communicator and fills the lote from the response. It
        /// sets CodResposta, DescricaoResposta and the protocol's XMLResposta, and for processed or
        /// waiting lotes also the reception time, application version and protocoloEnvio.
        /// </summary>
        private void Transmitir(Lote lote, ProtocoloLote protocoloLote, Certificate certificate)
        {
            IComunicador comunicador = GetComunicador();

            if (comunicador == null)
            {
                // The message names the environment from Env.DescricaoAmbiente, which is empty
                // when Ambiente is neither 1 nor 2.
                throw new IntegradorException($"Não há comunicador da receita disponível para a configuração do seu ambiente: {Env.DescricaoAmbiente}");
            }
            if (!protocoloLote.IsEnvioLote)
            {
                throw new InvalidOperationException($"Protocolo inválido para transmissão, esperado o tipo de protocolo: {TipoProtocoloLote.EnvioLote}");
            }

            // The certificate id is recorded before sending, so it stays on the lote even if the
            // response cannot be read; MarcarNovoEnvio clears it.
            lote.SendCertificate = certificate.Id;

            using (var stream = new MemoryStream(protocoloLote.XMLEnvio))
            {
                XmlElement xmlEnvioLote = XDocument.Load(stream).Root.ParseToXmlElement();
                // Blocks on Result to wait for the asynchronous send; this already runs inside the
                // task started by Enviar.
                XmlElement xmlRetornoEnvioLote = comunicador.EnviarLoteAsync(xmlEnvioLote, certificate).Result;

                WriteLog($"Lote[{lote.Id}]-Envio-Retorno.xml", xmlRetornoEnvioLote.OuterXml);

                // Response elements are matched by local-name suffix, which ignores their
                // namespaces. First throws when an element is missing, and the catch below turns
                // that into an IntegradorException.
                var xRoot = XElement.Parse(xmlRetornoEnvioLote.OuterXml);

                try
                {
                    var retornoEnvioLoteEventos = xRoot.Elements().First(t => t.Name.LocalName.EndsWith("retornoEnvioLoteEventos"));
                    var status = retornoEnvioLoteEventos.Elements().First(t => t.Name.LocalName.EndsWith("status"));

                    var xCdResposta = status.Elements().First(t => t.Name.LocalName.EndsWith("cdResposta")).Value;
                    var xDescResposta = status.Elements().First(t => t.Name.LocalName.EndsWith("descResposta")).Value;

                    int cdResposta = 0;
                    // A non-numeric cdResposta throws here, and the catch below wraps that
                    // exception again inside another IntegradorException with its own prefix.
                    if (int.TryParse(xCdResposta, out cdResposta))
                    {
                        lote.CodResposta = cdResposta;
                    }
                    else
                    {
                        throw new IntegradorException($"Código de resposta inválido: {xCdResposta}");
                    }

                    lote.DescricaoResposta = xDescResposta;
                    protocoloLote.XMLResposta = Encoding.Default.GetBytes(xmlRetornoEnvioLote.OuterXml);

                    // This is called after CodResposta and DescricaoResposta are set, and the
                    // status checks that follow read the lote as this call leaves it.
                    QualificarLotePorStatus(lote);

                    if (lote.IsProcessado || lote.IsAguardandoProcessamento)
                    {
                        // Reception data is read only for processed or waiting lotes; for other
                        // responses these fields keep their previous values.
                        var dadosRecepcaoLote = retornoEnvioLoteEventos.Elements().First(t => t.Name.LocalName.EndsWith("dadosRecepcaoLote"));
                        var dhRecepcao = dadosRecepcaoLote.Elements().First(t => t.Name.LocalName.EndsWith("dhRecepcao")).Value;

                        // dhRecepcao is parsed by XmlConvert and converted to local time.
                        lote.Recepcao = XmlConvert.ToDateTime(dhRecepcao, XmlDateTimeSerializationMode.Local);
                        lote.VersaoAppRecepcao = dadosRecepcaoLote.Elements().First(t => t.Name.LocalName.EndsWith("versaoAplicativoRecepcao")).Value;
                        lote.ProtocoloEnvio = dadosRecepcaoLote.Elements().First(t => t.Name.LocalName.EndsWith("protocoloEnvio")).Value;
                    }
                }
                catch (Exception e)
                {
                    throw new IntegradorException($"Erro ao interpretar retorno da transmissão = {e.Message}");
                }
            }
        }

        /// <summary>
        /// Marks the lote's transmission task as Processado unless the lote was rejected or not
        /// processed because of unavailability. Enviar calls it only for processed or waiting
        /// lotes, just before Salvar.
        /// </summary>
        private void ConfirmarProcessamento(Lote lote)
        {
            if (lote.IsRejeitado || lote.IsNaoProcessadoIndisponibilidade)
            {
                return;
            }

            var tarefa = _tarefaService.Get(lote.TarefaTransmissao);

            _tarefaService.AtualizarStatus(tarefa, StatusTarefa.Processado);
        }

        /// <summary>
        /// Resets a lote so it can be sent again. A parameterized UPDATE, run immediately by
        /// ExecuteSqlRaw, sets the row status to 0 and clears the response code, description and
        /// send certificate. The in-memory lote is then set to match, so it need not be reloaded.
        /// When IsPermiteReenvio is false it throws before anything changes.
        /// </summary>
        public void MarcarNovoEnvio(Lote lote)
        {
            if (!lote.IsPermiteReenvio())
            {
                throw new Exception($"Lote {lote} não permite reenvio");
            }

            var sb = new StringBuilder();
            sb.AppendLine(@"
UPDATE LOTE
   SET Tp_Status = 0,
       Cd_CodResposta = NULL,
       Ds_Resposta = NULL,
       ID_SENDCERTIFICATE = NULL
 WHERE Id_Lote = @Id_Lote
");

            var sqlParameters = new SqlParameter[] {
                new SqlParameter("Id_Lote", lote.Id)
            };

            _context.Database.ExecuteSqlRaw(sb.ToString(), sqlParameters);

            lote.Status = StatusLote.AguardandoProcessamento;
            lote.CodResposta = null;
            lote.DescricaoResposta = null;
            lote.SendCertificate = null;
        }
    }
}
