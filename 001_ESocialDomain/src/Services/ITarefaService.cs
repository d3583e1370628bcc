/*
 * Gets a Tarefa by id, sets its status, finds the Instancia for an InstanciaTarefa id, and links
 * that InstanciaTarefa to a lote.
 */
using ESocial.Domain.Models;

namespace ESocial.Domain.Services
{
    public interface ITarefaService
    {
        Tarefa Get(int id);
        void AtualizarStatus(Tarefa tarefa, StatusTarefa status);
        Instancia GetInstancia(int instanciaTarefa);
        void VincularLote(int instanciaTarefa, int lote);
    }
}
