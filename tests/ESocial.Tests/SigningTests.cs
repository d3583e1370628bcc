using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using ESocial.Domain.Models;
using ESocial.Services;
using ESocial.Services.Transmissao;
using Xunit;

namespace ESocial.Tests
{
    /// <summary>
    /// Jobs 3, 7, 8 and the parts of job 13 that run on this platform.
    /// </summary>
    public class SigningTests
    {
        [Fact]
        public void LocalConfigService_decrypts_the_connection_string_with_the_application_certificate()
        {
            var env = TestEnvironment.Database();
            // The decrypted connection string must equal the one the environment connects with,
            // and the default environment is restricted production.
            Assert.Equal(env.ConnectionString, env.LocalConfig.GetData().ConnectionString);
            Assert.True(env.LocalConfig.IsProducaoRestrita && !env.LocalConfig.IsProducao);
            Assert.NotNull(env.LocalConfig.CurrentVersion);

            // The same encrypted string with Ambiente set to "1" switches the service to
            // production.
            var producao = new LocalConfigService(TestEnvironment.Unit(new Dictionary<string, string>
            {
                ["localConfig:Ambiente"] = "1",
                ["localConfig:Thumbprint"] = TestEnvironment.Certificate.Thumbprint,
                ["localConfig:ConnectionString"] = env.Configuration["localConfig:ConnectionString"]
            }).Configuration);
            Assert.True(producao.IsProducao && !producao.IsProducaoRestrita);

            var semCertificado = new LocalConfigService(TestEnvironment.Unit(new Dictionary<string, string> { ["localConfig:Thumbprint"] = "00" }).Configuration);
            // An application thumbprint that is not installed makes GetData throw a plain
            // Exception that names the thumbprint.
            Assert.Equal("O certificado do aplicativo 00 não está instalado", Assert.Throws<Exception>(() => semCertificado.GetData()).Message);

            // The certificate is installed, but the connection string is not something it can
            // decrypt, so GetData fails with the certificate-usage message.
            var ilegivel = new LocalConfigService(TestEnvironment.Unit(new Dictionary<string, string>
            {
                ["localConfig:Thumbprint"] = TestEnvironment.Certificate.Thumbprint,
                ["localConfig:ConnectionString"] = "bm8="
            }).Configuration);
            Assert.StartsWith("Não foi possível utilizar o certificado digital", Assert.Throws<Exception>(() => ilegivel.GetData()).Message);
        }

        [Fact]
        public void CertificateService_lists_signs_and_remembers_the_last_certificate_of_an_entity()
        {
            var env = TestEnvironment.Database();
            var descriptor = env.CertificateDescriptor;
            // The descriptor records the current machine name and the test certificate's label.
            Assert.Equal(Environment.MachineName, descriptor.HostName);
            Assert.Equal("ESocial Tests", descriptor.Label);

            var signed = env.Certificates.SignXML(TestEnvironment.EventXml("ID1", "12345678"), env.Certificates.Get(descriptor));
            Assert.True(Verify(signed));
            // Changing the registration number inside the signed XML makes verification fail.
            Assert.False(Verify(signed.Replace("12345678", "87654321")));
            // Certificates.Get throws IntegradorException for a certificate it cannot find.
            Assert.Throws<IntegradorException>(() => env.Certificates.Get(new Certificate { ThumbPrint = "00", Location = StoreLocation.CurrentUser }));

            // Before any registration, the entity has no last-used certificate.
            Assert.Null(env.Certificates.UltCertificadoUsado(TestEnvironment.Entidade));
            env.Certificates.RegistrarUtil(descriptor, TestEnvironment.Entidade);
            Assert.Equal(descriptor.Id, env.Certificates.UltCertificadoUsado(TestEnvironment.Entidade).Id);
            var outro = new Certificate { Id = "outro", HostName = "h", UserName = "u", Label = "l", ThumbPrint = "t" };
            env.Certificates.RegistrarUtil(outro, TestEnvironment.Entidade);
            // Clearing the change tracker makes the next lookup read from the database rather than
            // from tracked entities.
            env.Db.ChangeTracker.Clear();
            // The most recent registration wins, and both certificates stay stored as separate
            // rows.
            Assert.Equal("outro", env.Certificates.UltCertificadoUsado(TestEnvironment.Entidade).Id);
            Assert.Equal(2, env.Query("SELECT COUNT(*) FROM TB_Certificate")[0][0]);
        }

        [Fact]
        public void Pending_events_are_signed_validated_and_saved()
        {
            var env = TestEnvironment.Database();
            var ids = env.Seed(2);
            // The second instance gets a non-numeric registration number so that its validation
            // fails.
            env.Exec("UPDATE InstanciaTarefa SET Bl_XML = @p0 WHERE Id_InstanciaTarefa = @p1", Encoding.UTF8.GetBytes(TestEnvironment.EventXml("ID2", "12AB")), ids[1]);
            // The first instance starts with a null log.
            env.Exec("UPDATE InstanciaTarefa SET Ds_Log = NULL WHERE Id_InstanciaTarefa = @p0", ids[0]);
            var certificate = env.CertificateDescriptor;

            foreach (var instancia in env.Instancias.PendentesAssinatura(TestEnvironment.Entidade, TestEnvironment.Exercicio))
            {
                // Each instance is signed, then validated against the profile's schemas, then
                // saved, in that order.
                env.Instancias.Assinar(certificate, instancia, env.Profile);
                env.Instancias.Validar(instancia, env.Profile);
                env.Instancias.Save(instancia);
            }

            // Both instances leave the pending list, whether validation passed or failed.
            Assert.Empty(env.Instancias.PendentesAssinatura(TestEnvironment.Entidade, TestEnvironment.Exercicio));
            var rows = env.Query("SELECT Tp_Status, Bl_SIGNEDXML, BL_VALIDACAO, ID_SIGNCERTIFICATE, DS_ProfileAlias FROM InstanciaTarefa ORDER BY Id_InstanciaTarefa");
            // The valid instance is stored as Integro with the signing certificate id and profile
            // alias S12.
            Assert.Equal(new object[] { (int)StatusInstanciaTarefa.Integro, certificate.Id, "S12" }, new[] { rows[0][0], rows[0][3], rows[0][4] });
            Assert.Equal((int)StatusInstanciaTarefa.Inconsistente, rows[1][0]);
            // The failing instance is stored as Inconsistente, and its validation blob mentions
            // nrInsc.
            Assert.Contains("nrInsc", Encoding.UTF8.GetString((byte[])rows[1][2]));
            Assert.True(Verify(Encoding.UTF8.GetString((byte[])rows[0][1])));
            // Signing also records the certificate as the entity's last used one.
            Assert.Equal(certificate.Id, env.Certificates.UltCertificadoUsado(TestEnvironment.Entidade).Id);
        }

        [Fact]
        public void Legacy_transmission_finds_certificates_and_appends_its_log()
        {
            var env = TestEnvironment.Database();
            var thumbprint = TestEnvironment.Certificate.Thumbprint;
            // The lookup matches a lower-case thumbprint. An unknown thumbprint gives null here,
            // unlike Certificates.Get, which throws.
            Assert.Equal(thumbprint, env.Transmissao.LocalizarCertificado(thumbprint.ToLower(), StoreLocation.CurrentUser).Thumbprint);
            Assert.Null(env.Transmissao.LocalizarCertificado("00", StoreLocation.CurrentUser));

            var worker = new Worker(env.Transmissao);
            var file = Guid.NewGuid() + ".log";
            // Each call returns true and appends to the same file under the profile's log path, so
            // the first message comes before the second.
            Assert.True(worker.LogTransmissao("origem", "Info", "primeira", "Envio", file));
            Assert.True(worker.LogTransmissao("origem", "Erro", "segunda", "Envio", file));
            var log = File.ReadAllText(Path.Combine(env.Profile.LogPath, file));
            Assert.True(log.IndexOf("primeira") < log.IndexOf("segunda"));
            // Entries carry the profile alias after a colon.
            Assert.Contains(":S12", log);

            env.Seed(0);
            // The entity is pointed at transmitting entity 16, which the seed does not create.
            env.Exec("UPDATE Entidade SET EntidadeTransmissora = 16");
            // Enviar throws directly with a message naming the missing transmitting entity, and
            // Consultar throws as well.
            var e = Assert.Throws<IntegradorException>(() => env.Transmissao.Enviar(TestEnvironment.Entidade, TestEnvironment.Exercicio, TestEnvironment.Evento));
            Assert.StartsWith("Entidade de transmissão (16) não exite", e.Message);
            Assert.Throws<IntegradorException>(() => env.Transmissao.Consultar(TestEnvironment.Entidade, TestEnvironment.Exercicio, TestEnvironment.Evento));
            // The worker's service log is named after today's short date with slashes removed,
            // plus the profile alias. It is deleted first so that only this run's entries are
            // read.
            var servico = Path.Combine(env.Profile.LogPath, $"LogServicoTransmissao_{DateTime.Now.ToShortDateString().Replace("/", "")}-S12.log");
            File.Delete(servico);
            // Unlike the service calls above, the worker does not throw here: it writes the send
            // and query sections, including the missing-entity error, to the service log.
            worker.Enviar(TestEnvironment.Entidade, TestEnvironment.Exercicio, TestEnvironment.Evento);
            worker.Consultar(TestEnvironment.Entidade, TestEnvironment.Exercicio, TestEnvironment.Evento);
            log = File.ReadAllText(servico);
            Assert.Contains("Log de Envio", log);
            Assert.Contains("Log de Consulta", log);
            Assert.Contains("Entidade de transmissão (16) não exite", log);
        }

        public static bool Verify(string xml)
        {
            // Whitespace is preserved so that the document is digested exactly as it was signed.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xml);
            var signed = new SignedXml(doc);
            // The first Signature element in the XML-DSig namespace is loaded, and the check uses
            // the key carried in that signature's KeyInfo.
            signed.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
            return signed.CheckSignature();
        }
    }
}
