/*
 * Loads local settings from the "localConfig" configuration section once per service instance. It
 * replaces the connection string with its decrypted form, using the RSA private key of a
 * certificate that is looked up by thumbprint in the current user's personal store. The bound data
 * drives the environment flags and the endpoint from which RemoteInfo is fetched.
 */
using ESocial.Domain.Models;
using ESocial.Domain.Services;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ESocial.Services
{
    public class LocalConfigService : ILocalConfigService
    {
        private readonly IConfiguration _configuration;


        public LocalConfigService(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        private LocalConfigData Data_;
        /// <summary>
        /// Lazy: the first call binds and decrypts, and later calls return the same object.
        /// </summary>
        public LocalConfigData GetData()
        {
            if (Data_ == null)
            {
                Data_ = new LocalConfigData();

                Decrypt(Data_);
                return Data_;
            }

            return Data_;
        }

        private void Decrypt(LocalConfigData data)
        {
            // Binding runs first, because Thumbprint and the encrypted ConnectionString come from
            // this section.
            _configuration.GetSection("localConfig").Bind(data);

            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            try
            {
                store.Open(OpenFlags.ReadOnly);

                // validOnly is false, so expired or untrusted certificates still match. Only the
                // first match is used.
                var certs = store.Certificates.Find(X509FindType.FindByThumbprint, data.Thumbprint, false);
                if (certs.Count == 0)
                {
                    throw new Exception($"O certificado do aplicativo {data.Thumbprint} não está instalado");
                }
                var certificado = certs[0];
                if (!certificado.HasPrivateKey)
                {
                    throw new Exception($"O certificado {certificado.FriendlyName} não possui chave privada");
                }
                try
                {
                    // ConnectionString must be Base64 of RSA-OAEP-SHA1 ciphertext. Any failure in
                    // decoding or decryption is replaced by a generic exception, and the
                    // underlying exception is not kept.
                    var encryptedText = Convert.FromBase64String(data.ConnectionString);
                    byte[] rsaDecryptedText = certificado.GetRSAPrivateKey().Decrypt(encryptedText, RSAEncryptionPadding.OaepSHA1);
                    data.ConnectionString = System.Text.Encoding.UTF8.GetString(rsaDecryptedText);
                }
                catch
                {
                    throw new Exception($"Não foi possível utilizar o certificado digital {certificado.FriendlyName} para carregar as informações locais");
                }
            }
            finally
            {
                // Runs even when one of the exceptions above is thrown, so the store is always
                // closed.
                store.Close();
            }
        }

        public bool IsProducao
        {
            get
            {
                // True only when the bound Ambiente equals 1; IsProducaoRestrita checks for 2.
                return this.GetData().Ambiente.Equals(1);
            }
        }

        public bool IsProducaoRestrita
        {
            get
            {
                return this.GetData().Ambiente.Equals(2);
            }
        }

        /// <summary>
        /// Reports the version of the process's entry assembly, not of this library.
        /// </summary>
        public Version CurrentVersion => Assembly.GetEntryAssembly().GetName().Version;

        public Info RemoteInfo
        {
            get
            {
                using (var client = new HttpClient())
                {
                    // Every read creates an HttpClient, sends a blocking GET to ESocialWebEP and
                    // deserializes the JSON body into Info.
                    return JsonConvert.DeserializeObject<Info>(client.GetStringAsync(GetData().ESocialWebEP).Result);
                }
            }
        }
    }
}
