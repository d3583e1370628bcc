/*
 * Covers the InstanciaTarefa lifecycle: listing those pending signature, signing with a
 * certificate, validating against a profile, saving, and recording transmission status with a
 * delivery receipt.
 */
using ESocial.Domain.Models;

namespace ESocial.Domain.Services
{
    public interface IInstanciaTarefaService
    {
        /// <summary>
        /// When omitted, mesRef and evento are passed as null.
        /// </summary>
        InstanciaTarefa[] PendentesAssinatura(int entidade, int exercicio, int? mesRef = null, string evento = null);
        void Assinar(Certificate certificate, InstanciaTarefa instanciaTarefa, Profile profile);
        void Validar(InstanciaTarefa instanciaTarefa, Profile profile);
        void Save(InstanciaTarefa item);
        void AtualizarStatusTransmissao(int instanciaTarefa, StatusTransmissaoInstanciaTarefa status, string reciboEntrega);
    }
}
