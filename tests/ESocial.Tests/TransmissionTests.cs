/*
 * Runs send and query jobs end to end on a fresh database for each test, built by
 * TestEnvironment.Database. Each test seeds signed events, provisions a lot and drives
 * EnvioLoteService.Enviar, and the first two then call ConsultaLoteService.Consultar on the
 * pending lot. Results are checked on the returned lot objects and by reading back the Lote,
 * ProtocoloLote, Tarefa and eSocial_Arquivos tables with Query.
 */
using System;
using System.Linq;
using System.Text;
using ESocial.Domain.Models;
using Xunit;

namespace ESocial.Tests
{
    /// <summary>
    /// Jobs 10 and 11 through the WCF clients, on the SQL Server and eSocial web-service stand-ins.
    /// </summary>
    public class TransmissionTests
    {
        /// <summary>
        /// Short aliases for the constants Seed writes, so calls match the seeded rows.
        /// </summary>
        private const int E = TestEnvironment.Entidade, X = TestEnvironment.Exercicio, M = TestEnvironment.MesRef;

        [Fact]
        public void Enviar_then_Consultar_stores_protocol_and_receipts()
        {
            var env = TestEnvironment.Database();
            env.Seed(2, signed: true);
            var certificate = env.CertificateDescriptor;
            // Provisionar returns a list, and the seeded data is expected to yield at least one
            // lot, the first of which is sent.
            var lote = env.Lotes.Provisionar(env.Profile, E, X, M, TestEnvironment.Evento)[0];

            env.Envio.Enviar(env.Profile, lote, certificate);

            Assert.Equal((StatusLote.ProcessadoSucesso, 201), (lote.Status, lote.CodResposta));
            Assert.NotNull(lote.Recepcao);
            Assert.Equal(lote.ProtocoloEnvio, env.Query("SELECT Ds_ProtocoloEnvio FROM Lote")[0][0]);
            // After sending, the lot has one ProtocoloLote row of type 0.
            Assert.Equal(new object[] { lote.Id, 0 }, env.Query("SELECT Id_Lote, Tp_ProtocoloLote FROM ProtocoloLote")[0]);
            Assert.Equal((int)StatusTarefa.Processado, env.Query("SELECT Tp_Status FROM Tarefa WHERE Id_Tarefa = @p0", lote.TarefaTransmissao)[0][0]);
            // A lot that was sent successfully cannot be marked for another send.
            Assert.Throws<Exception>(() => env.Envio.MarcarNovoEnvio(lote));

            // The lot is read again with its items. Assert.Single also checks that exactly one lot
            // is pending.
            var pendente = Assert.Single(env.Lotes.Pendentes(E, X, M, TestEnvironment.Evento, comItens: true));
            env.Consulta.Consultar(env.Profile, pendente, certificate);

            Assert.Equal(StatusLote.Armazenado, pendente.Status);
            Assert.Equal(2, pendente.Ocorrencias.TotalRecibos);
            var arquivos = env.Query("SELECT Situacao, NumReciboEntrega FROM eSocial_Arquivos ORDER BY IdArquivo");
            Assert.All(arquivos, a => Assert.Equal("SUC", a[0]));
            // Receipts must appear in the same order as the rows sorted by IdArquivo, which is the
            // order the events were seeded in.
            Assert.Equal(pendente.Ocorrencias.Itens.Select(o => o.NrRecibo), arquivos.Select(a => a[1]));
            // The comma join pairs every Lote row with every ProtocoloLote row, so with one lot a
            // count of 2 means the query added a second protocol row.
            Assert.Equal(new object[] { (int)StatusLote.Armazenado, 2 }, env.Query("SELECT Tp_Status, COUNT(*) FROM Lote, ProtocoloLote GROUP BY Tp_Status")[0]);
        }

        [Fact]
        public void Consultar_marks_an_event_tampered_after_signing_as_failed()
        {
            var env = TestEnvironment.Database();
            var ids = env.Seed(3, signed: true);
            var signed = (byte[])env.Query("SELECT Bl_SIGNEDXML FROM InstanciaTarefa WHERE Id_InstanciaTarefa = @p0", ids[1])[0][0];
            // The text is changed after signing, so the stored signature no longer matches the
            // content of the second event only.
            var tampered = Encoding.UTF8.GetString(signed).Replace("<procEmi>1</procEmi>", "<procEmi>2</procEmi>");
            env.Exec("UPDATE InstanciaTarefa SET Bl_SIGNEDXML = @p0 WHERE Id_InstanciaTarefa = @p1", Encoding.UTF8.GetBytes(tampered), ids[1]);
            var certificate = env.CertificateDescriptor;
            env.Envio.Enviar(env.Profile, env.Lotes.Provisionar(env.Profile, E, X, M, TestEnvironment.Evento)[0], certificate);

            var lote = env.Lotes.Pendentes(E, X, M, TestEnvironment.Evento, comItens: true)[0];
            env.Consulta.Consultar(env.Profile, lote, certificate);

            Assert.Equal(StatusLote.ParcialmenteArmazenado, lote.Status);
            var erro = Assert.Single(lote.Ocorrencias.Itens, o => o.IsErro);
            Assert.Equal(lote.Itens[1].IdEvento, erro.IdEvento);
            var arquivos = env.Query("SELECT Situacao, NumReciboEntrega FROM eSocial_Arquivos ORDER BY IdArquivo");
            // Only the tampered middle event fails. Its receipt column holds a single space, and
            // the others get receipts starting "1.1.".
            Assert.Equal(new[] { "SUC", "ERR", "SUC" }, arquivos.Select(a => (string)a[0]));
            Assert.Equal(" ", arquivos[1][1]);
            Assert.All(new[] { arquivos[0], arquivos[2] }, a => Assert.StartsWith("1.1.", (string)a[1]));
            // The transmission task still ends up processed when only part of the lot is stored.
            Assert.Equal((int)StatusTarefa.Processado, env.Query("SELECT Tp_Status FROM Tarefa WHERE Id_Tarefa = @p0", lote.TarefaTransmissao)[0][0]);
        }

        [Fact]
        public void Enviar_refuses_unknown_transmitter_and_envelopes_the_schema_rejects()
        {
            var env = TestEnvironment.Database();
            env.Seed(1, signed: true);
            var certificate = env.CertificateDescriptor;
            var lote = env.Lotes.Provisionar(env.Profile, E, X, M, TestEnvironment.Evento)[0];

            // The inscription type is checked before anything is sent, and the status and
            // description are set on the lot.
            lote.TipoInscricao = 3;
            env.Envio.Enviar(env.Profile, lote, certificate);
            Assert.Equal(StatusLote.ErroInterno, lote.Status);
            Assert.Equal("Tipo de inscrição do lote inválido para transmissão. Esperado 1 (PJ) ou 2 (PF)", lote.DescricaoResposta);

            lote.TipoInscricao = 2;
            // A valid type with a malformed inscription gets past that check and fails XSD
            // validation of the envelope.
            lote.Inscricao = "ABC";
            env.Envio.Enviar(env.Profile, lote, certificate);
            Assert.Equal(StatusLote.ErroInterno, lote.Status);
            Assert.StartsWith("Não foi possível validar o protocolo de envio com o XSD", lote.DescricaoResposta);
            Assert.Null(lote.ProtocoloEnvio);
            // After both failures no certificate or protocol rows exist, and the stored lot keeps
            // status 0 with no send protocol.
            Assert.Empty(env.Query("SELECT * FROM TB_Certificate"));
            Assert.Empty(env.Query("SELECT * FROM ProtocoloLote"));
            Assert.Equal(new object[] { 0, DBNull.Value }, env.Query("SELECT Tp_Status, Ds_ProtocoloEnvio FROM Lote")[0]);
        }

        [Fact]
        public void RemoteInfo_reads_the_served_versions()
        {
            // Database is needed because LocalConfig is only set there.
            var env = TestEnvironment.Database();
            var info = env.LocalConfig.RemoteInfo;
            Assert.False(string.IsNullOrEmpty(info.VersaoMinAssinador));
            Assert.False(string.IsNullOrEmpty(info.VersaoMinMsg));
        }
    }
}
