/*
 * Checks the configuration-side services against the unit test environment. The action bus fans a
 * message out to each listener, and the config service exposes the single S12 profile and writes
 * the profile's config file only after a config has been read. The layout service loads the
 * profile's layout and maps event types to ids, and the XML validator counts schema errors. Each
 * test builds its own TestEnvironment.Unit(). The assembly attribute below makes all test classes
 * run one at a time, because several tests read or assign static Handler and Env state.
 */
using System.IO;
using System.Linq;
using System.Text;
using ESocial.Assets.XML;
using ESocial.Domain.Models;
using ESocial.Domain.Services;
using ESocial.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ESocial.Tests
{
    public class ConfigAndLayoutTests
    {
        [Fact]
        public void ActionService_Do_reaches_every_watcher()
        {
            IActionService bus = new ActionService();
            var seen = new System.Collections.Generic.List<string>();
            bus.Listen(m => seen.Add("a:" + m.RawArgs));
            bus.Listen(m => seen.Add("b:" + m.RawArgs));

            bus.Do(new ActionMessage { RawArgs = "x" });

            // The array comparison checks order as well as content: both listeners got the same
            // RawArgs, in the order they were registered.
            Assert.Equal(new[] { "a:x", "b:x" }, seen);
        }

        [Fact]
        public void ConfigService_reads_profiles_settings_and_saves_config_to_profile_file()
        {
            var env = TestEnvironment.Unit();
            // Assert.Single fails if the unit environment holds more or fewer than one profile.
            var profile = Assert.Single(env.Config.Profiles);
            Assert.Equal("S12", profile.Alias);
            // Both XSD lookups must resolve to files that exist on disk for the profile, one for
            // an event schema and one for the package schema named by the profile.
            Assert.True(File.Exists(env.Config.GetEventoXSDFileName(profile, "evtInfoEmpregador.xsd")));
            Assert.True(File.Exists(env.Config.GetPacoteXSDFileName(profile, profile.TransmissaoEnvioSchemaFileName)));
            Assert.True(env.Config.ESocialConfig.SomenteRaizCNPJ.EnvioLoteEmpregador);
            Assert.Equal(1, env.Config.ESocialConfig.Emissor);

            // With the file deleted and no config read yet, Save creates nothing. The file only
            // appears after Get below has loaded a config.
            File.Delete(profile.ConfigFileName);
            env.Config.Save();
            Assert.False(File.Exists(profile.ConfigFileName));

            var config = env.Config.Get();
            env.Config.Save();
            // The saved file is plain JSON that deserializes back into Config, so the round trip
            // checks what Get returned against what Save wrote.
            var saved = Newtonsoft.Json.JsonConvert.DeserializeObject<Config>(File.ReadAllText(profile.ConfigFileName));
            Assert.Equal(config.ClientId, saved.ClientId);
            Assert.Equal("Lotes", Path.GetFileName(saved.DirXMLLote));
        }

        [Fact]
        public void LayoutService_loads_profile_layout_and_maps_event_groups()
        {
            var env = TestEnvironment.Unit();
            var layout = env.Layout.Get(Handler.CurrentProfile);
            // Single fails unless exactly one event in the layout is active.
            var evento = layout.Eventos.Single(e => e.Ativo);
            Assert.Equal("S-1000", evento.Identificador);
            Assert.IsType<InicialPeriodicidadeEvento>(evento.Periodicidade);
            Assert.Equal(TipoEvento.Inicial, evento.Tipo);
            Assert.Equal(new System.Version(1, 2, 0), evento.Versao);
            // The cached overload must return the same layout that the profile-based call loaded.
            Assert.Equal("S-1000", env.Layout.Get(useCache: true).Eventos[0].Identificador);

            // Inicial, NaoPeriodico and Periodico map to "1", "2" and "3". A value outside the
            // enum, such as 9, gives an empty string, not an exception.
            Assert.Equal("1", env.Layout.GetIdTipoEvento(TipoEvento.Inicial));
            Assert.Equal("2", env.Layout.GetIdTipoEvento(TipoEvento.NaoPeriodico));
            Assert.Equal("3", env.Layout.GetIdTipoEvento(TipoEvento.Periodico));
            Assert.Equal(string.Empty, env.Layout.GetIdTipoEvento((TipoEvento)9));
        }

        [Fact]
        public void LayoutService_refuses_missing_layout_file()
        {
            var env = TestEnvironment.Unit();
            // A named layout file that does not exist raises IOException. A profile with no file
            // name at all raises InvalidOperationException instead.
            Assert.Throws<IOException>(() => env.Layout.Get(new Profile { LayoutFileName = "nao-existe.xml" }));
            Assert.Throws<System.InvalidOperationException>(() => env.Layout.Get(new Profile()));
        }

        [Fact]
        public void XMLValidator_accepts_valid_event_and_reports_schema_errors()
        {
            var env = TestEnvironment.Unit();
            var profile = Handler.CurrentProfile;
            var xsd = env.Config.GetEventoXSDFileName(profile, "evtInfoEmpregador.xsd");
            var ns = string.Format(profile.TargetSchema, "evtInfoEmpregador");
            var signature = "<Signature xmlns=\"http://www.w3.org/2000/09/xmldsig#\"/>";

            // The passing case appends an empty ds:Signature element just before the closing
            // eSocial tag and must produce no errors.
            var ok = Validate(TestEnvironment.EventXml("ID1", "12345678") .Replace("</eSocial>", signature + "</eSocial>"), ns, xsd);
            Assert.Equal(0, ok.TotalErros);

            var bad = Validate(TestEnvironment.EventXml("ID1", "12AB"), ns, xsd);
            // A non-numeric registration number gives at least two errors, and one of them must
            // name the nrInsc element.
            Assert.True(bad.TotalErros >= 2);
            Assert.Contains(bad.Itens, i => i.Mensagem.Contains("nrInsc"));

            // Malformed XML is reported as a single validation error rather than thrown.
            var broken = Validate("<eSocial", ns, xsd);
            Assert.Equal(1, broken.TotalErros);
        }

        /// <summary>
        /// Wraps the text in a UTF-8 stream, runs Validar and returns only its Validacao summary.
        /// </summary>
        private static Validacao Validate(string xml, string ns, string xsd) =>
            new XMLValidator(new MemoryStream(Encoding.UTF8.GetBytes(xml)), ns, xsd).Validar().Validacao;
    }
}
