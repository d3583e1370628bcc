/*
 * Answers the IComunicador calls without contacting any service: both methods ignore the lot,
 * query and certificate, build an empty XDocument and hand its Root to ParseToXmlElement.
 */
using ESocial.Domain.Models;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using ESocial.Assets.Helpers;

namespace ESocial.Services.Receita
{
    /// <summary>
    /// Comunicador Web Service com a Receita (Mock).
    /// </summary>
    public class ComunicadorIterno : IComunicador
    {
        public async Task<XmlElement> EnviarLoteAsync(XmlElement loteEventos, Certificate certificado)
        {
            // Nothing is loaded or parsed into this document before its Root is read.
            var response = new XDocument();

            return response.Root.ParseToXmlElement();
        }

        public async Task<XmlElement> ConsultarLoteAsync(XmlElement consulta, Certificate certificado)
        {
            var response = new XDocument();

            return response.Root.ParseToXmlElement();
        }
    }
}
