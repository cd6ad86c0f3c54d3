using System.Xml;

namespace ElleLix.HistClient.Util
{
    /// <summary>An XmlDocument that resolves no external resources (no DTDs, no external entities).</summary>
    public class SecureXmlDocument : XmlDocument
    {
        public SecureXmlDocument()
        {
            XmlResolver = null;
        }
    }
}
