using System;
using System.Linq;
using System.Text;
using ESocial.Domain.Models;
using ESocial.Services;
using Xunit;

namespace ESocial.Tests
{
    /// <summary>
    /// Jobs 4, 6, 8 (without signing), 9 and the legacy TransmissaoService writes, on the SQL Server stand-in.
    /// </summary>
    public class DatabaseTests
    {
        /// <summary>
        /// Short aliases for the entity, year and month that TestEnvironment seeds, so the service
        /// filters match the seeded rows.
        /// </summary>
        private const int E = TestEnvironment.Entidade, X = TestEnvironment.Exercicio, M = TestEnvironment.MesRef;
        private const string Evento = TestEnvironment.Evento;

        [Fact]
        public void EntidadeService_lists_the_entities_of_the_view()
        {
            var env = TestEnvironment.Database();
            // Seed(0) creates no task instances but still yields the one entity the view lists.
            env.Seed(0);
            var entidade = Assert.Single(env.Entidades.Entidades);
            Assert.Equal("15-PM", entidade.ToString());
            // The tuple compares registration type 1, the seeded registration number and legal
            // nature 1031 (a decimal) in one assertion.
            Assert.Equal((1, TestEnvironment.Inscricao, 1031m), (entidade.TipoInscricao, entidade.NrInscricao, entidade.NaturezaJuridica));
        }

        [Fact]
        public void TarefaService_reads_updates_and_links_instances()
        {
            var env = TestEnvironment.Database();
            var ids = env.Seed(1);
            // Task 2 is the seeded transmission task, still waiting, whose parent is task 1.
            var transmissao = env.Tarefas.Get(2);
            Assert.True(transmissao.IsTransmissao && transmissao.IsAguardando);
            Assert.Equal(1, transmissao.TarefaPai);
            // An unknown task id gives null, not an exception.
            Assert.Null(env.Tarefas.Get(99));

            env.Tarefas.AtualizarStatus(transmissao, StatusTarefa.Processado);
            // Query returns each row as an object array, and the status column holds the enum's
            // integer value.
            Assert.Equal((int)StatusTarefa.Processado, env.Query("SELECT Tp_Status FROM Tarefa WHERE Id_Tarefa = 2")[0][0]);

            var instancia = env.Tarefas.GetInstancia(ids[0]);
            // The first seeded instance carries situation "DG" and points at eSocial_Arquivos row
            // 1000, which the transmission update below relies on.
            Assert.Equal(("DG", 1000L), (instancia.Situacao, instancia.ESocialIdArquivo));

            env.Tarefas.VincularLote(ids[0], 42);
            // VincularLote writes the batch id straight onto the instance row.
            Assert.Equal(42, env.Query("SELECT Id_Lote FROM InstanciaTarefa WHERE Id_InstanciaTarefa = @p0", ids[0])[0][0]);
        }

        [Fact]
        public void InstanciaTarefaService_lists_pending_saves_and_updates_transmission()
        {
            var env = TestEnvironment.Database();
            var ids = env.Seed(2);
            var pendentes = env.Instancias.PendentesAssinatura(E, X, M, Evento);
            // Both seeded instances are waiting for a signature in the seeded month and event.
            Assert.Equal(2, pendentes.Length);
            Assert.All(pendentes, i => Assert.Equal((StatusInstanciaTarefa.Aguardando, Evento, E), (i.Status, i.Evento, i.Entidade)));
            // Leaving out month and event still finds both instances. Moving to the next month
            // finds none.
            Assert.Equal(2, env.Instancias.PendentesAssinatura(E, X).Length);
            Assert.Empty(env.Instancias.PendentesAssinatura(E, X, M + 1));

            var item = pendentes[0];
            item.SignedXML = item.XML;
            item.SignAt = DateTime.Now;
            item.SignCertificate = new Certificate { Id = "C1" };
            item.ProfileAlias = "S12";
            item.XSDResult = Encoding.UTF8.GetBytes("{}");
            item.Status = StatusInstanciaTarefa.Integro;
            // After saving with status Integro, the first instance no longer appears as pending,
            // so only the second id remains.
            env.Instancias.Save(item);
            Assert.Equal(new[] { ids[1] }, env.Instancias.PendentesAssinatura(E, X, M, Evento).Select(i => i.Id));
            // Save persists the certificate id, and Integro is stored as 1.
            Assert.Equal(new object[] { "C1", 1 }, env.Query("SELECT ID_SIGNCERTIFICATE, Tp_Status FROM InstanciaTarefa WHERE Id_InstanciaTarefa = @p0", item.Id)[0]);

            // The update goes through the instance's file id to its eSocial_Arquivos row: Sucesso
            // is written as "SUC" together with the receipt number.
            env.Instancias.AtualizarStatusTransmissao(item.Id, StatusTransmissaoInstanciaTarefa.Sucesso, "1.1.0001");
            Assert.Equal(new object[] { "SUC", "1.1.0001" }, env.Query("SELECT Situacao, NumReciboEntrega FROM eSocial_Arquivos WHERE IdArquivo = 1000")[0]);
            // An instance id that does not exist raises IntegradorException instead of updating
            // nothing.
            Assert.Throws<IntegradorException>(() => env.Instancias.AtualizarStatusTransmissao(999, StatusTransmissaoInstanciaTarefa.Sucesso, null));
        }

        [Fact]
        public void Provisionar_groups_signed_instances_in_batches_of_at_most_50()
        {
            var env = TestEnvironment.Database();
            env.Seed(51, signed: true);

            var lotes = env.Lotes.Provisionar(env.Profile, E, X, M, Evento);

            // Seeding 51 signed instances yields one full batch of 50 and a remainder batch of 1,
            // in that order.
            Assert.Equal(new[] { 50, 1 }, lotes.Select(l => l.Itens.Count));
            // Every batch starts awaiting processing and carries the entity's registration type
            // and number.
            Assert.All(lotes, l => Assert.Equal((StatusLote.AguardandoProcessamento, 1, TestEnvironment.Inscricao), (l.Status, l.TipoInscricao, l.Inscricao)));
            var linked = env.Query("SELECT Id_Lote, COUNT(*) FROM InstanciaTarefa GROUP BY Id_Lote ORDER BY Id_Lote");
            // Grouping by batch shows exactly two groups, so no instance is left unlinked with a
            // null batch id.
            Assert.Equal(new[] { (lotes[0].Id, 50), (lotes[1].Id, 1) }, linked.Select(r => ((int)r[0], (int)r[1])));
            // A second call finds nothing to group, since every signed instance is already linked.
            Assert.Empty(env.Lotes.Provisionar(env.Profile, E, X, M, Evento));
        }

        [Fact]
        public void LoteService_lists_pending_batches_loads_items_and_changes_transmitter()
        {
            var env = TestEnvironment.Database();
            env.Seed(3, signed: true);
            env.Lotes.Provisionar(env.Profile, E, X, M, Evento);

            var semItens = Assert.Single(env.Lotes.Pendentes(E, X, M, Evento));
            // Without comItens the batch comes back with Itens left null.
            Assert.Null(semItens.Itens);
            // Passing -1 for entity and year still returns the batch, now loaded with its three
            // items.
            var comItens = Assert.Single(env.Lotes.Pendentes(-1, -1, M, Evento, comItens: true));
            Assert.Equal(3, comItens.Itens.Count);
            // Each item reports the seeded "DG" situation and transmission task 2.
            Assert.All(comItens.Itens, i => Assert.Equal(("DG", 2), (i.Situacao, i.TarefaTransmissao)));
            // A different event code filters the batch out.
            Assert.Empty(env.Lotes.Pendentes(E, X, M, "S-2200"));

            env.Lotes.CarregarItens(semItens);
            // Loading items later gives the same events, in the same order, as loading them with
            // the batch.
            Assert.Equal(comItens.Itens.Select(i => i.IdEvento), semItens.Itens.Select(i => i.IdEvento));

            env.Lotes.AlterarTransmissao(semItens, 2, "12345678901");
            // AlterarTransmissao rewrites the batch's registration type and number.
            Assert.Equal(new object[] { 2, "12345678901" }, env.Query("SELECT TP_INSCRICAO, NR_INSCRICAO FROM Lote")[0]);
        }

        [Fact]
        public void TransmissaoService_updates_batches_and_adds_protocols()
        {
            var env = TestEnvironment.Database();
            env.Seed(1, signed: true);
            var lote = env.Lotes.Provisionar(env.Profile, E, X, M, Evento)[0];
            lote.Status = StatusLote.Rejeitado;
            lote.CodResposta = 401;
            lote.DescricaoResposta = "Lote Incorreto";
            lote.Ocorrencias = new OcorrenciaLote { Itens = new() { new OcorrenciaLoteItem { IdEvento = "ID1", Codigo = 142 } } };

            env.Transmissao.Atualizar(lote);
            var row = env.Query("SELECT Tp_Status, Cd_CodResposta, Ds_Resposta, Bl_Ocorrencias FROM Lote")[0];
            // Rejeitado is stored as 4, next to the response code and text.
            Assert.Equal(new object[] { 4, 401, "Lote Incorreto" }, row.Take(3));
            // Occurrences are stored as JSON bytes, so the check looks for the serialized Codigo
            // property.
            Assert.Contains("\"Codigo\":142", Encoding.UTF8.GetString((byte[])row[3]));

            var protocolo = new ProtocoloLote { Lote = lote.Id, Tipo = TipoProtocoloLote.Consulta, XMLEnvio = new byte[] { 1 }, XMLResposta = new byte[] { 2 } };
            env.Transmissao.AdicionarProtocolo(protocolo);
            // A Consulta protocol is stored as type 1 and linked to the batch.
            Assert.Equal(new object[] { lote.Id, 1 }, env.Query("SELECT Id_Lote, Tp_ProtocoloLote FROM ProtocoloLote")[0]);

            protocolo.XMLResposta = null;
            var e = Assert.Throws<IntegradorException>(() => env.Transmissao.AdicionarProtocolo(protocolo));
            // With a null response body the insert fails, and the IntegradorException message
            // names the @BL_XMLResposta parameter.
            Assert.Contains("@BL_XMLResposta", e.Message);
        }
    }
}
