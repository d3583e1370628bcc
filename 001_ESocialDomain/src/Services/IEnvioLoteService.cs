/*
 * Sends a Lote under a Profile and Certificate, or marks it for a new send.
 */
using ESocial.Domain.Models;

namespace ESocial.Domain.Services
{
    public interface IEnvioLoteService
    {
        void Enviar(Profile profile, Lote lote, Certificate certificate);
        void MarcarNovoEnvio(Lote lote);
    }
}
