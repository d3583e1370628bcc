/*
 * Builds the test fixtures for the eSocial libraries. Unit loads appsettings.json with in-memory
 * overrides and sets the Handler and Env statics. Database calls Unit, creates a new database and
 * runs the schema script against it, then wires every service to one shared context. Seed fills
 * that database with an entity, two linked tasks and a given number of event instances, so it
 * needs Database first, because it signs through Certificates and writes through ConnectionString.
 * Exec and Query open their own connection for each call and bind positional @p0, @p1… parameters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using ESocial.Domain.Models;
using ESocial.Domain.Services;
using ESocial.Repo.Pritenor;
using ESocial.Services;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace ESocial.Tests
{
    /// <summary>
    /// Composes the libraries as a caller does: appsettings.json, one PritenorDbContext per unit of work,
    /// the Handler and Env statics, a certificate in CurrentUser\My and a fresh database on the SQL Server stand-in.
    /// </summary>
    public class TestEnvironment
    {
        /// <summary>
        /// Ids and keys that Seed writes and the tests pass back to Provisionar, Pendentes and
        /// Consultar, so seeded rows and service calls point at the same entity, year, month and
        /// event.
        /// </summary>
        public const int Entidade = 15, Exercicio = 2026, MesRef = 11;
        public const string Evento = "S-1000", Inscricao = "12345678000199";
        public static readonly string Port = Environment.GetEnvironmentVariable("SQLSTUB_PORT") ?? "14330";

        public IConfiguration Configuration;
        public IConfigService Config;
        public ILayoutService Layout;
        public LocalConfigService LocalConfig;
        public PritenorDbContext Db;
        public IEntidadeService Entidades;
        public TarefaService Tarefas;
        public CertificateService Certificates;
        public InstanciaTarefaService Instancias;
        public LoteService Lotes;
        public EnvioLoteService Envio;
        public ConsultaLoteService Consulta;
        public TransmissaoService Transmissao;
        public string ConnectionString;
        public Profile Profile => Handler.CurrentProfile;

        /// <summary>
        /// Later sources override earlier ones, so a key in settings replaces the same key from
        /// appsettings.json. A null settings dictionary means no overrides.
        /// </summary>
        public static TestEnvironment Unit(Dictionary<string, string> settings = null)
        {
            var env = new TestEnvironment();
            env.Configuration = new ConfigurationBuilder()
                .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
                .AddInMemoryCollection(settings ?? new Dictionary<string, string>())
                .Build();
            env.Config = new ConfigService(env.Configuration);
            env.Layout = new LayoutService(env.Config);
            // These statics are process-wide, so each call resets them and the last environment
            // built wins. The first configured profile becomes current, and the Profile property
            // reads it back.
            Handler.Profiles = env.Config.Profiles.ToArray();
            Handler.CurrentProfile = Handler.Profiles[0];
            Handler.Ambiente = 2;
            Env.ESocialConfig = env.Config.ESocialConfig;
            return env;
        }

        public static TestEnvironment Database()
        {
            // A new GUID-based name for each call keeps tests from sharing rows. The "N" format
            // has no dashes, and the leading letter makes it start with a letter.
            var database = "t" + Guid.NewGuid().ToString("N");
            var connectionString = $"Server=127.0.0.1,{Port};Database={database};User Id=sa;Password=stub;Encrypt=False;TrustServerCertificate=True";
            var cert = Certificate;
            // Only the thumbprint and the base64 OAEP-SHA1 ciphertext go into configuration. The
            // plain string is kept on ConnectionString for Exec and Query.
            var encrypted = cert.GetRSAPublicKey().Encrypt(Encoding.UTF8.GetBytes(connectionString), RSAEncryptionPadding.OaepSHA1);
            var env = Unit(new Dictionary<string, string>
            {
                ["localConfig:Thumbprint"] = cert.Thumbprint,
                ["localConfig:ConnectionString"] = Convert.ToBase64String(encrypted)
            });
            env.ConnectionString = connectionString;
            var script = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema", "ESocial.sql"));
            // GO is a batch separator for client tools, not T-SQL, so the script is split on lines
            // holding only GO. Batches that are empty or only whitespace are skipped, and the rest
            // run in file order.
            foreach (var batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline).Where(b => b.Trim().Length > 0))
            {
                env.Exec(batch);
            }

            env.LocalConfig = new LocalConfigService(env.Configuration);
            // A single context instance is passed to every service below, so they all share its
            // tracked entities and connection.
            env.Db = new PritenorDbContext(env.LocalConfig, new DbContextOptions<PritenorDbContext>());
            env.Entidades = new EntidadeService(env.Db);
            env.Tarefas = new TarefaService(env.Db);
            env.Certificates = new CertificateService(env.Db);
            env.Instancias = new InstanciaTarefaService(env.Db, env.Config, env.Certificates, env.Layout);
            env.Lotes = new LoteService(env.Db, env.LocalConfig, env.Entidades, env.Layout, env.Config, env.Tarefas, env.Certificates);
            env.Envio = new EnvioLoteService(env.Db, env.LocalConfig, env.Entidades, env.Layout, env.Config, env.Tarefas, env.Certificates);
            env.Consulta = new ConsultaLoteService(env.Db, env.LocalConfig, env.Entidades, env.Layout, env.Config, env.Tarefas, env.Certificates, env.Instancias);
            env.Transmissao = new TransmissaoService(env.Db, env.Entidades, env.Tarefas, env.Layout, env.Config);
            return env;
        }

        /// <summary>
        /// Holds the certificate after the first lookup or creation, so later calls return the same
        /// object without opening the store.
        /// </summary>
        private static X509Certificate2 certificate;

        /// <summary>
        /// The application and signing certificate of the tests, kept in CurrentUser\My across runs.
        /// </summary>
        public static X509Certificate2 Certificate
        {
            get
            {
                // Only the first call of the process reaches the store.
                if (certificate != null) return certificate;
                using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                // A stored certificate is reused only if it has a private key and expires more
                // than a day from now. Otherwise a new one is created, so signing never picks up a
                // key-less or nearly expired copy.
                certificate = store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, "CN=ESocial Tests", true)
                    .FirstOrDefault(c => c.HasPrivateKey && c.NotAfter > DateTime.Now.AddDays(1));
                if (certificate == null)
                {
                    using var rsa = RSA.Create(2048);
                    var request = new CertificateRequest("CN=ESocial Tests", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    // Validity starts a day back, so clock skew cannot make the new certificate
                    // not yet valid.
                    using var created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
                    // It is reloaded from PFX with PersistKeySet so the private key outlives the
                    // ephemeral RSA object and stays usable from the store in later runs.
                    // Exportable allows the key to be exported again.
                    certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null,
                        X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                    store.Add(certificate);
                }
                return certificate;
            }
        }

        /// <summary>
        /// Looks up the service's descriptor for the test certificate by thumbprint in CurrentUser.
        /// First throws InvalidOperationException if Certificates.All returns no such entry.
        /// </summary>
        public Certificate CertificateDescriptor => Certificates.All().First(c => c.ThumbPrint == Certificate.Thumbprint && c.Location == StoreLocation.CurrentUser);

        /// <summary>
        /// tpAmb is 2, the same value Unit puts into Handler.Ambiente. Only id and nrInsc change,
        /// so any edit to the fixed elements, such as procEmi, changes the signed content.
        /// </summary>
        public static string EventXml(string id, string nrInsc) =>
            $"<eSocial xmlns=\"http://www.esocial.gov.br/schema/evt/evtInfoEmpregador/v_S_01_02_00\"><evtInfoEmpregador Id=\"{id}\">" +
            "<ideEvento><tpAmb>2</tpAmb><procEmi>1</procEmi><verProc>1.0</verProc></ideEvento>" +
            $"<ideEmpregador><tpInsc>1</tpInsc><nrInsc>{nrInsc}</nrInsc></ideEmpregador></evtInfoEmpregador></eSocial>";

        public int Exec(string sql, params object[] values)
        {
            using var connection = new SqlConnection(ConnectionString);
            connection.Open();
            using var command = new SqlCommand(sql, connection);
            for (var i = 0; i < values.Length; i++)
            {
                command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            }
            return command.ExecuteNonQuery();
        }

        /// <summary>
        /// Reads every row into an object array sized to the column count. NULL columns come back
        /// as DBNull.Value, not null, which is why tests compare against DBNull.Value.
        /// </summary>
        public List<object[]> Query(string sql, params object[] values)
        {
            using var connection = new SqlConnection(ConnectionString);
            connection.Open();
            using var command = new SqlCommand(sql, connection);
            for (var i = 0; i < values.Length; i++)
            {
                command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            }
            using var reader = command.ExecuteReader();
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// One entity, a committed remittance task with its waiting transmission task and <paramref name="count"/>
        /// generated events (eSocial_Arquivos in DG), signed with the test certificate when <paramref name="signed"/>.
        /// Returns the instance ids.
        /// </summary>
        public int[] Seed(int count, bool signed = false, int tipoInscricao = 1)
        {
            // @p0 is used twice, so the entity id fills both its own column and the last one.
            Exec("INSERT INTO Entidade VALUES (@p0, 'PM', 'Prefeitura Municipal', @p1, @p2, 1031, @p0)", Entidade, tipoInscricao, Inscricao);
            // Remittance task: parent 0, type 2, status 2. Its id becomes the Id_Tarefa of every
            // instance below and the parent of the transmission task.
            var remessa = Insert("INSERT INTO Tarefa (Nr_Exercicio, Id_Entidade, Id_TarefaPai, Id_Evento, Tp_Tarefa, Tp_Status, Nr_MesRef, Nr_AnoRef, Dt_Data, Ds_Log, DS_ProfileAlias) " +
                "VALUES (@p0, @p1, 0, @p2, 2, 2, @p3, @p0, @p4, '', 'S12')", Exercicio, Entidade, Evento, MesRef, DateTime.Now);
            // Transmission task: type 3, status 0, parent set through @p5 to the remittance id.
            Insert("INSERT INTO Tarefa (Nr_Exercicio, Id_Entidade, Id_TarefaPai, Id_Evento, Tp_Tarefa, Tp_Status, Nr_MesRef, Nr_AnoRef, Dt_Data, Ds_Log, DS_ProfileAlias) " +
                "VALUES (@p0, @p1, @p5, @p2, 3, 0, @p3, @p0, @p4, '', 'S12')", Exercicio, Entidade, Evento, MesRef, DateTime.Now, remessa);
            var ids = new int[count];
            for (var i = 0; i < count; i++)
            {
                // For example, i = 0 gives arquivo 1000 and idEvento "ID1" + "12345678000199" +
                // "00000000000000001000", because D20 left-pads to twenty digits. The XML's nrInsc
                // is the first eight characters, "12345678".
                var arquivo = 1000L + i;
                var idEvento = $"ID1{Inscricao}{arquivo:D20}";
                var xml = EventXml(idEvento, Inscricao.Substring(0, 8));
                Exec("INSERT INTO eSocial_Arquivos (IdArquivo, Entidade, Situacao) VALUES (@p0, @p1, 'DG')", arquivo, Entidade);
                Exec("INSERT INTO esocial_cabecalho (idArquivo, Tag2_Pai) VALUES (@p0, 'evtInfoEmpregador')", arquivo);
                // Without signed, Bl_SIGNEDXML is written as NULL. The returned ids follow the
                // arquivo order 1000, 1001, …
                ids[i] = Insert("INSERT INTO InstanciaTarefa (Id_Tarefa, Cd_IdEvento, Tp_Status, Bl_XML, Bl_SIGNEDXML, Nr_ESocialIdArquivo, Ds_Log) VALUES (@p0, @p1, 0, @p2, @p3, @p4, '')",
                    remessa, idEvento, Encoding.UTF8.GetBytes(xml), signed ? Encoding.UTF8.GetBytes(Certificates.SignXML(xml, Certificate)) : null, arquivo);
            }
            return ids;
        }

        private int Insert(string sql, params object[] values)
        {
            Exec(sql, values);
            // The id column is "Id_" plus the table name. For Tarefa this runs SELECT
            // MAX(Id_Tarefa) FROM Tarefa, the highest id once the insert is done.
            var table = Regex.Match(sql, @"INSERT INTO (\w+)").Groups[1].Value;
            return Convert.ToInt32(Query($"SELECT MAX(Id_{table}) FROM {table}")[0][0]);
        }
    }
}
