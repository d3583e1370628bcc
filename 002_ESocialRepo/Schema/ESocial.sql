-- SQL Server schema of the tables and the view that ESocial.Repo maps and the services read and write.
-- Column names follow the mappings in src/Pritenor and the SQL of the services. Batches are split by GO.

CREATE TABLE Entidade (
    Codigo               INT            NOT NULL PRIMARY KEY,
    Sigla                NVARCHAR(20)   NOT NULL,
    RazaoSocial          NVARCHAR(150)  NOT NULL,
    TipoInscricao        INT            NOT NULL,
    Inscricao            NVARCHAR(14)   NOT NULL,
    NaturezaJuridica     DECIMAL(4, 0)  NOT NULL,
    EntidadeTransmissora INT            NOT NULL
);

CREATE TABLE Tarefa (
    Id_Tarefa               INT IDENTITY(1, 1) PRIMARY KEY,
    Nr_Exercicio            INT            NOT NULL,
    Id_Entidade             INT            NOT NULL,
    Id_TarefaPai            INT            NOT NULL DEFAULT 0,
    Nr_Sequencia            INT            NOT NULL DEFAULT 0,
    Id_Evento               NVARCHAR(10)   NOT NULL,
    Tp_Tarefa               INT            NOT NULL,
    Tp_Status               INT            NOT NULL,
    Nr_MesRef               INT            NOT NULL,
    Nr_AnoRef               INT            NOT NULL,
    Dt_Data                 DATETIME       NOT NULL,
    Nr_ESocialTipoOperacao  INT            NOT NULL DEFAULT 0,
    Nr_ESocialNumLogInicial BIGINT         NOT NULL DEFAULT 0,
    Nr_ESocialNumLogFinal   BIGINT         NOT NULL DEFAULT 0,
    Ds_Log                  NVARCHAR(MAX)  NULL,
    Nr_TotalInstancia       INT            NOT NULL DEFAULT 0,
    DS_ProfileAlias         NVARCHAR(50)   NULL
);

CREATE TABLE eSocial_Arquivos (
    IdArquivo        BIGINT        NOT NULL PRIMARY KEY,
    Entidade         INT           NOT NULL,
    Situacao         NVARCHAR(3)   NOT NULL,
    NumReciboEntrega NVARCHAR(40)  NULL
);

CREATE TABLE esocial_cabecalho (
    idArquivo BIGINT        NOT NULL PRIMARY KEY,
    Tag2_Pai  NVARCHAR(60)  NULL
);

CREATE TABLE TB_Certificate (
    ID_CERTIFICATE NVARCHAR(250) NOT NULL PRIMARY KEY,
    DS_HOSTNAME    NVARCHAR(60)  NOT NULL,
    DS_USERNAME    NVARCHAR(60)  NOT NULL,
    DS_LABEL       NVARCHAR(250) NOT NULL,
    IN_KIND        INT           NOT NULL,
    IN_LOCATION    INT           NOT NULL,
    DS_THUMBPRINT  NVARCHAR(200) NOT NULL,
    NR_ENTIDADE    INT           NULL
);

CREATE TABLE Lote (
    Id_Lote               INT IDENTITY(1, 1) PRIMARY KEY,
    Id_Entidade           INT            NOT NULL,
    Nr_Exercicio          INT            NOT NULL,
    Nr_MesRef             INT            NULL,
    Id_TarefaRemessa      INT            NOT NULL,
    Id_TarefaTransmissao  INT            NOT NULL,
    Id_Evento             NVARCHAR(10)   NOT NULL,
    Tp_Status             INT            NOT NULL,
    Cd_CodResposta        INT            NULL,
    Ds_Resposta           NVARCHAR(MAX)  NULL,
    Dt_Recepcao           DATETIME       NULL,
    Ds_VersaoAppRecepcao  NVARCHAR(40)   NULL,
    Ds_ProtocoloEnvio     NVARCHAR(60)   NULL,
    ID_SENDCERTIFICATE    NVARCHAR(250)  NULL,
    ID_RECEIVECERTIFICATE NVARCHAR(250)  NULL,
    TP_INSCRICAO          INT            NULL,
    NR_INSCRICAO          NVARCHAR(14)   NULL,
    Bl_Ocorrencias        VARBINARY(MAX) NULL
);

CREATE TABLE ProtocoloLote (
    Id_ProtocoloLote INT IDENTITY(1, 1) PRIMARY KEY,
    Id_Lote          INT            NOT NULL,
    Tp_ProtocoloLote INT            NOT NULL,
    BL_XMLEnvio      VARBINARY(MAX) NULL,
    BL_XMLResposta   VARBINARY(MAX) NULL
);

CREATE TABLE InstanciaTarefa (
    Id_InstanciaTarefa  INT IDENTITY(1, 1) PRIMARY KEY,
    Id_Tarefa           INT            NOT NULL,
    Cd_IdEvento         NVARCHAR(40)   NOT NULL,
    Tp_Status           INT            NOT NULL DEFAULT 0,
    Bl_XML              VARBINARY(MAX) NULL,
    Bl_SIGNEDXML        VARBINARY(MAX) NULL,
    BL_VALIDACAO        VARBINARY(MAX) NULL,
    Nr_ESocialIdArquivo BIGINT         NOT NULL,
    Ds_Log              NVARCHAR(1000) NULL,
    DT_SIGNAT           DATETIME       NULL,
    ID_SIGNCERTIFICATE  NVARCHAR(250)  NULL,
    DS_ProfileAlias     NVARCHAR(50)   NULL,
    Id_Lote             INT            NULL
);
GO
CREATE VIEW VW_Entidade AS
SELECT Codigo AS codigo, Sigla, RazaoSocial, TipoInscricao, Inscricao, NaturezaJuridica, EntidadeTransmissora
  FROM Entidade;
GO
