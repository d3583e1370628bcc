/*
 * Converts an XElement to an XmlElement by reading it into a fresh XmlDocument and returning that
 * document's root.
 */
using System.Xml;
using System.Xml.Linq;

namespace ESocial.Assets.Helpers
{
    public static class XmlHelper
    {
        public static XmlElement ParseToXmlElement(this XElement rootElement)
        {
            var xd = new XmlDocument();
            xd.Load(rootElement.CreateReader());
            return xd.DocumentElement;
        }
    }
}
