/*
 * Declares a P/Invoke binding to the Win32 GetProfileString function, which copies a profile
 * value, or the given default, into a caller-sized StringBuilder buffer.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ElleLix.HistClient.Database
{
    public sealed class NativeMethods
    {
        #region DllImports

        /// <summary>
        /// GetProfileString
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        internal static extern uint GetProfileString(string lpAppName,
              string lpKeyName, string lpDefault,
              StringBuilder lpReturnedString, uint nSize);
        #endregion        

        /// <summary>
        /// The private constructor stops instances being created, so the static extern method is
        /// the only way in.
        /// </summary>
        private NativeMethods()
        {
        }
    }
}
