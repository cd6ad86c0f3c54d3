using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;

namespace ElleLix.HistClient.Util
{
    /// <summary>Small helpers shared by the server classes.</summary>
    public static class aaUtilities
    {
        /// <summary>The product name of the running program, from its entry assembly.</summary>
        public static string GetProductName()
        {
            Assembly entry = Assembly.GetEntryAssembly();
            if (entry == null)
            {
                return Process.GetCurrentProcess().ProcessName;
            }
            AssemblyProductAttribute product = (AssemblyProductAttribute)Attribute.GetCustomAttribute(entry, typeof(AssemblyProductAttribute));
            return product != null && !string.IsNullOrEmpty(product.Product) ? product.Product : entry.GetName().Name;
        }

        /// <summary>The plain text of a secure string (null for null).</summary>
        public static string SecureToStringConvt(SecureString value)
        {
            if (value == null)
            {
                return null;
            }
            IntPtr ptr = Marshal.SecureStringToGlobalAllocUnicode(value);
            try
            {
                return Marshal.PtrToStringUni(ptr);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
        }

        /// <summary>A read-only secure string holding the text (null for null).</summary>
        public static SecureString StringToSecureConvt(string value)
        {
            if (value == null)
            {
                return null;
            }
            SecureString secure = new SecureString();
            foreach (char c in value)
            {
                secure.AppendChar(c);
            }
            secure.MakeReadOnly();
            return secure;
        }
    }
}
