/*
 * Supplies folder paths, eSocial settings, JSON profiles and transmission parameters to the rest
 * of the application. The Logs and Config folders sit beside the entry assembly. Profiles and the
 * eSocialConfig section are each read on first access and then cached. Get builds a fresh default
 * Config and keeps it so that Save can write it as JSON to the current profile's file.
 * GetParameters and GetParameter read key/value add elements from Transmissao.config, whose folder
 * comes from a registry value or from a fixed fallback under Program Files (x86).
 */
using ESocial.Domain.Models;
using ESocial.Domain.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;

namespace ESocial.Services
{
    public class ConfigService : IConfigService
    {
        private readonly IConfiguration _configuration;
        public ConfigService(IConfiguration configuration)
        {
            this._configuration = configuration;
        }

        public string LogDir
        {
            // The path is built from the entry assembly's location, not from the working
            // directory.
            get => Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "Logs");
        }
        public string ConfigDir
        {
            get => Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "Config");
        }
        private IList<Profile> Profiles;
        IEnumerable<Profile> IConfigService.Profiles
        {
            get
            {
                // Profiles are loaded once per instance, so profile files added later are not seen
                // by this instance.
                if (Profiles == null)
                    LoadProfiles();
                return Profiles;
            }
        }

        private void LoadProfiles()
        {
            Profiles = new List<Profile>();
            // GetFiles searches only the top level of the Config folder, and profiles are added in
            // the order the file system returns them.
            Directory.GetFiles(ConfigDir, "Profile*.json").ToList().ForEach(filename =>
            {
                var fileContent = File.ReadAllBytes(filename);
                var profile = JsonConvert.DeserializeObject<Profile>(Encoding.UTF8.GetString(fileContent));
                Profiles.Add(profile);
            });
        }

        public string GetEventoXSDFileName(Profile profile, string xsdFileName)
        {
            // The profile's folder is combined relative to ConfigDir, but an absolute profile
            // folder makes Path.Combine ignore ConfigDir.
            return Path.Combine(ConfigDir, profile.XSDEventosDir, xsdFileName);
        }

        public string GetPacoteXSDFileName(Profile profile, string xsdFileName)
        {
            return Path.Combine(ConfigDir, profile.XSDPacoteComDir, xsdFileName);
        }

        private ESocialConfig ESocialConfig_;

        public ESocialConfig ESocialConfig
        {
            get
            {
                if (ESocialConfig_ == null)
                {
                    ESocialConfig_ = new ESocialConfig();
                    // Bind fills only the properties that match keys in the section, so absent
                    // keys keep their constructor defaults.
                    _configuration.GetSection("eSocialConfig").Bind(ESocialConfig_);
                }
                return ESocialConfig_;
            }
        }

        public string FileName
        {
            // Handler.CurrentProfile is read each time, so Save writes to whichever profile is
            // current at that moment.
            get => Handler.CurrentProfile.ConfigFileName;
        }

        Config _Config;

        public Config Get()
        {
            // Each call replaces the kept config with new defaults, including a new random
            // ClientId, so Save writes the object returned by the latest Get, along with any edits
            // made to it.
            _Config = GetDefaultConfig();
            return _Config;
        }

        private Config GetDefaultConfig()
        {
            return new Config
            {
                ClientId = Guid.NewGuid().ToString(),
                DirXSDEvento = "XSD\\Eventos\\v_S_01_00_00",
                DirXSDPacoteCom = "XSD\\PacoteComunicacao",
                DirXML = "XML",
                SchemaDomain = "http://www.esocial.gov.br/schema/evt"
            };
        }

        public void Save()
        {
            // Save does nothing until Get has been called at least once.
            if (_Config == null) return;
            var contents = JsonConvert.SerializeObject(_Config);
            var filebytes = Encoding.Default.GetBytes(contents);
            File.WriteAllBytes(FileName, filebytes);
        }

        public Parametros GetParameters()
        {
            // If the key or value is absent, the null-conditional yields null and the code falls
            // back to the Program Files (x86) folder.
            var transmissaoPath = (string)Registry.LocalMachine.OpenSubKey(@"SOFTWARE\VELVETIXSigner")?.GetValue("TransmissaoPath");
            if (string.IsNullOrEmpty(transmissaoPath))
                transmissaoPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    "Integrador E-social",
                    "E-Social_Config_S10");

            var doc = XDocument.Load(Path.Combine(transmissaoPath, @"Transmissao.config"));
            var elements = doc.Descendants("add").ToList();

            var parameters = new Parametros();
            foreach (var element in elements)
            {
                // An add element that lacks either the key or the value attribute throws here.
                var key = element.Attribute("key").Value;
                var value = element.Attribute("value").Value;
                // Unknown keys are ignored, and when a key is repeated the last occurrence wins.
                switch (key)
                {
                    case "entidade":
                        // A number that fails to parse becomes 0.
                        parameters.Entidade = int.TryParse(value, out int _entidade) ? _entidade : 0;
                        break;
                    case "exercicio":
                        parameters.Exercicio = int.TryParse(value, out int _exercicio) ? _exercicio : 0;
                        break;
                    case "evento":
                        parameters.Evento = value;
                        break;
                    case "certificado":
                        parameters.Certificado = value;
                        break;
                    case "ambiente":
                        parameters.Ambiente = int.TryParse(value, out int _ambiente) ? _ambiente : 0;
                        break;
                    case "simplificado":
                        parameters.Simplificado = bool.TryParse(value, out bool _simplificado) ? _simplificado : false;
                        break;
                }
            }
            // An Ambiente of 0, whether absent or unparsable, becomes 2: a value of "abc" parses
            // to 0 and then becomes 2, while "1" stays 1.
            parameters.Ambiente = parameters.Ambiente == 0 ? 2 : parameters.Ambiente;

            return parameters;
        }

        public string GetParameter(string parameter)
        {
            var transmissaoPath = (string)Registry.LocalMachine.OpenSubKey(@"SOFTWARE\VELVETIXSigner")?.GetValue("TransmissaoPath");
            if (string.IsNullOrEmpty(transmissaoPath))
                transmissaoPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    "Integrador E-social",
                    "E-Social_Config_S10");

            var doc = XDocument.Load(Path.Combine(transmissaoPath, @"Transmissao.config"));
            var elements = doc.Descendants("add").ToList();

            foreach (var element in elements)
            {
                var key = element.Attribute("key").Value;
                var value = element.Attribute("value").Value;
                // Keys are matched case-sensitively and the first match wins; if nothing matches,
                // the method returns an empty string.
                if (key == parameter) return value;
            }

            return string.Empty;
        }
    }
}
