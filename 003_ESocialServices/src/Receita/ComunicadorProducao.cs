/*
 * Sends event lots and lot queries to the production web services through generated service
 * clients, and refuses to run unless Env.IsProducao holds. Each method follows the same order: the
 * environment check, a new client, the client certificate looked up by thumbprint in the My store
 * of certificado.Location, opening the channel, the remote call, and returning the result element
 * of the response body. Every call creates, uses and closes its own client, so no channel is
 * shared between calls.
 */
using System.Threading.Tasks;
using System.Xml;
using ESocial.Domain.Models;
using ESocial.Services.Transmissao;
using wsConsultarLote_Producao;
using wsEnviarLote_Producao;

namespace ESocial.Services.Receita
{
    /// <summary>
    /// Comunicador Web Service com a Receita para Produção.
    /// </summary>
    public class ComunicadorProducao : IComunicador
    {
        /// <summary>
        /// Verifica se a transmissão tem flag de produção e dispara excessão
        /// </summary>
        protected void CheckAmbiente()
        {
            if (!Env.IsProducao)
            {
                // Thrown before any client is built, so no connection is attempted outside
                // production.
                throw new IntegradorException("Comunicador não pode ser utilizado em ambiente de testes, homologação");
            }
        }

        /// <summary>
        /// Envia um lote para a Receita. Produção.
        /// </summary>
        /// <param name="loteEventos">Lote de eventos.</param>
        /// <param name="certificado">Certificado.</param>
        /// <returns></returns>
        public async Task<XmlElement> EnviarLoteAsync(XmlElement loteEventos, Certificate certificado)
        {
            CheckAmbiente();

            var client = new ServicoEnviarLoteEventosClient();
            try
            {
                // The credentials are set before the channel opens, since they are read when it
                // opens.
                client.ClientCredentials.ClientCertificate
                    .SetCertificate(
                        certificado.Location,
                        System.Security.Cryptography.X509Certificates.StoreName.My,
                        System.Security.Cryptography.X509Certificates.X509FindType.FindByThumbprint,
                        certificado.ThumbPrint);

                // This blocks on opening the channel and then awaits the call itself.
                client.OpenAsync().Wait();

                var response = await client.EnviarLoteEventosAsync(loteEventos);

                // Only the result element inside the response body is passed back to the caller.
                return response.Body.EnviarLoteEventosResult;
            }
            finally
            {
                // This runs on success and on failure, so the client is closed even when the call
                // throws.
                client.Close();
            }
        }

        /// <summary>
        /// Consultar um lote de eventos processados. Produção.
        /// </summary>
        /// <param name="consulta">Consulta.</param>
        /// <param name="certificado">Certificado.</param>
        /// <returns></returns>
        public async Task<XmlElement> ConsultarLoteAsync(XmlElement consulta, Certificate certificado)
        {
            // The same sequence as EnviarLoteAsync, aimed at the lot-query service.
            CheckAmbiente();

            var client = new ServicoConsultarLoteEventosClient();
            try
            {
                client.ClientCredentials.ClientCertificate
                    .SetCertificate(
                        certificado.Location,
                        System.Security.Cryptography.X509Certificates.StoreName.My,
                        System.Security.Cryptography.X509Certificates.X509FindType.FindByThumbprint,
                        certificado.ThumbPrint);

                client.OpenAsync().Wait();

                var response = await client.ConsultarLoteEventosAsync(consulta);

                return response.Body.ConsultarLoteEventosResult;
            }
            finally
            {
                client.Close();
            }
        }
    }
}
