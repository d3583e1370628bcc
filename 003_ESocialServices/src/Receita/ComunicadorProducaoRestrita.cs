using System.Threading.Tasks;
using System.Xml;
using ESocial.Domain.Models;
using ESocial.Services.Transmissao;
using wsConsultarLote_ProducaoRestrita;
using wsEnviarLote_ProducaoRestrita;

namespace ESocial.Services.Receita
{
    /// <summary>
    /// Comunicador Web Service com a Receita para Produção Restrita.
    /// </summary>
    public class ComunicadorProducaoRestrita : IComunicador
    {
        /// <summary>
        /// Verifica se a transmissão tem flag de produção e dispara excessão
        /// </summary>
        protected void CheckAmbiente()
        {
            if (Handler.IsProducao)
            {
                throw new IntegradorException("Comunicador não pode ser utilizado em ambiente de produção");
            }
        }

        /// <summary>
        /// Envia um lote para a Receita. Produção Restrita.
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
                client.ClientCredentials.ClientCertificate
                    .SetCertificate(
                        certificado.Location,
                        System.Security.Cryptography.X509Certificates.StoreName.My,
                        System.Security.Cryptography.X509Certificates.X509FindType.FindByThumbprint,
                        certificado.ThumbPrint);

                client.OpenAsync().Wait();

                var response = await client.EnviarLoteEventosAsync(loteEventos);

                return response.Body.EnviarLoteEventosResult;
            }
            finally
            {
                client.Close();
            }
        }

        /// <summary>
        /// Consultar um lote de eventos processados. Produção Restrita.
        /// </summary>
        /// <param name="consulta">Consulta.</param>
        /// <param name="certificado">Certificado.</param>
        /// <returns></returns>
        public async Task<XmlElement> ConsultarLoteAsync(XmlElement consulta, Certificate certificado)
        {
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
