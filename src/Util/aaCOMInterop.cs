using System;
using Microsoft.Win32;

namespace ElleLix.HistClient.Util
{
    /// <summary>The registry keys a scriptable COM class needs beside what regasm writes.</summary>
    public static class aaCOMInterop
    {
        /// <summary>Adds the Programmable key (and the Control key when control is true) under the type's CLSID.</summary>
        public static void ComRegister(Type t, bool control)
        {
            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(ClsidPath(t)))
            {
                key.CreateSubKey("Programmable").Close();
                if (control)
                {
                    key.CreateSubKey("Control").Close();
                }
            }
        }

        /// <summary>Removes the keys that ComRegister added.</summary>
        public static void ComUnregister(Type t)
        {
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(ClsidPath(t), true))
            {
                if (key != null)
                {
                    key.DeleteSubKey("Programmable", false);
                    key.DeleteSubKey("Control", false);
                }
            }
        }

        private static string ClsidPath(Type t)
        {
            return @"CLSID\{" + t.GUID.ToString().ToUpperInvariant() + "}";
        }
    }
}
