/*
 * Reads eSocial task instances with raw SQL, signs their XML, checks the signed XML against an XSD
 * and writes the results back. Get and PendentesAssinatura each fetch instances joined with their
 * file header, file row and task, so a row is only returned when all three related rows exist. A
 * caller then runs Assinar, then Validar, which reads the SignedXML that Assinar produced, and
 * then Save. Assinar and Validar only change the in-memory object, so Save is needed to persist
 * them. AtualizarStatusTransmissao works on its own and updates the linked eSocial_Arquivos row
 * rather than the instance.
 */
using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Microsoft.EntityFrameworkCore;

using ESocial.Domain.Models;
using ESocial.Domain.Services;

using ESocial.Assets.XML;

using ESocial.Repo.Pritenor;
using Microsoft.Data.SqlClient;

namespace ESocial.Services
{
    public class InstanciaTarefaService : IInstanciaTarefaService
    {
        private readonly PritenorDbContext _db;
        private readonly IConfigService _configService;
        private readonly ICertificateService _certificateService;
        private readonly ILayoutService _layoutService;

        public InstanciaTarefaService(PritenorDbContext db, IConfigService configService, ICertificateService certificateService, ILayoutService layoutService)
        {
            _db = db;
            _configService = configService;
            _certificateService = certificateService;
            _layoutService = layoutService;
        }

        public InstanciaTarefa Get(int id)
        {
            var sql = new StringBuilder();
            sql.AppendLine(
            @"
SELECT it.*, 
       c.Tag2_Pai, 
       t.Id_Entidade, 
       t.Nr_AnoRef, 
       t.Nr_MesRef, 
       t.Id_Evento,
       ea.Situacao
  FROM instanciatarefa it
  JOIN esocial_cabecalho c  on (c.idArquivo = it.Nr_ESocialIdArquivo)
  JOIN eSocial_Arquivos  ea on (ea.idArquivo = it.Nr_ESocialIdArquivo)
  JOIN Tarefa            t  on (t.Id_tarefa = it.Id_tarefa)
 WHERE it.Id_InstanciaTarefa = @Id_InstanciaTarefa
");
            // FirstOrDefault yields null when no instance has this id or when any of the inner
            // joins finds no matching row.
            var result = _db.InstanciaTarefa.FromSqlRaw(sql.ToString(), new SqlParameter("Id_InstanciaTarefa", id)).FirstOrDefault();
            return result;
        }

        /// <summary>
        /// Null filters become sentinels that the SQL treats as "no filter". For example, mesRef
        /// null is sent as -1 and evento null as '', so the query returns every unsigned 'DG' row
        /// of that entity and year across all months and events.
        /// </summary>
        public InstanciaTarefa[] PendentesAssinatura(int entidade, int exercicio, int? mesRef = null, string evento = null)
        {
            var sql = new StringBuilder();
            sql.AppendLine(
            @"
SELECT it.*, 
       c.Tag2_Pai, 
       t.Id_Entidade, 
       t.Nr_AnoRef, 
       t.Nr_MesRef, 
       t.Id_Evento,
       ea.Situacao
  FROM instanciatarefa it
  JOIN esocial_cabecalho c  on (c.idArquivo = it.Nr_ESocialIdArquivo)
  JOIN eSocial_Arquivos  ea on (ea.idArquivo = it.Nr_ESocialIdArquivo)
  JOIN Tarefa            t  on (t.Id_tarefa = it.Id_tarefa)
 WHERE t.id_Entidade = @entidade
   AND (@evento = '' or t.id_evento = @evento)
   AND ea.situacao = 'DG'
   AND t.Nr_AnoRef = @exercicio
   AND (@mesRef = -1 or t.Nr_MesRef = @mesRef)

    -- Não assinado:
    AND it.Dt_SignAt IS NULL
");
            var result = _db.InstanciaTarefa.FromSqlRaw(
                sql.ToString(),
                new SqlParameter("entidade", entidade),
                new SqlParameter("evento", evento ?? String.Empty),
                new SqlParameter("exercicio", exercicio),
                new SqlParameter("mesRef", mesRef ?? -1)
                ).ToList();

            // Any instance without a SignAt value is marked Aguardando. Rows that somehow have one
            // keep the Status loaded from the database.
            result.ForEach(i => { i.Status = !i.SignAt.HasValue ? StatusInstanciaTarefa.Aguardando : i.Status; });

            return result.ToArray();
        }

        /// <summary>
        /// Decodes the stored XML as UTF-8, signs it with the resolved certificate, and stores the
        /// result as UTF-8 bytes. It then stamps the local time, certificate and profile alias, and
        /// reports the certificate's use for the instance's entity.
        /// </summary>
        public void Assinar(Certificate certificate, InstanciaTarefa instanciaTarefa, Profile profile)
        {
            var xml = Encoding.UTF8.GetString(instanciaTarefa.XML);
            var cert = _certificateService.Get(certificate);
            instanciaTarefa.SignedXML = Encoding.UTF8.GetBytes(_certificateService.SignXML(xml, cert));
            instanciaTarefa.SignAt = DateTime.Now;
            instanciaTarefa.SignCertificate = certificate;
            instanciaTarefa.ProfileAlias = profile.Alias;

            _certificateService.RegistrarUtil(certificate, instanciaTarefa.Entidade);
        }

        /// <summary>
        /// Must run after Assinar, because the stream is built from SignedXML rather than the
        /// unsigned XML.
        /// </summary>
        public void Validar(InstanciaTarefa instanciaTarefa, Profile profile)
        {
            var eventoPerfil = _layoutService.Get(profile).Eventos.FirstOrDefault(e => e.Identificador.Equals(instanciaTarefa.Evento));
            // The profile's TargetSchema is a format string whose {0} receives the event's schema
            // file name without its extension. For example, a SchemaName of "evtX.xsd" supplies
            // "evtX".
            var targetSchema = string.Format(profile.TargetSchema, System.IO.Path.GetFileNameWithoutExtension(eventoPerfil.SchemaName));
            var xsdFile = _configService.GetEventoXSDFileName(profile, eventoPerfil.SchemaName);
            var validacao = new XMLValidator(new System.IO.MemoryStream(instanciaTarefa.SignedXML), targetSchema, xsdFile).Validar();
            // The full validation report is kept as UTF-8 JSON, whatever the outcome.
            instanciaTarefa.XSDResult = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(validacao.Validacao));

            // status!
            if (validacao.Validacao.TotalErros > 0)
            {
                instanciaTarefa.Status = StatusInstanciaTarefa.Inconsistente;
                return;
            }
            if (validacao.Validacao.TotalAlertas > 0)
            {
                instanciaTarefa.Status = StatusInstanciaTarefa.IntegroAlertas;
                return;
            }

            instanciaTarefa.Status = StatusInstanciaTarefa.Integro;
        }

        public void Save(InstanciaTarefa item)
        {
            // Obs: usando SQL aqui para evitar que o menor valor de data (01/01/0001) seja gravado para a DT_SIGNAT

            StringBuilder sql = new StringBuilder();
            sql.AppendLine("update InstanciaTarefa");
            sql.AppendLine("set Tp_Status        = @status,");
            sql.AppendLine("  DT_SIGNAT          = @DT_SIGNAT,");
            sql.AppendLine("  ID_SIGNCERTIFICATE = @ID_SIGNCERTIFICATE,");
            sql.AppendLine("  Ds_Log             = @log,");
            sql.AppendLine("  DS_ProfileAlias    = @DS_ProfileAlias,");
            sql.AppendLine("  BL_Validacao       = @BL_Validacao,");
            sql.AppendLine("  BL_SignedXML       = @BL_SignedXML");
            sql.AppendLine("where Id_InstanciaTarefa = @id");
            // Null SignAt, certificate, log and alias are sent as DBNull. XSDResult and SignedXML
            // are passed as they stand.
            _db.Database.ExecuteSqlRaw
            (
                sql.ToString(),
                new SqlParameter("status", item.Status),
                new SqlParameter("DT_SIGNAT", item.SignAt ?? (object) DBNull.Value),
                new SqlParameter("ID_SIGNCERTIFICATE", item.SignCertificate?.Id ?? (object) DBNull.Value),
                new SqlParameter("log", item.Log ?? (object) DBNull.Value),
                new SqlParameter("DS_ProfileAlias", item.ProfileAlias ?? (object) DBNull.Value),
                new SqlParameter("BL_Validacao", item.XSDResult),
                new SqlParameter("BL_SignedXML", item.SignedXML),
                new SqlParameter("id", item.Id)
            );
        }

        /// <summary>
        /// Reloads the instance by id through Get, so it throws when the instance or any joined row
        /// is missing. It does nothing when the requested transmission status equals the current
        /// one.
        /// </summary>
        public void AtualizarStatusTransmissao(int instanciaTarefa, StatusTransmissaoInstanciaTarefa statusTransmissao, string reciboEntrega)
        {
            var store = Get(instanciaTarefa);
            if (store is null)
            {
                throw new IntegradorException($"Instância de tarefa não existe ({instanciaTarefa}). Não é possível atualizar o status de transmissão.");
            }
            if (store.StatusTransmissao == statusTransmissao)
            {
                return;
            }
            // StatusTransmissao is assigned on the loaded object before the UPDATE, which writes
            // that object's Situacao.
            store.StatusTransmissao = statusTransmissao;

            var sql = new StringBuilder();
            sql.AppendLine("UPDATE eSocial_Arquivos");
            sql.AppendLine("SET Situacao = @Situacao,");
            sql.AppendLine("    NumReciboEntrega = @NumReciboEntrega");
            sql.AppendLine("WHERE IdArquivo = @IdArquivo");
            // A null or empty receipt is stored as a single space rather than as NULL or an empty
            // string.
            if (string.IsNullOrEmpty(reciboEntrega))
            {
                reciboEntrega = " ";
            }
            _db.Database.ExecuteSqlRaw
            (
                sql.ToString(),
                new SqlParameter("Situacao", store.Situacao),
                new SqlParameter("NumReciboEntrega", reciboEntrega),
                new SqlParameter("IdArquivo", store.ESocialIdArquivo)
            );
        }

        public void DEL_ValidarInstancia(InstanciaTarefa instancia, string targeSchemaName, string xsdFile)
        {
        }


    }
}
