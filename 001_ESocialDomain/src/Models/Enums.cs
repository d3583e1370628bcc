/*
 * Status and kind enumerations shared by the models. Each member has an explicit integer, so
 * reordering or inserting members leaves existing values unchanged.
 */
namespace ESocial.Domain.Models {
    public enum Ambiente {
        Producao = 0,
        Homologacao = 1
    }

    public enum EstruturaCampo {
        Nenhum = 0,
        TagCrescente = 1,
        Atributo = 2,
        TagDecrecente = 3
    }

    public enum IndRetif {
        Original = 0,
        Retificacao = 1
    }

    public enum Kind {
        A1 = 0,
        A3 = 1
    }

    /// <summary>
    /// Validation result of a task instance; IsPermiteAssinar allows signing only while Aguardando.
    /// </summary>
    public enum StatusInstanciaTarefa {
        Aguardando = 0,
        Integro = 1,
        IntegroAlertas = 2,
        Inconsistente = 3
    }

    /// <summary>
    /// Stored in ItemLote.Situacao as the codes SUC, ERR and DG.
    /// </summary>
    public enum StatusItemLote {
        DadosGerados = 0,
        Sucesso = 1,
        Erro = 2
    }

    /// <summary>
    /// IsPendenteEnvio covers AguardandoProcessamento; IsPendenteConsulta covers both processed
    /// states and NaFila.
    /// </summary>
    public enum StatusLote {
        AguardandoProcessamento = 0,
        ProcessadoSucesso = 1,
        ProcessadoAdvertencia = 2,
        NaoProcessadoIndisponibilidade = 3,
        Rejeitado = 4,
        Armazenado = 5,
        ParcialmenteArmazenado = 6,
        Inconsistente = 7,
        NaFila = 8,
        ErroInterno = 9
    }

    public enum StatusTarefa {
        Aguardando = 0,
        Processado = 1,
        Comprometida = 2,
        Descartado = 3,
        Erro = 4,
        Publicada = 5
    }

    /// <summary>
    /// Stored in InstanciaTarefa.Situacao as DG, SUC and ERR.
    /// </summary>
    public enum StatusTransmissaoInstanciaTarefa {
        DadosGerados = 0,
        Sucesso = 1,
        Falha = 2
    }

    public enum TipoOcorrenciaLoteItem {
        Erro = 0,
        Advertencia = 1,
        NotificacaoRecibo = 2
    }

    public enum TipoOperacao {
        Nenhum = 0,
        InclusaoAlteracao = 1,
        Exclusao = 2
    }

    public enum TipoProtocoloLote {
        EnvioLote = 0,
        Consulta = 1
    }

    /// <summary>
    /// The first four members form the chain Previsao, ColetarDados, Remessa, Transmissao that
    /// Tarefa's IsPermite* properties check.
    /// </summary>
    public enum TipoTarefa {
        Previsao = 0,
        ColetarDados = 1,
        Remessa = 2,
        Transmissao = 3,
        Aguardando = 4,
        Processado = 5,
        ProcessadoAdventencia = 6,
        Falha = 7
    }
}
