using ESocial.Domain.Models;
using ESocial.Domain.Services;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using ESocial.Assets.Helpers;
using ESocial.Assets.XML;
using ESocial.Services.Receita;
using Environment = System.Environment;

namespace ESocial.Services.Transmissao
{
    /// <summary>
    /// Base para workers de transmissão.
    /// </summary>
    public abstract class TransmissaoWorker
    {
        #region Abstracts
        protected readonly IEntidadeService _entidadeService;
        private readonly ITransmissaoService _transmissaoService;
        private readonly IConfigService _configService;

        protected abstract string ESocialNameSpace { get; }
        protected abstract string SchemaFileName { get; }
        #endregion

        #region Properties
        public TransmissaoService Service { get; private set; }
        public int Exercicio { get; private set; }
        public string Evento { get; private set; }

        protected Entidade Entidade { get; private set; }
        protected Entidade EntidadeTransmissao { get; private set; }
        #endregion

        #region Construtor
        /// <summary>
        /// Construtor para iniciar a instância do trabalhador de transmissão.
        /// </summary>
        /// <param name="service">Service invocador explicito de transmissão de eventos.</param>
        /// <param name="entidade">Entidade a ser explicitamente transmitida.</param>
        /// <param name="exercicio">Exercício a ser explicitamente transmitido.</param>
        /// <param name="evento">Evento a ser explicitamente transmitido.</param>
        /// <param name="entidadeService">Serviço que prover acesso a entidades da base de dados.</param>
        /// <param name="transmissaoService">Serviço que prover acesso a transmissões da base de dados.</param>
        /// <param name="configService">Serviço que prover acesso a definições de configuração na base de dados.</param>
        public TransmissaoWorker(
            TransmissaoService service,
            int entidade,
            int exercicio,
            string evento,
            IEntidadeService entidadeService,
            ITransmissaoService transmissaoService,
            IConfigService configService)
        {
            Service = service;
            Exercicio = exercicio;
            Evento = evento;

            _entidadeService = entidadeService;
            _transmissaoService = transmissaoService;
            _configService = configService;

            CarregarEntidade(entidade);
        }
        #endregion

        #region Privates
        /// <summary>
        /// Trata de localizar as entidades envolvidas na transmissão.
        /// </summary>
        /// <param name="entidade">Código da entidade a ser transmitida.</param>
        protected void CarregarEntidade(int entidade)
        {
            var entidades = _entidadeService.Entidades.ToList();
            Entidade = entidades.FirstOrDefault(t => t.Codigo == entidade);

            if (Entidade == null)
            {
                throw new IntegradorException($"Entidade de código ({entidade}) não exite");
            }

            EntidadeTransmissao = entidades.FirstOrDefault(t => t.Codigo == Entidade.EntidadeTransmissora);
            if (EntidadeTransmissao == null)
            {
                throw new IntegradorException($"Entidade de transmissão ({Entidade.EntidadeTransmissora}) não exite. Esta entidade foi referenciada para transmissão para a entidade {Entidade}");
            }
        }
        #endregion

        #region Protecteds

        /// <summary>
        /// Valida o que é passado no <c>ProtocoloLote</c> deve conter 
        ///     <c>ProtocoloLote.XMLEnvio</c> deve ter um XML tipificado do tipo leiaute <c>SchemaFileName</c> válido.
        /// </summary>
        /// <param name="lote">Lote informado de onde o protocolo é retornado.</param>
        /// <param name="protocoloLote">Protocolo.</param>
        protected void Validar(Lote lote, ProtocoloLote protocoloLote)
        {
            if (string.IsNullOrEmpty(SchemaFileName))
            {
                return;
            }

            if (!File.Exists(SchemaFileName))
            {
                throw new IntegradorException($"XSD para validação do protocolo do lote não encontrado: {SchemaFileName}. Protocolo: {protocoloLote}");
            }

            using (var ms = new MemoryStream(protocoloLote.XMLEnvio))
            {
                var xmlValidator = new XMLValidator(ms, ESocialNameSpace, SchemaFileName);
                xmlValidator.Validar();

                if (xmlValidator.Validacao.TotalErros > 0)
                {
                    throw new IntegradorException("Erros na validação do protocolo");
                }
            }
        }

        /// <summary>
        /// Qualifica o comunicador 
        /// </summary>
        /// <returns></returns>
        protected IComunicador GetComunicador()
        {
            if (Handler.IsProducaoRestrita)
            {
                return new ComunicadorProducaoRestrita();
            }
            if (Handler.IsProducao)
            {
                return new ComunicadorProducao();
            }
            return null;
        }

        /// <summary>
        /// Qualifica o lote pelo 'CodResposta'
        /// </summary>
        /// <param name="lote"></param>
        protected void QualificarLotePorStatus(Lote lote)
        {
            if (lote.CodResposta != null)
            {
                switch (lote.CodResposta)
                {
                    case 101:
                        lote.Status = StatusLote.AguardandoProcessamento;
                        return;
                    case 201:
                        lote.Status = StatusLote.ProcessadoSucesso;
                        return;
                    case 202:
                        lote.Status = StatusLote.ProcessadoAdvertencia;
                        return;
                    case 301:
                        lote.Status = StatusLote.NaoProcessadoIndisponibilidade;
                        return;
                }
            }

            lote.Status = StatusLote.Rejeitado;
        }

        /// <summary>
        /// Validar se um lote rejeitado.
        /// </summary>
        /// <param name="lote">Lote.</param>
        protected void ValidarTransmissao(Lote lote)
        {
            if (lote.IsRejeitado)
            {
                throw new IntegradorException($"Lote rejeitado. Resposta: {lote.CodResposta}-{lote.DescricaoResposta}. Verifique o layout.");
            }

            if (lote.IsNaoProcessadoIndisponibilidade)
            {
                throw new IntegradorException("Lote não processado por indisponibilidade do e-Social. Tente mais tarde.");
            }
        }

        /// <summary>
        /// Salva uma copia dos XML de envio e retorno.
        /// </summary>
        /// <param name="lote">Lote.</param>
        /// <param name="protocolo">Protocolo.</param>
        protected void SalvarCopiaProtocolo(Lote lote, ProtocoloLote protocolo)
        {
            var dataHoraTransmissao = DateTime.Now.ToString("yyMMddHHmmss");
            var envioFile = $"[{lote.Entidade}]{lote.Evento}-{lote.ProtocoloEnvio}-{protocolo.Tipo}-Envio-{dataHoraTransmissao}.xml";
            var respostaFile = $"[{lote.Entidade}]{lote.Evento}-{lote.ProtocoloEnvio}-{protocolo.Tipo}-Resposta-{dataHoraTransmissao}.xml";

            var exe = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var config = _configService.Get();
            var configDir = Handler.Parametros.Simplificado ? "E-Social_Config_S10" : "E-Social_Config";

            var path = Path.Combine(exe, configDir, config.DirXMLLote);

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            envioFile = Path.Combine(path, envioFile);
            respostaFile = Path.Combine(path, respostaFile);

            File.WriteAllBytes(envioFile, protocolo.XMLEnvio);
            File.WriteAllBytes(respostaFile, protocolo.XMLResposta);
        }

        /// <summary>
        /// Converte o Xml Element.
        /// </summary>
        /// <param name="rootElement">Root Elemento do Xml.</param>
        /// <returns>Elemento Xml.</returns>
        public XmlElement ParseXElementToXmlElement(XElement rootElement)
        {
            return rootElement.ParseToXmlElement();
        }
        #endregion
    }
}
