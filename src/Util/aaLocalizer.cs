using System;
using System.Globalization;
using System.Resources;

namespace ElleLix.HistClient.Util
{
    /// <summary>Reads the library's localized user messages.</summary>
    public class aaLocalizer
    {
        private readonly ResourceManager m_resources;

        private aaLocalizer(ResourceManager resources)
        {
            m_resources = resources;
        }

        /// <summary>Returns a localizer over the resources of the library with the given base name.</summary>
        public static aaLocalizer GetLocalizer(string baseName)
        {
            return new aaLocalizer(new ResourceManager(baseName, typeof(aaLocalizer).Assembly));
        }

        /// <summary>Returns the text of the key, or the key itself when the resources do not have it.</summary>
        public string GetString(string key)
        {
            try
            {
                return m_resources.GetString(key, CultureInfo.CurrentUICulture) ?? key;
            }
            catch (MissingManifestResourceException)
            {
                return key;
            }
        }

        /// <summary>Returns the text of the key with the arguments put in its placeholders.</summary>
        public string Format(string key, params object[] args)
        {
            return string.Format(CultureInfo.CurrentCulture, GetString(key), args);
        }
    }
}
