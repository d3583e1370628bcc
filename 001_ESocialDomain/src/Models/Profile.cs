/*
 * Named profile that picks the layout file, the XSD, config and log locations, the schema domain
 * and the target schema. It also holds the namespace and schema file for the send and query
 * transmission messages. ToString prints Alias-Label.
 */
namespace ESocial.Domain.Models {
    public class Profile {
        public string Alias { get; set; }
        public string Label { get; set; }
        public string LayoutFileName { get; set; }
        public string XSDEventosDir { get; set; }
        public string XSDPacoteComDir { get; set; }
        public string SchemaDomain { get; set; }
        public string ConfigFileName { get; set; }
        public string XSDPath { get; set; }
        public string LogPath { get; set; }
        public string TargetSchema { get; set; }

        public string TransmissaoEnvioNameSpace { get; set; }
        public string TransmissaoEnvioSchemaFileName { get; set; }

        public string TransmissaoConsultaNameSpace { get; set; }
        public string TransmissaoConsultaSchemaFileName { get; set; }

        public override string ToString() => Alias + "-" + Label;
    }
}
