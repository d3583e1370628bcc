/*
 * Machine-local settings: environment number, certificate thumbprint, connection string and web
 * endpoint.
 */
namespace ESocial.Domain.Models {
    public class LocalConfigData {
        public int Ambiente { get; set; }
        public string Thumbprint { get; set; }
        public string ConnectionString { get; set; }
        public string ESocialWebEP { get; set; }
    }
}
