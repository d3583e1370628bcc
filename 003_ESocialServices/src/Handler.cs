/*
 * Holds process-wide static state: the loaded profiles, the current profile and the target
 * environment, plus tables that turn status codes, event types and response codes into text.
 * CurrentProfile falls back lazily to the first profile, so Profiles must be set before it is
 * first read. IsProducao and IsProducaoRestrita read Ambiente, and Env builds its environment
 * description from them.
 */
using ESocial.Domain.Models;
using System.Collections.Generic;
using System.Linq;

namespace ESocial.Services
{
    public static class Handler
    {
        public static Profile[] Profiles { get; set; }

        private static Profile CurrentProfile_;
        /// <summary>
        /// On first read it falls back to Profiles.First(), which throws if Profiles is null or
        /// empty. The setter ignores null, so the current profile can be replaced but never
        /// cleared.
        /// </summary>
        public static Profile CurrentProfile
        {
            get
            {
                if (CurrentProfile_ == null)
                {
                    CurrentProfile_ = Profiles.First();
                }
                return CurrentProfile_;
            }
            set {
                if (value != null)
                {
                    CurrentProfile_ = value;
                }
                
            }
        }

        public static void SelectProfileBylabel(string profileLabel)
        {
            // An unknown label yields null from FirstOrDefault, which the setter ignores, so the
            // previous profile stays selected.
            CurrentProfile = Profiles.FirstOrDefault(p => p.Label == profileLabel);
        }

        public static string CurrentProfileAlias
        {
            get { return CurrentProfile.Alias; }
        }

        /// <summary>
        /// 1 makes IsProducao true and 2 makes IsProducaoRestrita true; any other value makes both
        /// false.
        /// </summary>
        public static int Ambiente;

        public static bool IsProducao
        {
            get { return Ambiente.Equals(1); }
        }

        public static bool IsProducaoRestrita
        {
            get { return Ambiente.Equals(2); }
        }

        public static Parametros Parametros { get; set; }

        /// <summary>
        /// Parses status text case-insensitively: "SUC" gives Sucesso, "ERR" gives Falha, and any
        /// other text, including "DG", gives DadosGerados. A null statusText throws.
        /// </summary>
        public static StatusTransmissaoInstanciaTarefa DEL_GetStatusTransmissao(string statusText)
        {
            if (statusText.Equals("SUC", System.StringComparison.OrdinalIgnoreCase))
                return StatusTransmissaoInstanciaTarefa.Sucesso;

            if (statusText.Equals("ERR", System.StringComparison.OrdinalIgnoreCase))
                return StatusTransmissaoInstanciaTarefa.Falha;

            return StatusTransmissaoInstanciaTarefa.DadosGerados;
        }

        /// <summary>
        /// Inverse of the parser above. Every status other than Sucesso and Falha maps to "DG", so
        /// DadosGerados round-trips through both methods.
        /// </summary>
        public static string DEL_GetValorStatusTransmissaoInstanciaTarefa(StatusTransmissaoInstanciaTarefa statusTransmissao)
        {
            switch (statusTransmissao)
            {
                case StatusTransmissaoInstanciaTarefa.Sucesso:
                    return "SUC";
                case StatusTransmissaoInstanciaTarefa.Falha:
                    return "ERR";
                default:
                    return "DG";
            }
        }

        /// <summary>
        /// Maps Inicial, NaoPeriodico and Periodico to "1", "2" and "3"; any other type yields an
        /// empty string.
        /// </summary>
        public static string DEL_GetIdTipoEvento(TipoEvento tipoEvento)
        {
            switch (tipoEvento)
            {
                case TipoEvento.Inicial:
                    return "1";
                case TipoEvento.NaoPeriodico:
                    return "2";
                case TipoEvento.Periodico:
                    return "3";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Builds a new list on each call that pairs response codes with descriptions. Going by the
        /// texts, 1xx means waiting, 2xx processed, 3xx a server error, 4xx an incorrect lote and
        /// 5xx an incorrect query.
        /// </summary>
        public static IEnumerable<KeyValuePair<int, string>> CodigoResposta()
        {
            var opcoes = new List<KeyValuePair<int, string>>()
            {
                new KeyValuePair<int, string>(101, "Lote Aguardando Processamento."),
                new KeyValuePair<int, string>(201, "Lote Processado com Sucesso."),
                new KeyValuePair<int, string>(202, "Lote Processado com Advertências."),
                new KeyValuePair<int, string>(301, "Erro Servidor eSocial"),
                new KeyValuePair<int, string>(401, "Lote Incorreto - Erro preenchimento."),
                new KeyValuePair<int, string>(402, "Lote Incorreto - Schema Inválido."),
                new KeyValuePair<int, string>(403, "Lote Incorreto - Versão do Schema não permitida."),
                new KeyValuePair<int, string>(404, "Lote Incorreto - Erro Certificado."),
                new KeyValuePair<int, string>(405, "Lote Incorreto - Lote nulo ou vazio."),
                new KeyValuePair<int, string>(501, "Solicitação de Consulta Incorreta - Erro Preenchimento."),
                new KeyValuePair<int, string>(502, "Solicitação de Consulta Incorreta - Schema Inválido."),
                new KeyValuePair<int, string>(503, "Solicitação de Consulta Incorreta - Versão do Schema Não Permitida."),
                new KeyValuePair<int, string>(504, "Solicitação de Consulta Incorreta - Erro Certificado."),
                new KeyValuePair<int, string>(505, "Solicitação de Consulta Incorreta - Consulta nula ou vazia.")
            };

            return opcoes;
        }

        /// <summary>
        /// Statuses not listed, such as ErroInterno, fall through the switch and get an empty
        /// string.
        /// </summary>
        public static string GetDescricao(StatusLote statusLote)
        {
            switch (statusLote)
            {
                case StatusLote.AguardandoProcessamento:
                        return "Aguardando processamento";
                    case StatusLote.ProcessadoSucesso:
                        return "Processado com sucesso";
                    case StatusLote.ProcessadoAdvertencia:
                        return "Processado com advertências";
                    case StatusLote.NaoProcessadoIndisponibilidade:
                        return "Não processado por indisponibilidade do serviço e-Social";
                    case StatusLote.Rejeitado:
                        return "Rejeitado";
                    case StatusLote.Armazenado:
                        return "Armazenado";
                    case StatusLote.ParcialmenteArmazenado:
                        return "Parcialmente armazenado";
                    case StatusLote.Inconsistente:
                        return "Inconsistente";
                }
            return string.Empty;
        }

        /// <summary>
        /// Same formatting as EnvioLoteService.GetNrInscricao, but the number comes from the
        /// Entidade. With somenteRaiz it keeps the first 8 characters, which needs NrInscricao to
        /// have at least 8. It then pads with '0' up to 14 unless preencherZero is false.
        /// </summary>
        public static string GetNrInscricao(Entidade entidade, bool somenteRaiz, bool preencherZero = true)
        {
            string result = somenteRaiz ? entidade.NrInscricao.Substring(0, 8) : entidade.NrInscricao;
            if (preencherZero && result.Length < 14)
            {
                result = result.PadRight(14, '0');
            }
            return result;
        }
    }
}
