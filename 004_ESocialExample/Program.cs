/*
 * Example caller of the eSocial libraries: for the entity, exercise, month and event on the command line it
 * signs, validates and saves the pending events, provisions the batches, sends and queries each one, and prints
 * the receipts read back from the database. Run it after stubs/setup.sh (see README.md).
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using ESocial.Domain.Models;
using ESocial.Domain.Services;
using ESocial.Repo.Pritenor;
using ESocial.Services;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

// Expects four arguments: the entity, exercise and reference month as integers, then the event
// name. Missing or non-numeric values throw before anything else runs.
int entidade = int.Parse(args[0]), exercicio = int.Parse(args[1]), mesRef = int.Parse(args[2]);
string evento = args[3], dir = AppContext.BaseDirectory;

// The application certificate decrypts the connection string, signs the events and authenticates the sends.
using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
{
    store.Open(OpenFlags.ReadWrite);
    // Exportable and PersistKeySet keep the private key usable after loading, so the certificate
    // can later be reopened from the store with its key for signing; a null password is used for
    // the file.
    store.Add(X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(dir, "example-cert.pfx"), null, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet));
}

var configuration = new ConfigurationBuilder().AddJsonFile(Path.Combine(dir, "appsettings.json")).Build();
IConfigService configService = new ConfigService(configuration);
var localConfig = new LocalConfigService(configuration);
Handler.Profiles = configService.Profiles.ToArray();
Handler.Ambiente = localConfig.GetData().Ambiente;
Env.ESocialConfig = configService.ESocialConfig;
var profile = Handler.CurrentProfile;
Console.WriteLine($"Perfil {profile}, {Env.DescricaoAmbiente}");

// The example database on the SQL Server stand-in: schema and sample data.
using (var connection = new SqlConnection(localConfig.GetData().ConnectionString))
{
    connection.Open();
    // The schema and sample-data scripts are joined with a GO line, so the split below also
    // separates them.
    var script = File.ReadAllText(Path.Combine(dir, "Schema", "ESocial.sql")) + "\nGO\n" + File.ReadAllText(Path.Combine(dir, "SampleData.sql"));
    // GO is a client-side batch separator rather than T-SQL, so each piece between GO lines runs
    // as its own command, and blank pieces are dropped.
    foreach (var batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline).Where(b => b.Trim().Length > 0))
    {
        new SqlCommand(batch, connection).ExecuteNonQuery();
    }
}

using var db = new PritenorDbContext(localConfig, new DbContextOptions<PritenorDbContext>());
var layout = new LayoutService(configService);
var certificates = new CertificateService(db);
var entidades = new EntidadeService(db);
var tarefas = new TarefaService(db);
var instancias = new InstanciaTarefaService(db, configService, certificates, layout);
var lotes = new LoteService(db, localConfig, entidades, layout, configService, tarefas, certificates);
var envio = new EnvioLoteService(db, localConfig, entidades, layout, configService, tarefas, certificates);
var consulta = new ConsultaLoteService(db, localConfig, entidades, layout, configService, tarefas, certificates, instancias);
// Picks the application certificate by the configured thumbprint in the CurrentUser store, where
// it was just added; First throws if All did not list it.
var certificate = certificates.All().First(c => c.ThumbPrint == localConfig.GetData().Thumbprint && c.Location == StoreLocation.CurrentUser);

// Events are handled one at a time: signed, then validated, then saved. The printed status is
// whatever the instance holds after these steps.
foreach (var instancia in instancias.PendentesAssinatura(entidade, exercicio, mesRef, evento))
{
    instancias.Assinar(certificate, instancia, profile);
    instancias.Validar(instancia, profile);
    instancias.Save(instancia);
    Console.WriteLine($"Evento {instancia.IdEvento}: assinado em {instancia.SignAt:g} com {certificate.Label}, validação {instancia.Status.ToDescription()}");
}

foreach (var lote in lotes.Provisionar(profile, entidade, exercicio, mesRef, evento))
{
    envio.Enviar(profile, lote, certificate);
    // Status, CodResposta and DescricaoResposta are printed after Enviar, so they show what the
    // send left on the batch.
    Console.WriteLine($"Lote {lote}: {lote.Status.ToDescription()} ({lote.CodResposta} {lote.DescricaoResposta})");
}

// A second pass queries the pending batches, asking for them with their items (comItens: true).
foreach (var lote in lotes.Pendentes(entidade, exercicio, mesRef, evento, comItens: true))
{
    consulta.Consultar(profile, lote, certificate);
    Console.WriteLine($"Lote {lote}: {lote.Status.ToDescription()}");
}

using (var connection = new SqlConnection(localConfig.GetData().ConnectionString))
{
    connection.Open();
    // Only events assigned to a batch are listed, joined to their eSocial_Arquivos row for the
    // situation and the receipt number.
    var command = new SqlCommand("SELECT it.Cd_IdEvento, ea.Situacao, ea.NumReciboEntrega FROM InstanciaTarefa it JOIN eSocial_Arquivos ea ON ea.IdArquivo = it.Nr_ESocialIdArquivo WHERE it.Id_Lote IS NOT NULL", connection);
    using var reader = command.ExecuteReader();
    while (reader.Read())
    {
        Console.WriteLine($"Evento {reader.GetString(0)}: {reader.GetString(1)}, recibo {reader.GetString(2)}");
    }
}
