/*
 * Validates an XML stream against one XSD schema. It collects every schema error, schema warning
 * and parse failure as items that each carry a severity and a message. XMLValidator holds the
 * stream, the target namespace and the schema path. Validar reads the whole stream through a
 * validating reader and fills a new Validacao. Validacao counts its error and warning totals from
 * the items each time they are read.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Schema;

namespace ESocial.Assets.XML
{
    /// <summary>
    /// Valida um XML contra o XSD do namespace informado e guarda os erros e alertas encontrados.
    /// </summary>
    public class XMLValidator
    {
        private readonly Stream _stream;
        private readonly string _targetNamespace;
        private readonly string _xsdFile;

        public Validacao Validacao { get; private set; }

        public XMLValidator(Stream stream, string targetNamespace, string xsdFile)
        {
            _stream = stream;
            _targetNamespace = targetNamespace;
            _xsdFile = xsdFile;
        }

        public XMLValidator Validar()
        {
            // A new Validacao is created on each call, so items from an earlier call are never
            // mixed in.
            Validacao = new Validacao();
            var settings = new XmlReaderSettings { ValidationType = ValidationType.Schema };
            settings.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;
            settings.Schemas.Add(_targetNamespace, _xsdFile);
            settings.ValidationEventHandler += (sender, e) => Validacao.Itens.Add(new ItemValidacao { Severidade = e.Severity, Mensagem = e.Message });
            try
            {
                using (var reader = XmlReader.Create(_stream, settings))
                {
                    // Reading to the end is what drives validation, and each problem reaches the
                    // handler above instead of throwing.
                    while (reader.Read()) { }
                }
            }
            catch (XmlException e)
            {
                // Malformed XML stops the reading and is recorded as one error, and items found
                // before that point are kept.
                Validacao.Itens.Add(new ItemValidacao { Severidade = XmlSeverityType.Error, Mensagem = e.Message });
            }
            return this;
        }
    }

    public class Validacao
    {
        public List<ItemValidacao> Itens { get; set; } = new List<ItemValidacao>();
        public int TotalErros => Itens.Count(i => i.Severidade == XmlSeverityType.Error);
        public int TotalAlertas => Itens.Count(i => i.Severidade == XmlSeverityType.Warning);
    }

    public class ItemValidacao
    {
        public XmlSeverityType Severidade { get; set; }
        public string Mensagem { get; set; }
    }
}
