/*
 * Lists the three states a transmission service can be in: Ocioso, Enviando and Consultando.
 */
namespace ESocial.Domain.Services
{
    public enum StatusTransmissaoService
    {
        Ocioso,
        Enviando,
        Consultando
    }
}
