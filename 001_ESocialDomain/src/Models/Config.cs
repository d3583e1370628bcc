/*
 * Serializable client id, schema domain and the directories for event and package XSDs and for
 * generated XML.
 */
using System;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.IO;

namespace ESocial.Domain.Models {
    [Serializable]
    public class Config {
        public string ClientId { get; set; }
        public string DirXSDEvento { get; set; }
        public string DirXSDPacoteCom { get; set; }
        public string DirXML { get; set; }
        /// <summary>
        /// Both paths are recomputed on every read from DirXML, so DirXML must be set, because
        /// Path.Combine throws on null.
        /// </summary>
        public string DirXMLEvento => Path.Combine(DirXML, "Eventos");
        public string DirXMLLote => Path.Combine(DirXML, "Lotes");
        public string SchemaDomain { get; set; }
    }
}
