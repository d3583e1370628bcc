/*
 * Groups signed eSocial event instances into batches (lotes), stores them, and later reads,
 * reclassifies and updates those batches in the database through raw SQL on PritenorDbContext.
 * Provisionar drives batch creation: inside one transaction it fetches unbatched items with
 * ItensSemLote, cuts them into batches per transmission task, and saves each through Adicionar,
 * which inserts the row, recovers its id and links every item to it via
 * ITarefaService.VincularLote. Pendentes and CarregarItens read open batches back with their
 * items. Salvar and AlterarTransmissao write status, response data, protocols or inscription
 * changes back to an existing batch, and StatusLotePorCodigoRetorno maps a numeric response code
 * to a batch status.
 */
using ESocial.Domain;
using ESocial.Domain.Models;
using ESocial.Domain.Services;
using ESocial.Repo.Extensions;
using ESocial.Repo.Pritenor;
using ESocial.Services.Receita;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ESocial.Services
{
    public class LoteService : ILoteService
    {
        /// <summary>
        /// Shared by every query and command here, so the transaction opened in Provisionar also
        /// covers the queries and inserts run from ItensSemLote, Adicionar and the task service
        /// calls made while it is open.
        /// </summary>
        protected readonly PritenorDbContext _context;

        protected readonly ILocalConfigService _localConfigService;
        protected readonly IEntidadeService _entidadeService;
        protected readonly ILayoutService _layoutService;
        protected readonly IConfigService _configService;
        protected readonly ITarefaService _tarefaService;
        protected readonly ICertificateService _certificateService;

        public LoteService(
            PritenorDbContext context, 
            ILocalConfigService localConfigService, 
            IEntidadeService entidadeService,
            ILayoutService layoutService,
            IConfigService configService,
            ITarefaService tarefaService,
            ICertificateService certificateService)
        {
            this._context = context;
            this._localConfigService = localConfigService;
            this._entidadeService = entidadeService;
            this._layoutService = layoutService;
            this._configService = configService;
            this._tarefaService = tarefaService;
            this._certificateService = certificateService;
        }

        /// <summary>
        /// Upper bound on items per batch used by Provisionar; 120 eligible items under one
        /// transmission task become batches of 50, 50 and 20.
        /// </summary>
        public int MaxItensPorLote => 50;

        /// <summary>
        /// Returns batches for one event whose status is 0, 1, 2 or 8; passing -1 for entidade or
        /// exercicio drops that filter. With comItens set, items are loaded for each batch and
        /// batches left with no items are dropped from the result.
        /// </summary>
        public Lote[] Pendentes(int entidade, int exercicio, int mesRef, string evento, bool comItens = false)
        {
            _context.DetachAll();

            var sb = new StringBuilder();

            sb.AppendLine(@"
  SELECT Id_Lote, 
         Id_Entidade, 
         Nr_Exercicio, 
         Nr_MesRef,
         Id_TarefaRemessa, 
         Id_TarefaTransmissao, 
         Id_Evento, 
         Tp_Status, 
         Cd_CodResposta, 
         Ds_Resposta, 
         Dt_Recepcao, 
         Ds_VersaoAppRecepcao, 
         Ds_ProtocoloEnvio,
         ID_SendCertificate,
         ID_ReceiveCertificate,
         TP_INSCRICAO,
         NR_INSCRICAO
    FROM Lote
   WHERE (@Id_Entidade  = -1 OR Id_Entidade  = @Id_Entidade)
     AND (@Nr_Exercicio = -1 OR Nr_Exercicio = @Nr_Exercicio)
     AND Tp_Status in (
        0, -- Aguardando processamento
        1, -- Processado com sucesso
        2, -- Processado com advertência
        8) -- na fila de processamento
        
     AND Id_Evento = @Id_Evento
ORDER BY Id_Lote");

            // The Nr_MesRef parameter is supplied but the query text never references @Nr_MesRef,
            // so mesRef has no effect on the result.
            var lotes = _context.Lote.FromSqlRaw(sb.ToString(),
                    new SqlParameter("Id_Entidade", entidade),
                    new SqlParameter("Nr_Exercicio", exercicio),
                    new SqlParameter("Nr_MesRef", mesRef),
                    new SqlParameter("Id_Evento", evento)
                ).ToArray();

            if (comItens)
            {
                foreach (var lote in lotes)
                    CarregarItens(lote);
            }

            // When comItens is false the first operand is true for every batch, so Itens is never
            // read and all fetched batches are returned.
            return lotes.Where(l => !comItens || l.Itens.Count > 0).ToArray();

        }
        /// <summary>
        /// Replaces lote.Itens with the instances whose Id_Lote equals lote.Id, joined to their
        /// remessa task, its child transmission task and the file row; an instance lacking any of
        /// these joined rows does not appear.
        /// </summary>
        public void CarregarItens(Lote lote)
        {
            var sb = new StringBuilder();
            sb.AppendLine(@"
SELECT er.Id_Tarefa          AS TarefaRemessa, 
       et.Id_Tarefa          AS TarefaTransmissao, 
       et.Nr_MesRef          AS MesRef,
       ie.Id_InstanciaTarefa AS InstanciaTarefa, 
       ie.Cd_IdEvento        AS IdEvento, 
       ea.Situacao           AS Situacao, 
       ie.BL_SignedXML       AS SignedXML, 
       er.Id_Evento          AS Evento
  FROM InstanciaTarefa ie,  
       Tarefa er,
       Tarefa et, 
       eSocial_Arquivos ea
 WHERE er.Id_Tarefa    = ie.Id_Tarefa
   AND et.Id_TarefaPai = er.Id_Tarefa
   AND ea.IdArquivo    = ie.Nr_eSocialIdArquivo
   AND ie.Id_Lote      = @Id_Lote
");
            lote.Itens = _context.ItensLote.FromSqlRaw(sb.ToString(), new SqlParameter("Id_Lote", lote.Id)).ToList();
        }
        /// <summary>
        /// Finds items eligible for batching: signed instances (BL_SIGNEDXML not null) with no
        /// batch yet, file situation 'DG', whose remessa task is type 2 and status 2 for the given
        /// entity, year, month and event, and whose transmission child task is status 0, both tasks
        /// under the profile's alias. Once VincularLote sets Id_Lote, an instance no longer
        /// matches.
        /// </summary>
        public IEnumerable<ItemLote> ItensSemLote(Profile profile, int exercicio, int entidade, int mesRef, string evento)
        {
            var sb = new StringBuilder();

            sb.AppendLine(@"
SELECT er.Id_Tarefa          TarefaRemessa, 
       et.Id_Tarefa          TarefaTransmissao, 
       et.Nr_MesRef          MesRef,
       ie.Id_InstanciaTarefa InstanciaTarefa,
       ea.Situacao           Situacao,
       ie.Cd_IdEvento        IdEvento, 
       er.Id_Evento          evento,
       --ie.BL_XML           XMLEvento
       ie.BL_SIGNEDXML       SignedXML
 FROM InstanciaTarefa  ie,  
      Tarefa           er, 
      Tarefa           et, 
      eSocial_Arquivos ea
WHERE er.Id_Tarefa = ie.Id_Tarefa
  AND et.Id_TarefaPai = er.Id_Tarefa
  AND ea.IdArquivo = ie.Nr_eSocialIdArquivo
  
  -- Tarefa Remessa 
  AND er.Id_Entidade  = @entidade
  AND er.Nr_Exercicio = @exercicio
  AND er.Nr_MesRef    = @mesRef
  AND er.Id_Evento    = @evento
  AND er.Tp_Tarefa    = 2 /* remessa */ 
  AND er.Tp_Status    = 2 /* comprometida */
  
  -- Tarefa Transmissão 
  AND et.Tp_Status = 0 /* aguardando */ 

  -- Assinado
  AND ie.BL_SIGNEDXML IS NOT NULL 

  AND ea.Situacao  = 'DG'
  AND ie.Id_Lote   IS NULL
  
  AND er.DS_ProfileAlias = @profileAlias
  AND et.DS_ProfileAlias = @profileAlias
");

            return _context.Set<ItemLote>()
                .FromSqlRaw(sb.ToString(),
                    new SqlParameter("entidade", entidade),
                    new SqlParameter("evento", evento),
                    new SqlParameter("exercicio", exercicio),
                    new SqlParameter("mesRef", mesRef),
                    new SqlParameter("profileAlias", profile.Alias)
                ).ToArray();
        }
        /// <summary>
        /// Builds and stores all batches for the given filter, returning them with their database
        /// ids set. Any failure rolls back the transaction, so no batch row or item link from this
        /// call remains, and the exception is rethrown.
        /// </summary>
        public Lote[] Provisionar(Profile profile, int entidade, int exercicio, int mesRef, string evento)
        {
            try
            {
                // The entity code must exist in Entidades, because its TipoInscricao and
                // NrInscricao are read without a null check when each batch is created.
                var entidadeTransmissao = _entidadeService.Entidades.FirstOrDefault(e => e.Codigo == entidade);

                _context.Database.BeginTransaction();

                var itensLote = ItensSemLote(profile, exercicio, entidade, mesRef, evento).ToList();

                // One group per distinct transmission task; items from different transmission
                // tasks never share a batch.
                var tarefasTransmissao = itensLote.GroupBy(t => t.TarefaTransmissao).Select(t => t.Key);

                var lotes = new List<Lote>();

                tarefasTransmissao.ToList().ForEach(tarefaTransmissao =>
                {
                    // Items within a transmission task are ordered by event before being cut into
                    // batches of MaxItensPorLote.
                    var itens = itensLote.Where(t => t.TarefaTransmissao.Equals(tarefaTransmissao)).OrderBy(t => t.Evento).ToList();

                    // The task fetched with the transmission task id supplies the Evento written
                    // onto every batch built for that task.
                    var tarefaRemessa = _tarefaService.Get(tarefaTransmissao);

                    Lote lote = null;

                    itens.ForEach(item =>
                    {
                        // A new batch is opened for the first item and again after each full batch
                        // is closed, taking MesRef and TarefaRemessa from the item that opens it.
                        if (lote is null)
                        {
                            lote = new Lote
                            {
                                Exercicio = exercicio,
                                MesRef = item.MesRef,
                                Entidade = entidade,
                                TarefaRemessa = item.TarefaRemessa,
                                TarefaTransmissao = tarefaTransmissao,
                                Evento = tarefaRemessa.Evento,
                                Itens = new List<ItemLote>(),
                                Protocolos = new List<ProtocoloLote>(),
                                Status = StatusLote.AguardandoProcessamento,
                                TipoInscricao = entidadeTransmissao.TipoInscricao,
                                Inscricao = entidadeTransmissao.NrInscricao
                            };
                        }

                        lote.Itens.Add(item);
                        // Removing from itensLote does not disturb the outer loop, whose group
                        // keys were materialized by ToList before iteration, nor this loop, which
                        // walks the separate itens list.
                        itensLote.Remove(item);

                        if (lote.Itens.Count == this.MaxItensPorLote)
                        {
                            lotes.Add(lote);
                            lote = null; // provocar uma criação de um novo lote 
                        }
                    });

                    // Stores the last, partially filled batch; with exactly 100 items it is null
                    // here because the second full batch already reset it.
                    if (lote != null && lote.Itens.Count > 0)
                        lotes.Add(lote);
                });

                // Inserts run only after all batches are assembled, and all within the open
                // transaction.
                lotes.ForEach(lote => Adicionar(lote));

                _context.Database.CurrentTransaction.Commit();

                return lotes.ToArray();
            }
            catch
            {
                if (_context.Database.CurrentTransaction != null)
                    _context.Database.CurrentTransaction.Rollback();
                throw;
            }
        }
        /// <summary>
        /// Inserts the batch row, reads back its id and links each of its items to it. Throws
        /// InvalidOperationException if no id can be read, which aborts the enclosing Provisionar
        /// transaction.
        /// </summary>
        private void Adicionar(Lote lote)
        {
            var sb = new StringBuilder();
            sb.AppendLine(@"
INSERT INTO Lote (
    Id_Entidade, 
    Nr_Exercicio, 
    Nr_MesRef, 
    Id_TarefaRemessa, 
    Id_TarefaTransmissao, 
    Id_Evento, 
    Tp_Status,
    Tp_Inscricao,
    Nr_Inscricao
) VALUES (
    @Id_Entidade, 
    @Nr_Exercicio, 
    @Nr_MesRef, 
    @Id_TarefaRemessa, 
    @Id_TarefaTransmissao, 
    @Id_Evento,
    @Tp_Status,
    @Tp_Inscricao,
    @Nr_Inscricao
)");

            var parameters = new[] {
                new SqlParameter("Id_Entidade", lote.Entidade),
                new SqlParameter("Nr_Exercicio", lote.Exercicio),
                new SqlParameter("Nr_MesRef", lote.MesRef),
                new SqlParameter("Id_TarefaRemessa", lote.TarefaRemessa),
                new SqlParameter("Id_TarefaTransmissao", lote.TarefaTransmissao),
                new SqlParameter("Id_Evento", lote.Evento),
                new SqlParameter("Tp_Status", (int)lote.Status),
                new SqlParameter("Tp_Inscricao", lote.TipoInscricao),
                new SqlParameter("Nr_Inscricao", lote.Inscricao)
            };

            _context.Database.ExecuteSqlRaw(sb.ToString(), parameters);

            sb = new StringBuilder();

            sb.AppendLine("SELECT MAX(Id_Lote) AS Max");
            sb.AppendLine("FROM Lote");
            sb.AppendLine("WHERE Id_Entidade   = @Id_Entidade");
            sb.AppendLine("  AND Nr_Exercicio  = @Nr_Exercicio");
            sb.AppendLine("  AND Nr_MesRef     = @Nr_MesRef");
            sb.AppendLine("  AND Id_Evento     = @Id_Evento");

            // The id is taken as the highest Id_Lote matching the batch's entity, year, month and
            // event, reusing the insert's parameter array; only four of its nine parameters appear
            // in this query.
            var max = _context.MaxLote.FromSqlRaw(
                sb.ToString(),
                parameters).FirstOrDefault();

            if (max != null)
            {
                lote.Id = max.Max;
            }
            else
            {
                throw new InvalidOperationException("Erro na inserção do Lote");
            }

            // Sets Id_Lote on each item's instance row, removing those instances from later
            // ItensSemLote results.
            lote.Itens.ForEach(item =>
            {
                _tarefaService.VincularLote(item.InstanciaTarefa, lote.Id);
            });
        }

        /// <summary>
        /// Returns null when neither the restricted-production nor the production flag is set, so
        /// callers must handle a missing communicator.
        /// </summary>
        protected IComunicador GetComunicador()
        {
            if (_localConfigService.IsProducaoRestrita)
                return new ComunicadorProducaoRestrita();

            else if (_localConfigService.IsProducao)
                return new ComunicadorProducao();

            return null;
        }
        /// <summary>
        /// CodResposta must hold a value; reading Value on an empty nullable throws
        /// InvalidOperationException.
        /// </summary>
        protected void QualificarLotePorStatus(Lote lote)
        {
            lote.Status = StatusLotePorCodigoRetorno(lote.CodResposta.Value);
        }
        /// <summary>
        /// Maps response codes 101, 201, 202, 203 and 301 to their statuses; any other code, such
        /// as 401, yields Rejeitado.
        /// </summary>
        protected StatusLote StatusLotePorCodigoRetorno(int codigoRetorno)
        {
            switch (codigoRetorno)
            {
                case 101:
                    return StatusLote.AguardandoProcessamento;
                case 201:
                    return StatusLote.ProcessadoSucesso;
                case 202:
                    return StatusLote.ProcessadoAdvertencia;
                case 203:
                    return StatusLote.NaFila;
                case 301:
                    return StatusLote.NaoProcessadoIndisponibilidade;
                default:
                    return StatusLote.Rejeitado;
            }
        }
        /// <summary>
        /// Writes the batch's status, response, occurrences, certificates, protocol number and
        /// reception data to its row, then inserts its new protocol records. Lote.Id must already
        /// be set, as by Adicionar.
        /// </summary>
        protected void Salvar(Lote lote)
        {
            var sb = new StringBuilder();

            sb.AppendLine(@"
UPDATE Lote
   SET Tp_Status             = @Tp_Status, 
       Cd_CodResposta        = @Cd_CodResposta,
       Ds_Resposta           = @Ds_Resposta, 
       Bl_Ocorrencias        = @Bl_Ocorrencias,
       ID_SENDCERTIFICATE    = @ID_SENDCERTIFICATE,
       ID_RECEIVECERTIFICATE = @ID_RECEIVECERTIFICATE,
       DS_PROTOCOLOENVIO     = @DS_PROTOCOLOENVIO,
       DT_RECEPCAO           = @DT_RECEPCAO,
       DS_VERSAOAPPRECEPCAO  = @DS_VERSAOAPPRECEPCAO
 WHERE Id_Lote = @Id_Lote
");

            // Occurrences are stored as UTF-8 bytes of their JSON form in Bl_Ocorrencias.
            var ocorrencias = JsonConvert.SerializeObject(lote.Ocorrencias);

            var ocorrenciasBuffer = System.Text.Encoding.UTF8.GetBytes(ocorrencias);

            // Only the receive certificate, reception date and reception app version are converted
            // to DBNull when null; the other values are passed as they are.
            _context.Database.ExecuteSqlRaw(sb.ToString(),
                new SqlParameter("Tp_Status", (int)lote.Status),
                new SqlParameter("Cd_CodResposta", lote.CodResposta),
                new SqlParameter("Ds_Resposta", lote.DescricaoResposta),
                new SqlParameter("BL_Ocorrencias", ocorrenciasBuffer),
                new SqlParameter("ID_SENDCERTIFICATE", lote.SendCertificate),
                new SqlParameter("ID_RECEIVECERTIFICATE", lote.ReceiveCertificate ?? (object) DBNull.Value),
                new SqlParameter("DS_PROTOCOLOENVIO", lote.ProtocoloEnvio),
                new SqlParameter("DT_RECEPCAO", lote.Recepcao ?? (object) DBNull.Value),
                new SqlParameter("DS_VERSAOAPPRECEPCAO", lote.VersaoAppRecepcao ?? (object) DBNull.Value),
                new SqlParameter("Id_Lote", lote.Id)
            );

            // Only protocols with Id 0 are inserted, each linked through its own Lote value rather
            // than lote.Id.
            lote.Protocolos.Where(p => p.Id == 0).ToList().ForEach(protocoloLote => {
                var sbProtocoloLote = new StringBuilder();
                sbProtocoloLote.AppendLine(@"
INSERT INTO ProtocoloLote (Id_Lote, Tp_ProtocoloLote, BL_XMLEnvio, BL_XMLResposta)
VALUES (@Id_Lote, @Tp_ProtocoloLote, @BL_XMLEnvio, @BL_XMLResposta)
");
                _context.Database.ExecuteSqlRaw(sbProtocoloLote.ToString(),
                    new SqlParameter("Id_Lote", protocoloLote.Lote),
                    new SqlParameter("Tp_ProtocoloLote", (int)protocoloLote.Tipo),
                    new SqlParameter("BL_XMLEnvio", protocoloLote.XMLEnvio),
                    new SqlParameter("BL_XMLResposta", protocoloLote.XMLResposta)
                );
            });

        }

        /// <summary>
        /// Overwrites any existing file of that name in the configured log directory.
        /// </summary>
        public void WriteLog(string fileName, string content) => File.WriteAllText(Path.Combine(_configService.LogDir, fileName), content);

        /// <summary>
        /// Changes the batch's inscription type and number in memory first, then persists the same
        /// values to its row by Id_Lote.
        /// </summary>
        public void AlterarTransmissao(Lote lote, int tipoInscricao, string inscricao)
        {
            var sb = new StringBuilder();
            sb.AppendLine(@"
UPDATE Lote
   SET Tp_Inscricao = @Tp_Inscricao,
       Nr_Inscricao = @Nr_Inscricao
 WHERE Id_Lote = @Id_Lote
");

            lote.TipoInscricao = tipoInscricao;
            lote.Inscricao = inscricao;

            _context.Database.ExecuteSqlRaw(sb.ToString(),
                new SqlParameter("Tp_Inscricao", lote.TipoInscricao),
                new SqlParameter("Nr_Inscricao", lote.Inscricao),
                new SqlParameter("Id_Lote", lote.Id)
            );
        }
    }
}
