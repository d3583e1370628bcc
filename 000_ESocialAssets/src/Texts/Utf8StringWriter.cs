using System.IO;
using System.Text;

namespace ESocial.Assets.Texts
{
    /// <summary>
    /// StringWriter que declara UTF-8, para que o XmlWriter escreva encoding="utf-8".
    /// </summary>
    public class Utf8StringWriter : StringWriter
    {
        public override Encoding Encoding => Encoding.UTF8;
    }
}
