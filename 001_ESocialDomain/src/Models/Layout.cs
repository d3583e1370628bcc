/*
 * Describes an event layout as an XML-serializable tree. A Layout lists Evento entries, and each
 * Evento has a periodicity subtype and a root TabelaTag whose Tags nest sub-groups, tables,
 * elements, attributes and literals. Record tags map to a repository table and field through
 * TabelaRepositorio and FieldName. Ocorrencia and the Is* properties decide whether a tag is
 * mapped, required, a collection or conditional. Each node's ToString builds a one-line summary.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ESocial.Domain.Models {
    /// <summary>
    /// XmlSerializer handles only the subclasses it has been told about, so these attributes
    /// register every concrete periodicity and Tag subtype. That lets base-typed members such as
    /// Periodicidade and the Tags lists round-trip. Any new subtype needs its own XmlInclude.
    /// </summary>
    [XmlInclude(typeof(Evento))]
    [XmlInclude(typeof(InicialPeriodicidadeEvento))]
    [XmlInclude(typeof(OcorrenciaPeriodicidadeEvento))]
    [XmlInclude(typeof(PeriodicoPeriodicidadeEvento))]
    [XmlInclude(typeof(Ocorrencia))]
    [XmlInclude(typeof(LiteralTag))]
    [XmlInclude(typeof(AtributoTag))]
    [XmlInclude(typeof(ElementoTag))]
    [XmlInclude(typeof(SubGrupoTag))]
    [XmlInclude(typeof(TabelaTag))]
    public class Layout {
        public string Versao { get; set; }
        public DateTime Publicacao { get; set; }
        public string DirXSDOperacoes { get; set; }
        public string DirXSDEventos { get; set; }
        public List<Evento> Eventos { get; set; }
    }

    /// <summary>
    /// Carries no data; the concrete subtype alone tells which periodicity applies.
    /// </summary>
    public abstract class PeriodicidadeEvento { }

    public class InicialPeriodicidadeEvento : PeriodicidadeEvento {
    }

    public class OcorrenciaPeriodicidadeEvento : PeriodicidadeEvento {
        /// <summary>
        /// All three operations default to allowed unless deserialized values set them otherwise.
        /// </summary>
        public bool Insercao { get; set; } = true;
        public bool Atualizacao { get; set; } = true;
        public bool Exclusao { get; set; } = true;
    }

    public class PeriodicoPeriodicidadeEvento : PeriodicidadeEvento {
        public int ProrrogacaoDias { get; set; }
    }

    public class Evento {
        public string Identificador { get; set; }
        public string Descricao { get; set; }
        public bool Ativo { get; set; }

        public PeriodicidadeEvento Periodicidade { get; set; }

        [XmlIgnore]
        public Version Versao { get; set; }
        /// <summary>
        /// Version has no read/write properties for XmlSerializer, so Versao travels as its text, e.g. "1.2.0".
        /// </summary>
        [XmlElement("Versao")]
        public string VersaoTexto { get => Versao?.ToString(); set => Versao = string.IsNullOrEmpty(value) ? null : Version.Parse(value); }
        public string SchemaName { get; set; }
        public TabelaTag Grupo { get; set; }
        public TipoEvento Tipo { get; set; }
        public bool RetornoMultiplo { get; set; } // indica que o retorno consolidado de tarefas será uma lista ao invés de um simples registro.
        public bool IsRetornoSimples => !RetornoMultiplo;

        public bool ExclusaoLote { get; set; }

        public override string ToString() => $"{Identificador}-{Descricao}";
    }

    public enum TipoEvento {
        //iniciais;
        Inicial = 0,
        //periodicos;
        Periodico = 1,
        ////// ocasionais/tabelas- ocasionais de segurança - para remuneração do trab - movimentação tpa
        NaoPeriodico = 2
    }

    public class Ocorrencia {
        public int Minima { get; set; }
        public int Maxima { get; set; }
        /// <summary>
        /// Maxima 1 means a single occurrence and above 1 a collection; 0 or less is neither.
        /// Minima above 0 makes the tag required, so 0-5 is an optional collection.
        /// </summary>
        public bool IsSimples => Maxima == 1;
        public bool IsColecao => Maxima > 1;
        public bool IsObrigatorio => Minima > 0;

        public override string ToString() => $"{Minima}-{Maxima}";
    }

    public abstract class Tag {
        public abstract string Descricao { get; }

        public string Nome { get; set; }

        public Ocorrencia Ocorrencia { get; set; }

        public string Help { get; set; }

        /// <summary>
        /// For example, an ElementoTag named x occurring 1-1 prints (ElementoTag) "x", 1-1; a null
        /// Ocorrencia leaves the text after the comma empty.
        /// </summary>
        public override string ToString() => $"({GetType().Name}) \"{Nome}\", {Ocorrencia}";
    }

    public class LiteralTag : Tag {
        public override string Descricao => "Literal";
        public string Valor { get; set; }
    }

    public abstract class RegistroTag : Tag {
        public string TabelaRepositorio { get; set; }
        public string FieldName { get; set; }
        /// <summary>
        /// Virtual so TabelaTag can add conditions; at this level a tag counts as mapped once
        /// FieldName is set.
        /// </summary>
        public virtual bool IsMapeado => !string.IsNullOrEmpty(FieldName);
        public bool IsTabelaEspecificada => !string.IsNullOrEmpty(TabelaRepositorio);
        public bool IsCampoEspecificado => !string.IsNullOrEmpty(FieldName);
    }

    public class AtributoTag : RegistroTag {
        public override string Descricao => "Atributo";
    }

    public class ElementoTag : RegistroTag {
        public override string Descricao => "Elemento";
    }

    public abstract class AgrupamentoTag : RegistroTag {
        public List<Tag> Tags { get; set; }
        public bool Condicionar { get; set; }
        public string Condicao { get; set; }
        public bool IsCondicional => !string.IsNullOrEmpty(Condicao);

        /// <summary>
        /// Appends the condition only when Condicao is non-empty, then always the child count, so
        /// Tags must not be null.
        /// </summary>
        public override string ToString() {
            string result = base.ToString();
            if (IsCondicional) {
                result += $", Condicional : \"{Condicao}\"";
            }
            result += $", Sub Tags: {Tags.Count}";
            return result;
        }
    }

    public class SubGrupoTag : AgrupamentoTag {
        public override string Descricao => "Sub Grupo";
    }

    public class TabelaTag : AgrupamentoTag {
        public string USPGeracao { get; set; }
        public bool Raiz { get; set; }
        public override string Descricao => Raiz ? "Tabela (Raiz)" : "Tabela";
        /// <summary>
        /// Needs both FieldName and TabelaRepositorio, and a root table also needs USPGeracao. Raiz
        /// true with those two set but an empty USPGeracao is not mapped; the same tag with Raiz
        /// false is.
        /// </summary>
        public override bool IsMapeado => base.IsMapeado && (!Raiz || !string.IsNullOrEmpty(USPGeracao)) && !string.IsNullOrEmpty(TabelaRepositorio);
        public bool Virtual { get; set; }
        public bool IsConcreta => !Virtual;
        public string ParentRelation { get; set; }

        /// <summary>
        /// Adds the Virtual and Raiz markers when set, then always the repository table, which
        /// prints empty if unset.
        /// </summary>
        public override string ToString() {
            string result = base.ToString();
            if (Virtual)
                result += ", Virtual";
            if (Raiz)
                result += ", Raiz";
            result += $", Tabela: {TabelaRepositorio}";
            return result;
        }
    }
}
