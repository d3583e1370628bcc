/*
 * Lists the certificates in the personal (My) stores, signs XML with a chosen certificate, and
 * records in TB_Certificate which certificate an entity uses. All scans the CurrentUser and
 * LocalMachine stores into Certificate records whose Id joins host, user, store location and
 * thumbprint. Get later reopens the store named by such a record and loads the X509Certificate2 by
 * its thumbprint. SignXML applies an enveloped RSA-SHA256 signature with that certificate.
 * RegistrarUtil writes the entity-to-certificate link through the shared DbContext, and
 * UltCertificadoUsado reads it back.
 */
using ESocial.Domain.Models;
using ESocial.Domain.Services;
using ESocial.Repo.Pritenor;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace ESocial.Services
{
    public class CertificateService : ICertificateService
    {
        private readonly PritenorDbContext _db;

        public CertificateService(PritenorDbContext db)
        {
            _db = db;
        }

        public IEnumerable<Certificate> All()
        {
            var result = new List<Certificate>();
            // CurrentUser is scanned first, so a certificate installed in both stores appears
            // twice, with Ids that differ only in the location part.
            foreach (var location in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
            {
                var store = new X509Store(StoreName.My, location);
                try
                {
                    store.Open(OpenFlags.ReadOnly);
                    foreach (var cert in store.Certificates)
                    {
                        // Every entry is tagged Kind.A1 whatever the certificate is; for example,
                        // thumbprint THUMB in the CurrentUser store gets the Id
                        // "HOST/USER/CurrentUser/THUMB".
                        result.Add(new Certificate
                        {
                            Id = $"{Environment.MachineName}/{Environment.UserName}/{location}/{cert.Thumbprint}",
                            HostName = Environment.MachineName,
                            UserName = Environment.UserName,
                            ThumbPrint = cert.Thumbprint,
                            Label = cert.GetNameInfo(X509NameType.SimpleName, false),
                            Kind = Kind.A1,
                            Location = location
                        });
                    }
                }
                catch (CryptographicException)
                {
                    // o repositório da máquina não existe nesta plataforma
                }
                finally
                {
                    // Close runs on both paths, including when Open failed on a platform that
                    // lacks that store.
                    store.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// Reopens the store recorded in the Certificate and looks the certificate up by
        /// thumbprint; validOnly false means expired or untrusted certificates are still returned.
        /// </summary>
        public X509Certificate2 Get(Certificate certificate)
        {
            var store = new X509Store(StoreName.My, certificate.Location);
            try
            {
                store.Open(OpenFlags.ReadOnly);
                var certs = store.Certificates.Find(X509FindType.FindByThumbprint, certificate.ThumbPrint, false);
                if (certs.Count == 0)
                {
                    // An empty match becomes an IntegradorException instead of an index error on
                    // certs[0].
                    throw new IntegradorException($"O certificado {certificate} não está instalado");
                }
                // When there are several matches, the first one found is returned.
                return certs[0];
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// Signs the whole document: the empty-URI reference covers the root element, and the
        /// enveloped transform keeps the Signature itself out of the digest. The result is the
        /// root's outer XML with the Signature appended as its last child.
        /// </summary>
        public string SignXML(string xml, X509Certificate2 certificate)
        {
            // PreserveWhitespace keeps the text that was digested the same as the text serialized
            // afterwards, so the signature still verifies.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xml);

            // GetRSAPrivateKey gives null for a certificate without an RSA private key, and
            // signing then fails in ComputeSignature.
            var signedXml = new SignedXml(doc) { SigningKey = certificate.GetRSAPrivateKey() };
            signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;

            var reference = new Reference(string.Empty) { DigestMethod = SignedXml.XmlDsigSHA256Url };
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            reference.AddTransform(new XmlDsigC14NTransform());
            signedXml.AddReference(reference);

            signedXml.KeyInfo = new KeyInfo();
            // The certificate itself goes into KeyInfo/X509Data, so a verifier can check the
            // signature with the embedded certificate.
            signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
            signedXml.ComputeSignature();

            // ImportNode is needed because GetXml builds the Signature element in a document of
            // its own.
            doc.DocumentElement.AppendChild(doc.ImportNode(signedXml.GetXml(), true));
            return doc.DocumentElement.OuterXml;
        }

        /// <summary>
        /// Runs three statements in one batch. The first unlinks any other certificate from the
        /// entity, the second updates this certificate's row, and the third inserts that row only
        /// when its Id is new. Afterwards only this row points at the entity, and repeating the
        /// call leaves the same state.
        /// </summary>
        public void RegistrarUtil(Certificate certificate, int entidade)
        {
            var sb = new StringBuilder();
            sb.AppendLine(@"
UPDATE TB_Certificate
   SET NR_ENTIDADE = NULL
 WHERE NR_ENTIDADE = @NR_ENTIDADE
   AND ID_CERTIFICATE <> @ID_CERTIFICATE;

UPDATE TB_Certificate
   SET DS_HOSTNAME   = @DS_HOSTNAME,
       DS_USERNAME   = @DS_USERNAME,
       DS_LABEL      = @DS_LABEL,
       IN_KIND       = @IN_KIND,
       IN_LOCATION   = @IN_LOCATION,
       DS_THUMBPRINT = @DS_THUMBPRINT,
       NR_ENTIDADE   = @NR_ENTIDADE
 WHERE ID_CERTIFICATE = @ID_CERTIFICATE;

INSERT INTO TB_Certificate (ID_CERTIFICATE, DS_HOSTNAME, DS_USERNAME, DS_LABEL, IN_KIND, IN_LOCATION, DS_THUMBPRINT, NR_ENTIDADE)
SELECT @ID_CERTIFICATE, @DS_HOSTNAME, @DS_USERNAME, @DS_LABEL, @IN_KIND, @IN_LOCATION, @DS_THUMBPRINT, @NR_ENTIDADE
 WHERE NOT EXISTS (SELECT 1 FROM TB_Certificate WHERE ID_CERTIFICATE = @ID_CERTIFICATE);
");
            // Values are passed as SqlParameters, and the enums are cast to int to fill the
            // IN_KIND and IN_LOCATION columns.
            _db.Database.ExecuteSqlRaw(sb.ToString(),
                new SqlParameter("ID_CERTIFICATE", certificate.Id),
                new SqlParameter("DS_HOSTNAME", certificate.HostName),
                new SqlParameter("DS_USERNAME", certificate.UserName),
                new SqlParameter("DS_LABEL", certificate.Label),
                new SqlParameter("IN_KIND", (int)certificate.Kind),
                new SqlParameter("IN_LOCATION", (int)certificate.Location),
                new SqlParameter("DS_THUMBPRINT", certificate.ThumbPrint),
                new SqlParameter("NR_ENTIDADE", entidade)
            );
            // The in-memory record takes the entity only after the SQL has run without throwing.
            certificate.Entidade = entidade;
        }

        public Certificate UltCertificadoUsado(int entidade)
        {
            var sb = new StringBuilder();
            sb.AppendLine("SELECT ID_CERTIFICATE, DS_HOSTNAME, DS_USERNAME, DS_LABEL, IN_KIND, IN_LOCATION, DS_THUMBPRINT, NR_ENTIDADE");
            sb.AppendLine("FROM TB_Certificate");
            sb.AppendLine("WHERE NR_ENTIDADE = @NR_ENTIDADE");

            // No matching row gives null; RegistrarUtil leaves at most one row linked to an
            // entity.
            return _db.Certificates.FromSqlRaw(sb.ToString(), new SqlParameter("NR_ENTIDADE", entidade)).FirstOrDefault();
        }
    }
}
