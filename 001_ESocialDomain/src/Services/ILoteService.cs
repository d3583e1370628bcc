/*
 * Manages Lote records: finding pending ones, loading their items, provisioning new ones per
 * Profile, changing transmission inscription, and writing log content to a named file.
 */
using ESocial.Domain.Models;

namespace ESocial.Domain.Services
{
    public interface ILoteService
    {
        int MaxItensPorLote { get; }
        /// <summary>
        /// comItens is false unless the caller passes it.
        /// </summary>
        Lote[] Pendentes(int entidade, int exercicio, int mesRef, string evento, bool comItens = false);
        void CarregarItens(Lote lote);
        Lote[] Provisionar(Profile profile, int entidade, int exercicio, int mesRef, string evento);
        void AlterarTransmissao(Lote lote, int tipoInscricao, string inscricao);
        void WriteLog(string fileName, string content);
    }
}
