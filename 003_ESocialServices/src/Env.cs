/*
 * Holds static session settings shared by the services: Entidade, Exercicio, user, layout and
 * eSocial configuration. The defaults make SessaoInformada true from the start. The environment
 * checks read Handler.Ambiente. GetEvento searches a Layout that must be assigned first.
 */
using System;
using System.Linq;
using ESocial.Domain.Models;
using Layout = ESocial.Domain.Models.Layout;

namespace ESocial.Services
{
    public static class Env
    {
        public static int Entidade { get; set; } = 15;
        public static int Exercicio { get; set; } = 2019;
        public static string User = "USRTESTE";
        public static Layout Layout;

        public static bool ValidarLogin
        {
            get { return false; }
        }

        public static bool SessaoInformada
        {
            get { return Entidade > 0 && Exercicio > 0; }
        }

        public static ESocialConfig ESocialConfig { get; set; }

        /// <summary>
        /// Matches Identificador case-insensitively. Returns null when nothing matches and throws
        /// if Layout has not been assigned.
        /// </summary>
        public static Evento GetEvento(string identificador)
        {
            return Layout.Eventos.FirstOrDefault(t => t.Identificador.Equals(identificador, StringComparison.OrdinalIgnoreCase));
        }

        public static bool IsProducao
        {
            get { return Handler.IsProducao; }
        }

        public static string DescricaoAmbiente
        {
            get
            {
                if (Handler.IsProducao)
                {
                    return "Produção";
                }
                else if (Handler.IsProducaoRestrita)
                {
                    return "Produção Restrita (Testes)";
                }
                // Is empty when Handler.Ambiente is neither 1 nor 2.
                return string.Empty;
            }
        }
    }
}
