using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using ElleLix.Diagnostics;

namespace ElleLix.HistClient.Util
{
    /// <summary>Reads and writes the attributes of one element of servers.xml.</summary>
    public class aaXmlTools
    {
        private const string DefaultProductFolder = "ElleLix HistClient";

        private readonly XmlDocument m_document;

        private readonly XmlElement m_element;

        public aaXmlTools(XmlElement element)
            : this(element.OwnerDocument, element)
        {
        }

        public aaXmlTools(XmlDocument document, XmlElement element)
        {
            m_document = document ?? element.OwnerDocument;
            m_element = element;
        }

        /// <summary>
        /// The path of a file in the product's folder under the user's application-data folder; the
        /// folder is created if missing. Every caller passes a null folder.
        /// </summary>
        public static string ApplicationDataPath(string folder, string fileName)
        {
            AssemblyProductAttribute product = (AssemblyProductAttribute)Attribute.GetCustomAttribute(typeof(aaXmlTools).Assembly, typeof(AssemblyProductAttribute));
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
                product != null && !string.IsNullOrEmpty(product.Product) ? product.Product : DefaultProductFolder);
            Directory.CreateDirectory(directory);
            return Path.Combine(directory, fileName);
        }

        /// <summary>
        /// Replaces a wrapped element (its text is the plain element's XML, protected for the current
        /// user and base64-encoded) by the plain element, and returns the plain element.
        /// </summary>
        public static XmlElement UnwrapElement(XmlDocument doc, XmlElement parent, XmlElement element)
        {
            XmlDocument plain = new SecureXmlDocument();
            plain.LoadXml(Unprotect(element.InnerText.Trim()));
            XmlElement unwrapped = (XmlElement)doc.ImportNode(plain.DocumentElement, true);
            parent.ReplaceChild(unwrapped, element);
            return unwrapped;
        }

        /// <summary>Appends a child element and returns it.</summary>
        public XmlElement AddChild(string name)
        {
            XmlElement child = m_document.CreateElement(name);
            m_element.AppendChild(child);
            return child;
        }

        /// <summary>Sets an attribute; a null value writes nothing.</summary>
        public void AddNewAttribute(string name, string value)
        {
            if (value != null)
            {
                m_element.SetAttribute(name, value);
            }
        }

        public void AddNewAttribute(string name, int value)
        {
            m_element.SetAttribute(name, value.ToString(CultureInfo.InvariantCulture));
        }

        public void AddNewAttribute(string name, bool value)
        {
            m_element.SetAttribute(name, value ? "TRUE" : "FALSE");
        }

        /// <summary>Sets a password attribute, protected for the current user when encrypt is true.</summary>
        public void AddNewPasswordAttribute(string name, SecureString value, bool encrypt)
        {
            string plain = aaUtilities.SecureToStringConvt(value);
            if (plain != null)
            {
                m_element.SetAttribute(name, encrypt ? Protect(plain) : plain);
            }
        }

        public bool BoolAttribute(string name, bool defaultValue)
        {
            bool result;
            return bool.TryParse(StringAttribute(name), out result) ? result : defaultValue;
        }

        public int IntAttribute(string name, int defaultValue)
        {
            int result;
            return int.TryParse(StringAttribute(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : defaultValue;
        }

        /// <summary>Reads a password attribute written by AddNewPasswordAttribute; the default when missing or unreadable.</summary>
        public SecureString PasswordAttribute(string name, SecureString defaultValue, bool encrypted)
        {
            string value = StringAttribute(name);
            if (value == null)
            {
                return defaultValue;
            }
            try
            {
                return aaUtilities.StringToSecureConvt(encrypted ? Unprotect(value) : value);
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException)
            {
                Logger.LogWarning("The attribute " + name + " cannot be decrypted: " + e.Message);
                return defaultValue;
            }
        }

        /// <summary>The tools for the first child element of that name, or null.</summary>
        public aaXmlTools SelectChildTool(string childName)
        {
            XmlElement child = m_element.SelectSingleNode(childName) as XmlElement;
            return child == null ? null : new aaXmlTools(m_document, child);
        }

        /// <summary>The attribute's value, or null when it is missing.</summary>
        public string StringAttribute(string name)
        {
            return m_element.HasAttribute(name) ? m_element.GetAttribute(name) : null;
        }

        public string StringAttribute(string name, string defaultValue)
        {
            return StringAttribute(name) ?? defaultValue;
        }

        private static string Protect(string plain)
        {
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser));
        }

        private static string Unprotect(string base64)
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(base64), null, DataProtectionScope.CurrentUser));
        }
    }
}
