/*
 * Saves and reads eSocial transmission batches (Lote rows) and their protocols through raw
 * parameterized SQL on the EF Core context. It also runs send and query jobs by handing the
 * injected services to EnviarWorker and ConsultarWorker. Status works as a one-job guard: Enviar
 * and Consultar require Ocioso, hold their own state while the worker runs, and restore Ocioso in
 * finally even when the worker throws. Adicionar inserts a batch, recovers its key with a
 * MAX(Id_Lote) query over the same values, and only then links each item's task instance to that
 * key. Certificate helpers read the machine's personal X509 store, and the configured certificate
 * comes from the "certificado" parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ESocial.Domain.Models;
using ESocial.Domain.Services;
using ESocial.Repo.Pritenor;
using ESocial.Services.Transmissao;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace ESocial.Services {
    public class TransmissaoService : ITransmissaoService {
        private readonly PritenorDbContext _db;
        private readonly IEntidadeService _entidadeService;
        private readonly ITarefaService _tarefaService;
        private readonly ILayoutService _layoutService;
        private readonly IConfigService _configService;

        /// <summary>
        /// Only Enviar and Consultar in this class change it, and CheckOcioso reads it to refuse a
        /// second job while one is marked as running.
        /// </summary>
        public StatusTransmissaoService Status { get; private set; }

        public TransmissaoService(PritenorDbContext db, IEntidadeService entidadeService,
            ITarefaService tarefaService, ILayoutService layoutService, IConfigService configService) {
            _db = db;
            _entidadeService = entidadeService;
            _tarefaService = tarefaService;
            _layoutService = layoutService;
            _configService = configService;
        }

        /// <summary>
        /// Ordering matters here: lote.Id is unknown after the INSERT, so it must be recovered by
        /// the query below before any item can be linked to the batch.
        /// </summary>
        internal void Adicionar(Lote lote) {
            StringBuilder s = new StringBuilder();
            s.AppendLine("INSERT INTO Lote (Id_Entidade, Nr_Exercicio, Id_TarefaRemessa, Id_TarefaTransmissao, Id_Evento, ");
            s.AppendLine("    Tp_Status, Cd_CodResposta, Ds_Resposta, Dt_Recepcao, Ds_VersaoAppRecepcao, Ds_ProtocoloEnvio)");
            s.AppendLine("VALUES (@Id_Entidade, @Nr_Exercicio, @Id_TarefaRemessa, @Id_TarefaTransmissao, @Id_Evento, ");
            s.AppendLine("    @Tp_Status, @Cd_CodResposta, @Ds_Resposta, @Dt_Recepcao, @Ds_VersaoAppRecepcao, @Ds_ProtocoloEnvio)");

            // The same parameter array is passed to both the INSERT and the following SELECT; the
            // SELECT references only seven of the eleven names.
            var parameters = new[] {
                new Microsoft.Data.SqlClient.SqlParameter("Id_Entidade", lote.Entidade),
                new Microsoft.Data.SqlClient.SqlParameter("Nr_Exercicio", lote.Exercicio),
    new Microsoft.Data.SqlClient.SqlParameter("Id_TarefaRemessa", lote.TarefaRemessa),
    new Microsoft.Data.SqlClient.SqlParameter("Id_TarefaTransmissao",lote.TarefaTransmissao),
    new Microsoft.Data.SqlClient.SqlParameter("Id_Evento", lote.Evento),
    new Microsoft.Data.SqlClient.SqlParameter("Tp_Status", (int)lote.Status),
    new Microsoft.Data.SqlClient.SqlParameter("Cd_CodResposta", lote.CodResposta),
    new Microsoft.Data.SqlClient.SqlParameter("Ds_Resposta", lote.DescricaoResposta),
    new Microsoft.Data.SqlClient.SqlParameter("Dt_Recepcao", lote.Recepcao),
    new Microsoft.Data.SqlClient.SqlParameter("Ds_VersaoAppRecepcao", lote.VersaoAppRecepcao),
    new Microsoft.Data.SqlClient.SqlParameter("Ds_ProtocoloEnvio", lote.ProtocoloEnvio)
            };

            _db.Database.ExecuteSqlRaw(s.ToString(), parameters);


            // The new key is taken as the highest Id_Lote whose entity, year, both task ids,
            // event, status and response code equal the values just inserted, so two identical
            // batches resolve to the larger id.
            var ss = new StringBuilder();
            ss.AppendLine("SELECT MAX(Id_Lote) AS Max");
            ss.AppendLine("FROM Lote");
            ss.AppendLine("WHERE Id_Entidade = @Id_Entidade");
            ss.AppendLine("  AND Nr_Exercicio = @Nr_Exercicio");
            ss.AppendLine("  AND Id_TarefaRemessa = @Id_TarefaRemessa");
            ss.AppendLine("  AND Id_TarefaTransmissao = @Id_TarefaTransmissao");
            ss.AppendLine("  AND Id_EVento = @Id_Evento");
            ss.AppendLine("  AND Tp_Status = @Tp_Status");
            ss.AppendLine("  AND Cd_CodResposta = @Cd_CodResposta");
            var idLote = _db.Set<MaxLote>().FromSqlRaw(ss.ToString(), parameters).FirstOrDefault();
            // When no result row comes back, the method throws InvalidOperationException before
            // linking anything, leaving the inserted row unlinked.
            if (idLote != null) {
                lote.Id = idLote.Max;
            } else {
                throw new InvalidOperationException("Erro na inserção do Lote");
            }

            // Each item's InstanciaTarefa is tied to the database key through the task service;
            // this runs after lote.Id is set, so every link uses the recovered id.
            lote.Itens.ForEach(item => {
                _tarefaService.VincularLote(item.InstanciaTarefa, lote.Id);
            });
        }

        /// <summary>
        /// Overwrites status, response code and text, and stores Ocorrencias as UTF-8 JSON bytes;
        /// an empty list serializes to "[]" (2 bytes) and a null list to "null" (4 bytes).
        /// </summary>
        public void Atualizar(Lote lote) {
            var s = new StringBuilder();
            s.AppendLine("UPDATE Lote");
            s.AppendLine("SET Tp_Status = @Tp_Status, ");
            s.AppendLine("    Cd_CodResposta = @Cd_CodResposta,");
            s.AppendLine("    Ds_Resposta = @Ds_Resposta, ");
            s.AppendLine("    Bl_Ocorrencias = @Bl_Ocorrencias");
            s.AppendLine("WHERE Id_Lote = @Id_Lote");
            var jsonString = JsonConvert.SerializeObject(lote.Ocorrencias);
            var ocorrenciasBuffer = Encoding.UTF8.GetBytes(jsonString);

            _db.Database.ExecuteSqlRaw(s.ToString(),
                new Microsoft.Data.SqlClient.SqlParameter("Tp_Status", (int)lote.Status),
                new Microsoft.Data.SqlClient.SqlParameter("Cd_CodResposta", lote.CodResposta),
                new Microsoft.Data.SqlClient.SqlParameter("Ds_Resposta", lote.DescricaoResposta),
                new Microsoft.Data.SqlClient.SqlParameter("BL_Ocorrencias", ocorrenciasBuffer),
                new Microsoft.Data.SqlClient.SqlParameter("Id_Lote", lote.Id));
        }

        /// <summary>
        /// Returns one result per joined row for the batch; the copy carries the task ids,
        /// instance, event id, event and DEL_XMLEvento, while the selected Situacao is not copied
        /// across.
        /// </summary>
        public IEnumerable<ItemLoteResult> GetItensLote(int lote) {
            var s = new StringBuilder();
            s.AppendLine("SELECT er.Id_Tarefa AS TarefaRemessa, et.Id_Tarefa AS TarefaTransmissao, ie.Id_InstanciaTarefa AS InstanciaTarefa, ");
            s.AppendLine("ie.Cd_IdEvento AS IdEvento, ea.Situacao AS Situacao, ie.BL_XML AS XMLEvento, er.Id_Evento AS Evento");
            // The comma joins act as inner joins: an instance with no child transmission task or
            // no matching eSocial_Arquivos row is dropped, and a submission task with two child
            // tasks yields the instance twice.
            s.AppendLine("FROM InstanciaTarefa ie,  Tarefa er,");
            s.AppendLine("    Tarefa et, eSocial_Arquivos ea");
            s.AppendLine("WHERE er.Id_Tarefa = ie.Id_Tarefa");
            s.AppendLine("AND et.Id_TarefaPai = er.Id_Tarefa");
            s.AppendLine("AND ea.IdArquivo = ie.Nr_eSocialIdArquivo");
            s.AppendLine("AND ie.Id_Lote = @Id_Lote");

            var result = _db.Set<ItemLote>().FromSqlRaw(s.ToString(),
                new Microsoft.Data.SqlClient.SqlParameter("Id_Lote", lote)).ToList();

            var ret = new List<ItemLoteResult>();
            foreach (var item in result) {
                ret.Add(new ItemLoteResult {
                    TarefaRemessa = item.TarefaRemessa,
                    TarefaTransmissao = item.TarefaTransmissao,
                    InstanciaTarefa = item.InstanciaTarefa,
                    IdEvento = item.IdEvento,
                    Evento = item.Evento,
                    DEL_XMLEvento = item.DEL_XMLEvento

                });
            }
            return ret;
        }

        /// <summary>
        /// Any failure of the insert is rethrown as IntegradorException carrying only the original
        /// message text.
        /// </summary>
        public void AdicionarProtocolo(ProtocoloLote protocoloLote) {
            var s = new StringBuilder();
            s.AppendLine("INSERT INTO ProtocoloLote (Id_Lote, Tp_ProtocoloLote, BL_XMLEnvio, BL_XMLResposta)");
            s.AppendLine("VALUES (@Id_Lote, @Tp_ProtocoloLote, @BL_XMLEnvio, @BL_XMLResposta)");
            try {
                _db.Database.ExecuteSqlRaw(s.ToString(),
                new Microsoft.Data.SqlClient.SqlParameter("Id_Lote", protocoloLote.Lote),
                new Microsoft.Data.SqlClient.SqlParameter("Tp_ProtocoloLote", (int)protocoloLote.Tipo),
            new Microsoft.Data.SqlClient.SqlParameter("BL_XMLEnvio", protocoloLote.XMLEnvio),
            new Microsoft.Data.SqlClient.SqlParameter("BL_XMLResposta", protocoloLote.XMLResposta)
            );
            } catch (Exception e) {
                throw new IntegradorException($"Erro na inserção de protocolo: {e.Message}");
            }
        }

        /// <summary>
        /// A value of -1 makes entidade, exercicio, tarefaTransmissao or statusLote match
        /// everything, while evento must always match exactly; for example entidade 5 with the
        /// other three at -1 returns every batch of entity 5 for that event, ordered by Id_Lote.
        /// </summary>
        public IEnumerable<Lote> ConsultarLotes(string evento, int entidade,
            int exercicio, int tarefaTransmissao, int statusLote) {
            var s = new StringBuilder();
            s.AppendLine("SELECT Id_Lote, Id_Entidade, Nr_Exercicio, Id_TarefaRemessa, Id_TarefaTransmissao, Id_Evento, ");
            s.AppendLine("Tp_Status, Cd_CodResposta, Ds_Resposta, Dt_Recepcao, Ds_VersaoAppRecepcao, Ds_ProtocoloEnvio");
            s.AppendLine("FROM Lote");
            s.AppendLine("WHERE (@Id_Entidade  = -1 OR Id_Entidade = @Id_Entidade)");
            s.AppendLine("    AND (@Nr_Exercicio = -1 OR Nr_Exercicio = @Nr_Exercicio)");
            s.AppendLine("    AND (@Id_TarefaTransmissao = -1 OR Id_TarefaTransmissao = @Id_TarefaTransmissao)");
            s.AppendLine("    AND (@Tp_Status = -1 OR Tp_Status = @Tp_Status)");
            s.AppendLine("    AND (Id_Evento = @Id_Evento)");
            s.AppendLine("ORDER BY Id_Lote");

            // ToList runs the query immediately, so callers get a materialized list rather than a
            // deferred query on the context.
            return _db.Lote.FromSqlRaw(s.ToString(),
                new Microsoft.Data.SqlClient.SqlParameter("Id_Entidade", entidade),
                new Microsoft.Data.SqlClient.SqlParameter("Nr_Exercicio", exercicio),
                new Microsoft.Data.SqlClient.SqlParameter("Id_TarefaTransmissao", tarefaTransmissao),
                new Microsoft.Data.SqlClient.SqlParameter("Id_Evento", evento),
                new Microsoft.Data.SqlClient.SqlParameter("Tp_Status", statusLote)).ToList();
        }

        /// <summary>
        /// Called before each try block, so a rejected call throws without reaching the finally
        /// that would reset Status.
        /// </summary>
        private void CheckOcioso() {
            if (Status != StatusTransmissaoService.Ocioso) {
                throw new InvalidOperationException("Service de transmissão não está disponível");
            }
        }

        public static string Origem = "LogEvento_transmissão_eSocial";
        /// <summary>
        /// The worker receives this service twice alongside the database context and every injected
        /// service; onAction is forwarded unchanged, and worker exceptions propagate after Status
        /// returns to Ocioso.
        /// </summary>
        public void Enviar(int entidade, int exercicio, string evento, EnviarAction? onAction = null) {
            CheckOcioso();
            try {
                Status = StatusTransmissaoService.Enviando;
                var worker = new EnviarWorker(this, entidade, exercicio, evento, _db, _entidadeService, _tarefaService,
                    _layoutService, _configService, this);
                worker.Enviar(onAction);
            } finally {
                Status = StatusTransmissaoService.Ocioso;
            }
        }

        /// <summary>
        /// Same guard pattern as Enviar, but the worker gets neither the database context nor the
        /// layout service.
        /// </summary>
        public void Consultar(int entidade, int exercicio, string evento, EnviarAction? onAction = null) {
            CheckOcioso();
            try {
                Status = StatusTransmissaoService.Consultando;
                var worker = new ConsultarWorker(this, entidade, exercicio, evento,
                    _entidadeService, _tarefaService, _configService , this);
                worker.Consultar(onAction);
            } finally {
                Status = StatusTransmissaoService.Ocioso;
            }
        }



        /// <summary>
        /// Keeps certificates from the LocalMachine personal store whose expiration, parsed from
        /// its local-time string, is later than now; the start of validity is not checked, so
        /// certificates that are not yet valid are included.
        /// </summary>
        public X509Certificate2Collection GetCertificadosLocais() {
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            var list = new X509Certificate2Collection();

            foreach (X509Certificate2 cert in store.Certificates) {
                if (DateTime.Parse(cert.GetExpirationDateString()) > DateTime.Now) {
                    list.Add(cert);
                }
            }
            return list;
        }
        /// <summary>
        /// Matches the thumbprint case-insensitively, writes every scanned thumbprint to the
        /// console, and returns the first match or null; the finally closes the store on both the
        /// early return and the fall-through.
        /// </summary>
        public X509Certificate2 LocalizarCertificado(string thumbprint, StoreLocation storeLocation) {
            var store = new X509Store(StoreName.My, storeLocation);
            try {
                store.Open(OpenFlags.ReadOnly);

                foreach (X509Certificate2 cert in store.Certificates) {
                    Console.WriteLine($"fetching {storeLocation} - {cert.Thumbprint}");

                    if (cert.Thumbprint.Equals(thumbprint, StringComparison.OrdinalIgnoreCase)) {
                        return cert;
                    }
                }

            } finally {
                store.Close();
            }
            return null;
        }

        /// <summary>
        /// Returns the raw configuration value without opening a store or checking that the
        /// certificate exists.
        /// </summary>
        public string GetCertificado() {
            return _configService.GetParameter("certificado");
        }
    }

}
