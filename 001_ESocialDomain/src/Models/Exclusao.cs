/*
 * Models removing events that were already sent. Tabela and Campo describe an event's table and
 * how each field is laid out through EstruturaCampo. ExclusaoLote gathers the worker events of one
 * entity and reference month and year. ConfirmarExclusao names a single event, CPF and receipt.
 */
using System.Collections.Generic;

namespace ESocial.Domain.Models {
    public class Tabela {
        public string Evento { get; set; }
        public string Nome { get; set; }
        public ICollection<Campo> Campos { get; set; }
    }

    public class Campo {
        public string Nome { get; set; }
        public EstruturaCampo Estrutura { get; set; }
    }

    public class ExclusaoLoteItem {
        public string CPF { get; set; }
        public string Nome { get; set; }
        public string NIS { get; set; }

        /// <summary>
        /// Type and description of the event being removed; Recibo holds the receipt that
        /// identifies it.
        /// </summary>
        public string EventoOriginal { get; set; }
        public string DescricaoEventoOriginal { get; set; }
        public string Recibo { get; set; }
    }

    public class ExclusaoLote {
        public int Entidade { get; set; }
        public int AnoRef { get; set; }
        public int MesRef { get; set; }
        public ICollection<ExclusaoLoteItem> Itens { get; set; }
    }

    public class ConfirmarExclusao {
        public string Evento { get; set; }
        public string CPF { get; set; }
        public string Recibo { get; set; }
    }
}
