/*
 * The contract shared by ComunicadorProducao, ComunicadorProducaoRestrita and ComunicadorIterno:
 * each takes an XML request and a certificate and returns the service's XML answer.
 */
using ESocial.Domain.Models;
using System.Threading.Tasks;
using System.Xml;

namespace ESocial.Services.Receita
{
    /// <summary>
    /// Abstrai o comunicador da Receita.
    /// </summary>
    public interface IComunicador
    {
        Task<XmlElement> EnviarLoteAsync(XmlElement loteEventos, Certificate certificado);
        Task<XmlElement> ConsultarLoteAsync(XmlElement consulta, Certificate certificado);
    }
}
