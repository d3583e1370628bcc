/*
 * Describes a signing certificate by host, user, store location and thumbprint, and links it to
 * the task instances it signed and optionally to an entity code.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace ESocial.Domain.Models {
    public class Certificate {
        public string Id { get; set; }
        public string HostName { get; set; }
        public string UserName { get; set; }
        public string ThumbPrint { get; set; }
        public string Label { get; set; }
        public Kind Kind { get; set; }
        public StoreLocation Location { get; set; }
        public ICollection<InstanciaTarefa> InstanciaTarefas { get; set; }
        public int? Entidade { get; set; }
        /// <summary>
        /// For example, kind A3 in LocalMachine with thumbprint AB12 and label Token gives "A3/PC
        /// AB12 Token"; any store other than CurrentUser or LocalMachine prints "?".
        /// </summary>
        public override string ToString() => $"{Kind}/{(Location == StoreLocation.CurrentUser ? "Usu" : Location == StoreLocation.LocalMachine ? "PC" : "?")} {ThumbPrint} {Label}";
    }
}
