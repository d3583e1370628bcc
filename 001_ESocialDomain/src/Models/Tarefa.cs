/*
 * A generation task for one entity, exercise and event, with a type and a status. Derived flags
 * tell which next step is allowed: a processed Previsao allows collecting, a processed collection
 * allows a remittance, and a processed remittance allows transmission. It also records the
 * reference month and year, operation type, log number range and instance count.
 */
using System;

namespace ESocial.Domain.Models {
    public class Tarefa {
        public int Id { get; set; }
        public int Exercicio { get; set; }
        public int Entidade { get; set; }

        public int TarefaPai { get; set; }

        /// <summary>
        /// A TarefaPai of 0 means the task has no parent.
        /// </summary>
        public bool IsPrincipal => TarefaPai == 0;

        public int Sequencia { get; set; }
        public string Evento { get; set; }
        public TipoTarefa Tipo { get; set; }
        public StatusTarefa Status { get; set; }
        public bool IsPrevisao => Tipo == TipoTarefa.Previsao;
        public bool IsColeta => Tipo == TipoTarefa.ColetarDados;
        public bool IsRemessa => Tipo == TipoTarefa.Remessa;
        public bool IsTransmissao => Tipo == TipoTarefa.Transmissao;
        public bool IsPermiteColetar => IsPrevisao && IsProcessado;
        public bool IsPermiteRemessa => IsColeta && IsProcessado;
        public bool IsPermiteTransmissao => IsRemessa && IsProcessado;

        public bool IsAguardando => Status == StatusTarefa.Aguardando;
        public bool IsProcessado => Status == StatusTarefa.Processado;
        public bool IsComprometida => Status == StatusTarefa.Comprometida;
        public bool IsDescartado => Status == StatusTarefa.Descartado;
        public bool IsErro => Status == StatusTarefa.Erro;
        public bool IsPublicada => Status == StatusTarefa.Publicada;
        /// <summary>
        /// Discarding is blocked only for Comprometida or Publicada tasks; Erro and Processado
        /// tasks can still be discarded.
        /// </summary>
        public bool IsPermiteDescarte => !IsComprometida && !IsPublicada;

        public int MesRef { get; set; }
        public int AnoRef { get; set; }
        /// <summary>
        /// First day of the reference month. It throws ArgumentOutOfRangeException unless MesRef is
        /// 1-12 and AnoRef is 1-9999, which includes the default zeros.
        /// </summary>
        public DateTime DataRef => new DateTime(AnoRef, MesRef, 1);

        /// <summary>
        /// The month is not zero-padded, so MesRef 3 prints as 3/ followed by the year.
        /// </summary>
        public string Referencia => $"{MesRef}/{AnoRef}";

        public DateTime Data { get; set; }

        public TipoOperacao ESocialTipoOperacao { get; set; }
        public long ESocialNumLogInicial { get; set; }
        public long ESocialNumLogFinal { get; set; }
        public string Log { get; set; }
        public int TotalInstancias { get; set; }

        public override string ToString() => $"{Evento} - {Tipo}";
    }
}
