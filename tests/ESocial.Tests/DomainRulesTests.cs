/*
 * Exercises domain rules that need no database. These cover profile and environment selection on
 * the static Handler, code-to-description tables, cutting a registration number to its root,
 * case-insensitive event lookup on Env, and the state rules of Tarefa, InstanciaTarefa, ItemLote,
 * Lote and OcorrenciaLote. Status codes are checked both ways, from the stored Situacao text to
 * the enum and back. Some tests assign static Handler and Env members, so they rely on the serial
 * test run set for the assembly.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using ESocial.Domain.Models;
using ESocial.Services;
using Xunit;

namespace ESocial.Tests
{
    public class DomainRulesTests
    {
        [Fact]
        public void Handler_selects_profiles_environment_and_describes_codes()
        {
            // Called only for its setup of Handler, whose profile list is then extended with a
            // second profile.
            TestEnvironment.Unit();
            var other = new Profile { Alias = "X", Label = "Outro" };
            Handler.Profiles = Handler.Profiles.Append(other).ToArray();

            Handler.SelectProfileBylabel("Outro");
            Assert.Equal("X", Handler.CurrentProfileAlias);
            // A label that matches no profile leaves the current selection unchanged.
            Handler.SelectProfileBylabel("nenhum");
            Assert.Equal("X", Handler.CurrentProfileAlias);

            // Ambiente 1 means production and 2 means restricted production. Any other value, such
            // as 0, has an empty description.
            Handler.Ambiente = 1;
            Assert.True(Handler.IsProducao && !Handler.IsProducaoRestrita);
            Assert.Equal("Produção", Env.DescricaoAmbiente);
            Handler.Ambiente = 2;
            Assert.True(Handler.IsProducaoRestrita && !Handler.IsProducao);
            Assert.Equal("Produção Restrita (Testes)", Env.DescricaoAmbiente);
            Handler.Ambiente = 0;
            Assert.Equal(string.Empty, Env.DescricaoAmbiente);

            // CodigoResposta yields code/text pairs, from which code 201 is picked.
            Assert.Equal("Lote Processado com Sucesso.", Handler.CodigoResposta().Single(c => c.Key == 201).Value);
            Assert.Equal("Processado com sucesso", Handler.GetDescricao(StatusLote.ProcessadoSucesso));
            // NaFila has no description in GetDescricao and gives an empty string.
            Assert.Equal(string.Empty, Handler.GetDescricao(StatusLote.NaFila));
            // Only "err" maps to Falha here. An unlisted code such as "x" falls back to
            // DadosGerados, unlike InstanciaTarefa below, where "XYZ" reads as Falha.
            Assert.Equal(StatusTransmissaoInstanciaTarefa.Falha, Handler.DEL_GetStatusTransmissao("err"));
            Assert.Equal(StatusTransmissaoInstanciaTarefa.DadosGerados, Handler.DEL_GetStatusTransmissao("x"));
            Assert.Equal("1", Handler.DEL_GetIdTipoEvento(TipoEvento.Inicial));
        }

        [Fact]
        public void GetNrInscricao_cuts_the_root_and_pads_with_zeros()
        {
            var entidade = new Entidade { NrInscricao = "12345678000199" };
            // From "12345678000199" the root keeps the first 8 digits, "12345678". Padding
            // restores 14 characters with zeros, "12345678000000", and without padding the 8-digit
            // root is returned.
            Assert.Equal("12345678000000", Handler.GetNrInscricao(entidade, somenteRaiz: true));
            Assert.Equal("12345678", Handler.GetNrInscricao(entidade, somenteRaiz: true, preencherZero: false));
            // With false, EnvioLoteService returns the full number unchanged.
            Assert.Equal("12345678000199", EnvioLoteService.GetNrInscricao("12345678000199", false));
        }

        [Fact]
        public void Env_finds_events_ignoring_case_and_knows_the_session()
        {
            Env.Layout = new Layout { Eventos = new List<Evento> { new Evento { Identificador = "S-1000" } } };
            // Lookup ignores case: "s-1000" finds the event stored as "S-1000", and an absent code
            // gives null.
            Assert.NotNull(Env.GetEvento("s-1000"));
            Assert.Null(Env.GetEvento("S-2200"));
            Assert.True(Env.SessaoInformada);
        }

        [Fact]
        public void Tarefa_allows_each_step_only_after_the_previous_one_is_processed()
        {
            var tarefa = new Tarefa { Tipo = TipoTarefa.Remessa, Status = StatusTarefa.Processado, MesRef = 3, AnoRef = 2026 };
            // A processed Remessa task allows transmission only, not another Remessa or a Coletar
            // step.
            Assert.True(tarefa.IsPermiteTransmissao);
            Assert.False(tarefa.IsPermiteRemessa || tarefa.IsPermiteColetar);
            Assert.True(tarefa.IsPrincipal && tarefa.IsPermiteDescarte);
            // Referencia joins month and year as "3/2026".
            Assert.Equal("3/2026", tarefa.Referencia);

            tarefa.Status = StatusTarefa.Comprometida;
            // Once the task is Comprometida, both transmission and discard are refused.
            Assert.False(tarefa.IsPermiteTransmissao || tarefa.IsPermiteDescarte);
            // DataRef on a task with no reference month or year set throws
            // ArgumentOutOfRangeException.
            Assert.Throws<System.ArgumentOutOfRangeException>(() => new Tarefa().DataRef);
        }

        [Fact]
        public void Transmission_status_codes_round_trip_through_Situacao()
        {
            var instancia = new InstanciaTarefa { Situacao = " dg " };
            // Situacao is matched after trimming and without regard to case, so " dg " counts as
            // generated data.
            Assert.True(instancia.IsDadosGerados);
            instancia.StatusTransmissao = StatusTransmissaoInstanciaTarefa.Sucesso;
            // Setting the enum writes the three-letter code back into Situacao: Sucesso becomes
            // "SUC" and Falha becomes "ERR".
            Assert.Equal("SUC", instancia.Situacao);
            Assert.True(instancia.IsTransmitido);
            instancia.StatusTransmissao = StatusTransmissaoInstanciaTarefa.Falha;
            Assert.Equal("ERR", instancia.Situacao);
            instancia.Situacao = "XYZ";
            // An unknown code reads back as Falha.
            Assert.Equal(StatusTransmissaoInstanciaTarefa.Falha, instancia.StatusTransmissao);

            var item = new ItemLote { Situacao = "err" };
            // ItemLote follows the same code rules: "err" reads as Erro and "DG " as DadosGerados.
            Assert.Equal(StatusItemLote.Erro, item.Status);
            item.Situacao = "DG ";
            Assert.Equal(StatusItemLote.DadosGerados, item.Status);
            item.Status = StatusItemLote.Sucesso;
            Assert.Equal("SUC", item.Situacao);
        }

        [Fact]
        public void Batch_rules_pending_states_resend_and_occurrence_totals()
        {
            var lote = new Lote { Id = 7, Status = StatusLote.AguardandoProcessamento };
            // Only AguardandoProcessamento is pending dispatch. NaFila is pending a status query
            // instead.
            Assert.True(lote.IsPendenteEnvio() && !lote.IsPendenteConsulta());
            lote.Status = StatusLote.NaFila;
            Assert.True(lote.IsPendenteConsulta() && !lote.IsPendenteEnvio());
            lote.Status = StatusLote.ProcessadoAdvertencia;
            // ProcessadoAdvertencia counts as processed yet is still pending a query, and it does
            // not allow a resend.
            Assert.True(lote.IsProcessado && lote.IsPendenteConsulta());
            Assert.False(lote.IsPermiteReenvio());
            // With Itens unset, ToString ends after "itens ".
            Assert.Equal("7, itens ", lote.ToString());
            Assert.Equal("Processado com advertência", lote.Status.ToDescription());
            // An undefined status value falls back to the "Aguardando processamento" description.
            Assert.Equal("Aguardando processamento", ((StatusLote)99).ToDescription());

            var ocorrencias = new OcorrenciaLote
            {
                Itens = new List<OcorrenciaLoteItem>
                {
                    new OcorrenciaLoteItem { Tipo = TipoOcorrenciaLoteItem.Erro },
                    new OcorrenciaLoteItem { Tipo = TipoOcorrenciaLoteItem.NotificacaoRecibo, NrRecibo = "1" },
                    new OcorrenciaLoteItem { Tipo = TipoOcorrenciaLoteItem.Advertencia, NrRecibo = "2" }
                }
            };
            // Each type is counted once. TotalRecibos is 2 because two items, the notification and
            // the warning, carry a receipt number.
            Assert.Equal((1, 1, 1, 2), (ocorrencias.TotalErros, ocorrencias.TotalAdvertencia, ocorrencias.TotalNotificacaoRecibo, ocorrencias.TotalRecibos));
        }

        [Fact]
        public void Only_waiting_instances_may_be_signed()
        {
            // Only an Aguardando instance may be signed.
            Assert.True(new InstanciaTarefa { Status = StatusInstanciaTarefa.Aguardando }.IsPermiteAssinar());
            var integro = new InstanciaTarefa { Status = StatusInstanciaTarefa.IntegroAlertas };
            // IntegroAlertas is neither signable nor counted as validated with success.
            Assert.False(integro.IsPermiteAssinar() || integro.IsValidadoSucesso);
            Assert.Equal("Inconsistência", StatusInstanciaTarefa.Inconsistente.ToDescription());
            // ToString joins kind and store location with a slash, with LocalMachine shown as
            // "PC", then the thumbprint and the label: "A3/PC AB12 Token".
            Assert.Equal("A3/PC AB12 Token", new Certificate { Kind = Kind.A3, Location = StoreLocation.LocalMachine, ThumbPrint = "AB12", Label = "Token" }.ToString());
        }
    }
}
