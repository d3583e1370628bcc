/*
 * Reads and updates task (Tarefa) and task-instance (InstanciaTarefa) rows with raw SQL through
 * PritenorDbContext. It fetches a task by id, fetches an instance joined to its file row, updates
 * a task's status, and assigns an instance to a batch; the batch service uses Get while building
 * batches and VincularLote after inserting each batch.
 */
using ESocial.Domain.Models;
using ESocial.Domain.Services;
using ESocial.Repo.Pritenor;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Text;

namespace ESocial.Services
{
    public class TarefaService : ITarefaService
    {
        private readonly PritenorDbContext _db;

        public TarefaService(PritenorDbContext db)
        {
            _db = db;
        }

        /// <summary>
        /// Returns the task with the given id, or null when no row matches.
        /// </summary>
        public Tarefa Get(int id)
        {
            var sb = new StringBuilder(); 
            sb.AppendLine("SELECT TOP 1 Id_Tarefa, Nr_Exercicio, Id_Entidade, Id_TarefaPai, Nr_Sequencia, "); 
            sb.AppendLine("Id_Evento, Tp_Tarefa, Tp_Status, Nr_MesRef,	Nr_AnoRef, Dt_Data, "); 
            sb.AppendLine("Ds_Log, Nr_TotalInstancia, Nr_ESocialTipoOperacao, Nr_ESocialNumLogInicial, Nr_ESocialNumLogFinal"); 
            sb.AppendLine("FROM Tarefa"); 
            sb.AppendLine("WHERE Id_Tarefa = @IdTarefa"); 

            return _db.Tarefa.FromSqlRaw(sb.ToString(), new SqlParameter("IdTarefa", id)).FirstOrDefault();
        }

        /// <summary>
        /// Writes the new status to the database first and only then to the passed object, so the
        /// object is left unchanged if the command throws.
        /// </summary>
        public void AtualizarStatus(Tarefa tarefa, StatusTarefa status)
        {
            var sb = new StringBuilder();
            sb.AppendLine("UPDATE Tarefa");
            sb.AppendLine("SET Tp_Status = @Tp_Status");
            sb.AppendLine("WHERE Id_Tarefa = @Id_Tarefa");

            _db.Database.ExecuteSqlRaw(sb.ToString(),
                new SqlParameter("Tp_Status", (int)status),
                new SqlParameter("Id_Tarefa", tarefa.Id)
            );

            tarefa.Status = status;
        }

        /// <summary>
        /// Returns the instance together with the Situacao of its file row; an instance with no
        /// matching eSocial_Arquivos row yields null, as does an unknown id.
        /// </summary>
        public Instancia GetInstancia(int instanciaTarefa)
        {
            var sb = new StringBuilder();
            sb.AppendLine("SELECT ie.Id_InstanciaTarefa AS Id, ie.Id_Tarefa AS Tarefa, ie.Cd_IdEvento AS IdEvento, ");
            sb.AppendLine("    ie.Tp_Status AS Status, ie.Nr_ESocialIdArquivo AS ESocialIdArquivo, ie.Ds_Log AS Log, ea.Situacao AS Situacao");
            sb.AppendLine("FROM InstanciaTarefa ie, eSocial_Arquivos ea");
            sb.AppendLine("WHERE ea.IdArquivo = ie.Nr_eSocialIdArquivo");
            sb.AppendLine("    AND ie.Id_InstanciaTarefa = @Id_InstanciaTarefa");

            return _db.Set<Instancia>().FromSqlRaw(sb.ToString(),
                new SqlParameter("Id_InstanciaTarefa", instanciaTarefa)
            ).FirstOrDefault();
        }

        /// <summary>
        /// Sets the instance's Id_Lote; once set, ItensSemLote no longer returns that instance
        /// because it requires Id_Lote to be null.
        /// </summary>
        public void VincularLote(int instanciaTarefa, int lote)
        {
            var sb = new StringBuilder();
            sb.AppendLine("UPDATE InstanciaTarefa");
            sb.AppendLine("SET Id_Lote = @Id_Lote");
            sb.AppendLine("WHERE Id_InstanciaTarefa = @Id_InstanciaTarefa");

            _db.Database.ExecuteSqlRaw(sb.ToString(),
                new SqlParameter("Id_Lote", lote),
                new SqlParameter("Id_InstanciaTarefa", instanciaTarefa)
            );
        }
    }
}
