/*
 * Gives each test its own uniquely named temporary folder and points the XDG_CONFIG_HOME and
 * WINDIR environment variables at it, so settings files land there; disposing deletes the folder.
 */
using System;
using System.IO;
using System.Security;
using ElleLix.HistClient.Util;

namespace ElleLix.HistClient.Database.Tests
{
    /// <summary>
    /// Redirects the user's application-data folder (servers.xml) and WINDIR (win.ini) to a
    /// temporary folder of one test, and removes it afterwards.
    /// </summary>
    internal sealed class TempProfile : IDisposable
    {
        public TempProfile()
        {
            // The GUID in "N" form (32 hex digits, no dashes) keeps folders of separate instances
            // from colliding.
            Folder = Path.Combine(Path.GetTempPath(), "histclient-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            // These variables are process-wide and stay set after Dispose until another instance
            // overwrites them.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
            Environment.SetEnvironmentVariable("WINDIR", Folder);
        }

        public string Folder { get; }

        public string ServersXml
        {
            get { return aaXmlTools.ApplicationDataPath(null, "servers.xml"); }
        }

        public static SecureString Secure(string text)
        {
            return aaUtilities.StringToSecureConvt(text);
        }

        public void Dispose()
        {
            // An IOException, such as from a file still held open, is swallowed so cleanup cannot
            // fail the test; other exceptions still propagate.
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
