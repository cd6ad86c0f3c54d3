using System.Drawing;

namespace ElleLix.HistClient.Database.Properties
{
    /// <summary>The images embedded in the library.</summary>
    internal static class Resources
    {
        /// <summary>The picture shown while the sign-in page hands over (a blank placeholder).</summary>
        internal static Image Animation
        {
            get
            {
                return Image.FromStream(typeof(Resources).Assembly.GetManifestResourceStream("ElleLix.HistClient.Database.Properties.Animation.gif"));
            }
        }
    }
}
