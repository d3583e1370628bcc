/*
 * Declares the configuration contract: log and config directory paths, profiles, per-Profile XSD
 * file names for events and packages, an ESocialConfig, loading and saving Config, and parameter
 * reads.
 */
using System.Collections.Generic;

using ESocial.Domain.Models;

namespace ESocial.Domain.Services
{
    public interface IConfigService
    {
        string LogDir { get; }
        string ConfigDir { get; }
        IEnumerable<Profile> Profiles { get; }
        string GetEventoXSDFileName(Profile profile, string xsdFileName);
        string GetPacoteXSDFileName(Profile profile, string xsdFileName);
        ESocialConfig ESocialConfig { get; }
        Config Get();
        void Save();
        Parametros GetParameters();
        string GetParameter(string parameter);
    }
}
