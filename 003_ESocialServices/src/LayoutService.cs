/*
 * Deserializes an eSocial Layout from an XML file in the configuration directory and maps event
 * types to numeric id strings. The file comes either from a given Profile or from the current
 * profile exposed by Handler.
 */
using System;
using System.IO;
using ESocial.Domain.Services;
using ESocial.Domain.Models;
using System.Xml.Serialization;

namespace ESocial.Services
{
	public class LayoutService : ILayoutService
	{
		public readonly IConfigService _configService;

		/// <summary>
		/// Static, so every instance shares the last layout read by Get(bool).
		/// </summary>
		private static Layout _Layout;
		public LayoutService(IConfigService configService)
		{
			_configService = configService;
		}

		/// <summary>
		/// Relative names are resolved against ConfigDir. An empty name raises
		/// InvalidOperationException and a missing file raises IOException.
		/// </summary>
		protected Layout LoadFrom(string fileName)
		{
			if (string.IsNullOrEmpty(fileName))
			{
				throw new InvalidOperationException("Arquivo deve ser especificado.");
			}
			fileName = Path.Combine(_configService.ConfigDir, fileName);


			if (File.Exists(fileName))
			{
				var Serializer = new XmlSerializer(typeof(Layout));
				using (var sr = new StreamReader(fileName))
				{
					return (Layout)Serializer.Deserialize(sr);
				}
			}
			else
			{
				throw new IOException("Não foi possível carregar as configurações do arquivo " + fileName);
			}
		}

		/// <summary>
		/// Reads the file again on every call; nothing is cached here.
		/// </summary>
		public Layout Get(Profile profile)
		{
			return LoadFrom(profile.LayoutFileName);
		}

		/// <summary>
		/// Inicial maps to "1", NaoPeriodico to "2" and Periodico to "3". Any other value gives an
		/// empty string.
		/// </summary>
		public string GetIdTipoEvento(TipoEvento tipoEvento)
		{
			switch (tipoEvento)
			{
				case TipoEvento.Inicial:
					return "1";
				case TipoEvento.Periodico:
					return "3";
				case TipoEvento.NaoPeriodico:
					return "2";
				default:
					break;
			}

			return string.Empty;
		}

        #region outro
		public string FileName
		{
			get
			{
				return Path.Combine(_configService.ConfigDir, Handler.CurrentProfile.LayoutFileName);
			}
		}

		/// <summary>
		/// Rereads the file on each call and overwrites the shared static _Layout. Unlike LoadFrom,
		/// it returns null instead of throwing when the file is missing.
		/// </summary>
		public Layout Get(bool useCache = true)
		{
			if (File.Exists(FileName))
			{
				var Serializer = new XmlSerializer(typeof(Layout));
				using (var sr = new StreamReader(FileName))
				{
					_Layout = (Layout)Serializer.Deserialize(sr);
				}
				return _Layout;
			}
			else
			{
				return null;
			}

		}		
		#endregion

	}
}
