/*
 * Row naming a sent file by numeric id, entity, file name, sequence, situation text and worker
 * CPF.
 */
namespace ESocial.Domain.Models {
    public class Retificar {
        public long IdArquivo { get; set; }
        public string Entidade { get; set; }
        public string Arquivo { get; set; }
        public int Sequencial { get; set; }
        public string Situacao { get; set; }
        public string CPF_trabalhador { get; set; }
    }
}
