/*
 * Gathers eSocial event instances that are waiting for transmission for one entity, fiscal year
 * and event. It splits them into batches of up to 50 per transmission task and sends each batch to
 * the revenue service. Enviar(onAction) loads the pending items, then CriarLotes groups them, then
 * each batch goes through the private Enviar(Lote) steps in this order: Protocolar, Validar,
 * Transmitir, ValidarTransmissao, Confirmar, Salvar. Progress text goes to the callback together
 * with the shared _Abort flag, passed by ref. Errors go to that callback when one was given, and
 * are rethrown otherwise.
 */
using ESocial.Assets;
using ESocial.Assets.Texts;
using ESocial.Domain.Models;
using ESocial.Domain.Services;
using ESocial.Repo.Pritenor;
using ESocial.Services.Receita;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace ESocial.Services.Transmissao
{
    public class EnviarWorker : TransmissaoWorker
	{
		/// <summary>
		/// Public and static, so one value is shared by every instance and can be reassigned from
		/// outside.
		/// </summary>
		public static string Origem = "LogEvento_transmissão_eSocial";

		/// <summary>
		/// CriarLotes closes a batch as soon as it reaches this count, so 120 items under one
		/// transmission task become batches of 50, 50 and 20.
		/// </summary>
		private const int MaxItensPorLote = 50;

		private readonly PritenorDbContext _db;
		private readonly ITarefaService _tarefaService;
		private readonly ILayoutService _layoutService;
		private readonly IConfigService _configService;
		/// <summary>
		/// Passed by ref to every callback and reset to false at the start of each Enviar run; the
		/// run checks it only after a whole batch has been sent.
		/// </summary>
		private bool _Abort;
        public EnviarWorker(TransmissaoService service, int entidade, int exercicio, string evento,
             PritenorDbContext db,
             IEntidadeService entidadeService,
             ITarefaService tarefaService,
             ILayoutService layoutService,
             IConfigService configService,
             ITransmissaoService transmissaoService)
			:base(service, entidade, exercicio, evento, entidadeService, transmissaoService, configService) 
        {
            _db = db;
            _tarefaService = tarefaService;
            _layoutService = layoutService;
			_configService = configService;
		}
		/// <summary>
		/// Joins each instance to its remittance task (er), that task's child transmission task
		/// (et) and its file record. It keeps only committed remittances (type 2, status 2) with a
		/// waiting transmission (status 0), file state 'DG', no batch yet (Id_Lote null), and both
		/// tasks on the current profile alias.
		/// </summary>
		public IEnumerable<ItemLoteResult> GetPendenciasTransmissao()
        {
			StringBuilder sql = new StringBuilder();
			sql.AppendLine("SELECT er.Id_Tarefa AS TarefaRemessa, et.Id_Tarefa AS TarefaTransmissao, ie.Id_InstanciaTarefa AS InstanciaTarefa,");
			sql.AppendLine("ie.Cd_IdEvento AS IdEvento, ea.Situacao AS Situacao, ie.BL_XML AS XMLEvento, er.Id_Evento AS Evento");
			sql.AppendLine("FROM InstanciaTarefa ie,  ");
			sql.AppendLine("Tarefa er, Tarefa et, eSocial_Arquivos ea");
			sql.AppendLine("WHERE er.Id_Tarefa = ie.Id_Tarefa");
			sql.AppendLine("AND et.Id_TarefaPai = er.Id_Tarefa");
			sql.AppendLine("AND ea.IdArquivo = ie.Nr_eSocialIdArquivo");
			sql.AppendLine("AND er.Id_Entidade = @entidade");
			sql.AppendLine("AND er.Nr_Exercicio = @exercicio");
			sql.AppendLine("AND er.Id_Evento = @evento");
			sql.AppendLine("AND er.Tp_Tarefa = 2 /* remessa */ ");
			sql.AppendLine("AND er.Tp_Status = 2 /* comprometida */");
			sql.AppendLine("AND et.Tp_Status = 0 /* aguardando */ ");
			sql.AppendLine("AND ea.Situacao = 'DG'");
			sql.AppendLine("AND ie.Id_Lote IS NULL");
			sql.AppendLine("AND er.DS_ProfileAlias = @profileAlias");
			sql.AppendLine("AND et.DS_ProfileAlias = @profileAlias");
			// Values are bound through SqlParameter rather than concatenated into the text; the
			// column aliases are what EF Core maps onto ItemLote.
			var itensLote = _db.Set<ItemLote>().FromSqlRaw(sql.ToString(), new List<object>()
			{
				new SqlParameter("entidade", Entidade.Codigo),
				new SqlParameter("evento", Evento),
				new SqlParameter("exercicio", Exercicio),
				new SqlParameter("profileAlias", Handler.CurrentProfileAlias),
			}.ToArray()).ToList();
			var retorno = new List<ItemLoteResult>();

			itensLote.ForEach(t =>
				{
					retorno.Add(new ItemLoteResult()
					{
						TarefaRemessa = t.TarefaRemessa,
						TarefaTransmissao = t.TarefaTransmissao,
						InstanciaTarefa = t.InstanciaTarefa,
						IdEvento = t.IdEvento,
						Evento = t.Evento,
						DEL_XMLEvento = t.DEL_XMLEvento
					});
				});
			return retorno;
		}
		/// <summary>
		/// Runs the same pending-item filters as GetPendenciasTransmissao, but with the entity,
		/// event and year taken as arguments and without the profile-alias condition.
		/// </summary>
		public void GetPendenciasTransmissaoServico(string evento, int entidade, int exercicio)
		{
			StringBuilder sql = new StringBuilder();
			sql.AppendLine("SELECT ea.Entidade, er.Nr_Exercicio");
			sql.AppendLine("FROM InstanciaTarefa ie, Tarefa er, Tarefa et, eSocial_Arquivos ea");
			sql.AppendLine("WHERE er.Id_Tarefa  = ie.Id_Tarefa");
			sql.AppendLine("AND et.Id_TarefaPai = er.Id_Tarefa");
			sql.AppendLine("AND ea.IdArquivo = ie.Nr_eSocialIdArquivo");
			sql.AppendLine("AND er.Tp_Tarefa = 2 /* remessa */");
			sql.AppendLine("AND er.Tp_Status = 2 /* comprometida */");
			sql.AppendLine("AND et.Tp_Status = 0 /* aguardando */");
			sql.AppendLine("AND ea.Situacao = 'DG'");
			sql.AppendLine("AND ie.Id_Lote IS NULL");
			sql.AppendLine("AND er.Id_Entidade = @entidade");
			sql.AppendLine("AND er.Id_Evento = @evento");
			sql.AppendLine("AND er.Nr_Exercicio = @exercicio");

			var itensLote = _db.InstanciaTarefa.FromSqlRaw(sql.ToString(), new List<object>()
			{
				new SqlParameter("entidade", entidade),
				new SqlParameter("evento", evento),
				new SqlParameter("exercicio", exercicio)
			}.ToArray()).ToList();
		}

		/// <summary>
		/// Set at the start of each public Enviar call, so private steps report to the same
		/// callback.
		/// </summary>
		protected EnviarAction? OnAction { get; private set; }
		protected bool AbortRequested
		{
			get
			{
				return _Abort;
			}
		}
		/// <summary>
		/// Entry point for one entity, year and event; it returns early, after a message, when no
		/// item is pending.
		/// </summary>
		public void Enviar(EnviarAction? onAction = null)
        {
			OnAction = onAction;
			try
            {
				_Abort = false;
				OnAction?.Invoke($"Entidade: {Entidade.Codigo} | Exercício: {Exercicio} | Evento: {Evento}", ref _Abort);
				OnAction?.Invoke("Buscando pendências de envio", ref _Abort);
				var itensLote = GetPendenciasTransmissao().ToList();
				if (itensLote.Count() == 0)
                {
					OnAction?.Invoke("Não há transmissão pendente", ref _Abort);
					return;
                }
				OnAction?.Invoke($"Transmitindo. Total {itensLote.Count()}, criando lote(s) por família de evento", ref _Abort);
				var lotes = CriarLotes(itensLote);
				OnAction?.Invoke($"Lotes criados: {lotes.Count}", ref _Abort);
				// Batches are sent one at a time, in the order CriarLotes produced them, and an
				// abort set by any callback takes effect only after the current batch finishes.
				foreach (var lote in lotes.ToList())
				{
					Enviar(lote);
					if (AbortRequested)
						break;
				}
			}
			catch (Exception e)
            {
				// Without a callback the exception propagates to the caller. With one, the run
				// ends quietly after reporting the message, and the remaining batches are not
				// sent.
				if (onAction != null)
					onAction.Invoke($"Falha: {e.Message}", ref _Abort);
				else
					throw;
            }

        }
		/// <summary>
		/// Builds batches per transmission task ("family"). Items come in order of Evento, and a
		/// new batch starts after every MaxItensPorLote items. For example, 120 items for task A
		/// and 30 for task B give four batches: 50, 50 and 20 for A, then 30 for B.
		/// </summary>
		private List<Lote> CriarLotes(List<ItemLoteResult> itensLote)
        {
			// Only the distinct transmission-task keys are needed here, and LINQ GroupBy yields
			// them in order of first appearance.
			var tarefasTransmissao = itensLote.GroupBy(t => t.TarefaTransmissao).Select(t => t.Key);

			var lotes = new List<Lote>();

			// ToList materializes the keys before the loop removes items from itensLote, so the
			// deferred GroupBy is never enumerated over a list that is changing.
			tarefasTransmissao.ToList().ForEach(tarefaTransmissao =>
            {
				var itensFamilia = itensLote.Where(t => t.TarefaTransmissao.Equals(tarefaTransmissao)).OrderBy(t => t.Evento).ToList();
				/// TAREFA DE TRANSMÍSSÃO
				var tarefaRemessa = _tarefaService.Get(tarefaTransmissao);
				// Env.Layout is reloaded for each family and read again later by Protocolar, so
				// Protocolar depends on this assignment having run.
				Env.Layout = _layoutService.Get(true);
				// Finds the layout event whose identifier equals the event of the task fetched
				// with the transmission-task id.
				var evento = Env.Layout.Eventos.FirstOrDefault(e => e.Identificador.Equals(tarefaRemessa.Evento));

				Lote? lote = null;

				itensFamilia.ForEach(item =>
				{
					if (lote == null)
					{
						lote = new Lote()
						{
							Exercicio = Exercicio,
							Entidade = Entidade.Codigo,
							/// Do evento
							TarefaRemessa = item.TarefaRemessa,
							/// Da família
							TarefaTransmissao = tarefaTransmissao,
							Evento = evento.Identificador,
							Protocolos = new List<ProtocoloLote>()
						};
					}

					lote.Itens.Add(item);
					// itensFamilia is a separate list, so removing items here does not disturb
					// this ForEach; the caller's list is emptied as items are batched.
					itensLote.Remove(item);

					/// Controle da quantidade de itens por lote
					if (lote.Itens.Count == MaxItensPorLote)
					{
						lotes.Add(lote);
						lote = null;
					}
				});

				/// Último lote da remessa
				if (lote != null && lote.Itens.Count > 0)
					lotes.Add(lote);
			});

			return lotes;
        }
		/// <summary>
		/// Any exception in these steps ends the whole run through the catch in Enviar(onAction).
		/// Confirmar and Salvar therefore run only after validation and transmission have
		/// succeeded.
		/// </summary>
		private void Enviar(Lote lote)
        {
			OnAction?.Invoke($"Enviando lote: {lote.Evento}", ref _Abort);
			/// PROTOCOLAR O LOTE
			var protocoloLote = Protocolar(lote);

			Validar(lote, protocoloLote);

			Transmitir(lote, protocoloLote);

			ValidarTransmissao(lote);

			/// CONFIRMAR O ENVIO
			Confirmar(lote);

			/// SALVAR O LOTE
			Salvar(lote);
		}
		protected override string ESocialNameSpace 
		{
            get {
				// Namespace of the eSocial root element, the same v1_1_1 version named in the
				// SchemaFileName path.
				return "http://www.esocial.gov.br/schema/lote/eventos/envio/v1_1_1";
			}
		}
		/// <summary>
		/// Writes eSocial &gt; envioLoteEventos (grupo attribute) &gt; ideEmpregador and
		/// ideTransmissor (tpInsc, nrInsc) &gt; eventos. It adds one evento per item, carrying the
		/// item's IdEvento as its Id and the item's stored XML as its content.
		/// </summary>
		private ProtocoloLote Protocolar(Lote lote)
        {
			OnAction?.Invoke("Protocolando", ref _Abort);
			var evento = Env.Layout.Eventos.FirstOrDefault(e => e.Identificador.Equals(lote.Evento));

			/// GERAR PROTOCOLO DE XML
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Encoding = Encoding.UTF8; /// Conceder ao arquivo de envio a codificação UTF-8
			settings.Indent = true; /// Formatar o arquivo identando o texto em linhas
			settings.IndentChars = "  "; /// Dois espaços
			settings.NewLineChars = "\r\n"; /// Quebra de linha padrão do Windows, para ambientes Linux, use \n
			settings.NewLineHandling = NewLineHandling.Replace; /// Substitui os NewLines

			// A plain StringWriter reports UTF-16, which would then be written into the XML
			// declaration; this writer keeps the declaration consistent with the UTF-8 settings.
			var sb = new Utf8StringWriter(); /// StringWriter com codificação UTF-8 ao retornar o XML
			using (var writer = XmlWriter.Create(sb, settings))
			{
				writer.WriteStartDocument();
				writer.WriteStartElement("eSocial", ESocialNameSpace);
				writer.WriteStartElement("envioLoteEventos");
				writer.WriteAttributeString("grupo", Handler.DEL_GetIdTipoEvento(evento.Tipo));
				writer.WriteStartElement("ideEmpregador");
				writer.WriteComment($"{Entidade}");
				writer.WriteElementString("tpInsc", $"{Entidade.TipoInscricao}");
				// The employer block uses Entidade and the transmitter block uses
				// EntidadeTransmissao, each with its own SomenteRaizCNPJ setting.
				writer.WriteElementString("nrInsc", Handler.GetNrInscricao(Entidade, Env.ESocialConfig.SomenteRaizCNPJ.EnvioLoteEmpregador, false));
				writer.WriteEndElement();
				writer.WriteStartElement("ideTransmissor");
				writer.WriteComment($"{EntidadeTransmissao}");
				writer.WriteElementString("tpInsc", $"{EntidadeTransmissao.TipoInscricao}");
				writer.WriteElementString("nrInsc", Handler.GetNrInscricao(EntidadeTransmissao, Env.ESocialConfig.SomenteRaizCNPJ.EnvioLoteTransmissor, true));
				writer.WriteEndElement();
				writer.WriteStartElement("eventos");
				/// Inserir evento na estrutura XML
				lote.Itens.ForEach(itemLote => {
					writer.WriteStartElement("evento");
					writer.WriteAttributeString("Id", itemLote.IdEvento);
					// Stored bytes are decoded as UTF-8 and written raw, so they become markup,
					// not escaped text, and must be well-formed for Transmitir to reload the
					// document.
					var xml = System.Text.Encoding.UTF8.GetString(itemLote.DEL_XMLEvento);
					writer.WriteRaw($"{Environment.NewLine}{xml}{Environment.NewLine}");
					writer.WriteEndElement();
				});
				writer.WriteEndElement();
				writer.WriteEndElement();
				writer.WriteEndDocument();
				writer.Flush();
			}

			var xmlGerado = sb.ToString();
			var protocoloLote = new ProtocoloLote()
			{
				Tipo = TipoProtocoloLote.EnvioLote,
				XMLEnvio = Encoding.UTF8.GetBytes(xmlGerado)
			};
			// Adding the protocol to the batch is what later lets Salvar persist it.
			lote.Protocolos.Add(protocoloLote);
			return protocoloLote;
		}
		protected override string SchemaFileName
		{
			get
			{
				// The schema path is built under the running assembly's folder; the Simplificado
				// parameter chooses between the two configuration folders, and both use the
				// configured DirXSDPacoteCom.
				var appPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
				if (Handler.Parametros.Simplificado)
					return Path.Combine(appPath, "E-Social_Config_S10", _configService.Get().DirXSDPacoteCom, "LoteEventos\\Envio\\EnvioLoteEventos-v1_1_1.xsd");
				return Path.Combine(appPath, "E-Social_Config", _configService.Get().DirXSDPacoteCom, "LoteEventos\\Envio\\EnvioLoteEventos-v1_1_1.xsd");
			}
		}
		/// <summary>
		/// Requires a communicator and an envio-type protocol. It reloads XMLEnvio as a document,
		/// sends it and blocks on .Result until the reply arrives. Reply elements are matched by
		/// local-name suffix, so namespace prefixes do not matter.
		/// </summary>
		private void Transmitir(Lote lote, ProtocoloLote protocoloLote)
        {
			OnAction?.Invoke("Transmitindo", ref _Abort);
			IComunicador? comunicador = GetComunicador();
			if (comunicador == null)
				throw new IntegradorException($"Não há comunicador da receita disponível para a configuração do seu ambiente: {Env.DescricaoAmbiente}");

			if (!protocoloLote.IsEnvioLote)
				throw new InvalidOperationException($"Protocolo inválido para transmissão, esperado o tipo de protocolo: {TipoProtocoloLote.EnvioLote}");

			using (var ms = new MemoryStream(protocoloLote.XMLEnvio!))
			{
				var root = XDocument.Load(ms).Root;
				var parameter = ParseXElementToXmlElement(root);
				/// ENVIAR LOTE
				var retorno = comunicador.EnviarLoteAsync(parameter, null).Result;
				var xRoot = XElement.Parse(retorno.OuterXml);

				try
				{
					var retornoEnvioLoteEventos = xRoot.Elements().First(t => t.Name.LocalName.EndsWith("retornoEnvioLoteEventos"));
					var status = retornoEnvioLoteEventos.Elements().First(t => t.Name.LocalName.EndsWith("status"));
					var cdResposta = status.Elements().First(t => t.Name.LocalName.EndsWith("cdResposta")).Value;
					var descResposta = status.Elements().First(t => t.Name.LocalName.EndsWith("descResposta")).Value;

					// A non-numeric code throws here, but the catch below rewraps it with the same
					// message prefix as every other parse failure.
					if (Int32.TryParse(cdResposta, out var result))
						lote.CodResposta = result;
					else
						throw new IntegradorException($"Código de resposta inválido: {cdResposta}");

					lote.DescricaoResposta = descResposta;

					// Stored with Encoding.Default, whereas XMLEnvio was encoded with UTF8.
					protocoloLote.XMLResposta = Encoding.Default.GetBytes(retorno.OuterXml);

					OnAction?.Invoke("Qualificando lote", ref _Abort);
					/// QUALIFICAR O LOTE
					QualificarLotePorStatus(lote);

					// Reception date, app version and protocol number are read only for processed
					// or waiting batches; in other states these fields stay unset.
					if (lote.IsProcessado || lote.IsAguardandoProcessamento)
					{
						var dadosRecepcaoLote = retornoEnvioLoteEventos.Elements().First(t => t.Name.LocalName.EndsWith("dadosRecepcaoLote"));
						var dhRecepcao = dadosRecepcaoLote.Elements().First(t => t.Name.LocalName.EndsWith("dhRecepcao")).Value;

						// dhRecepcao is parsed as xs:dateTime and converted to local time.
						lote.Recepcao = XmlConvert.ToDateTime(dhRecepcao, XmlDateTimeSerializationMode.Local);
						lote.VersaoAppRecepcao = dadosRecepcaoLote.Elements().First(t => t.Name.LocalName.EndsWith("versaoAplicativoRecepcao")).Value;
						lote.ProtocoloEnvio = dadosRecepcaoLote.Elements().First(t => t.Name.LocalName.EndsWith("protocoloEnvio")).Value;
					}
				}
				catch (Exception e)
				{
					// A missing element makes First throw, so any malformed reply ends here as an
					// IntegradorException carrying only the inner message.
					throw new IntegradorException($"Erro ao interpretar retorno da transmissão = {e.Message}");
				}
			}
		}
		/// <summary>
		/// Marks the transmission task as processed without checking lote.Status; the status
		/// appears only in the progress message.
		/// </summary>
		private void Confirmar(Lote lote)
		{
			OnAction?.Invoke($"Confirmando lote {Handler.GetDescricao(lote.Status)}", ref _Abort);
			/// ENCERRA A TAREFA DE TRANSMISSÃO
			var tarefaTransmissao = _tarefaService.Get(lote.TarefaTransmissao);
			_tarefaService.AtualizarStatus(tarefaTransmissao, StatusTarefa.Processado);
		}
		/// <summary>
		/// Each protocol is linked through lote.Id, which is read after Service.Adicionar(lote) has
		/// run. A copy of each protocol is also saved through SalvarCopiaProtocolo.
		/// </summary>
		private void Salvar(Lote lote)
		{
			/// PERSISTIR O LOTE
			Service.Adicionar(lote);
			lote.Protocolos?.ForEach(protocolo => {
				protocolo.Lote = lote.Id;
				Service.AdicionarProtocolo(protocolo);
				SalvarCopiaProtocolo(lote, protocolo);
			});
		}


	}
}
