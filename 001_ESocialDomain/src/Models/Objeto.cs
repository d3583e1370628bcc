/*
 * Stored object holding a name, an integer version and raw byte content; TipoObjeto has a single
 * kind, Layout, with value 0.
 */
namespace ESocial.Domain.Models {
    public class Objeto {
        public int Id { get; set; }
        public string Nome { get; set; }
        public TipoObjeto Tipo { get; set; }
        public int Versao { get; set; }
        public byte[] Conteudo { get; set; }
    }

    public enum TipoObjeto {
        Layout = 0
    }
}
