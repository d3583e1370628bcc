/*
 * Declares one operation that queries a Lote for a Profile using a Certificate.
 */
using ESocial.Domain.Models;

namespace ESocial.Domain.Services
{
    public interface IConsultaLoteService
    {
        void Consultar(Profile profile, Lote lote, Certificate certificate);
    }
}
