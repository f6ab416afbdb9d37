using System;
using Microsoft.Win32;

namespace VAgent.Installer.Tests
{
    /// <summary>
    /// Sets a value in Mono's HKLM registry and puts the old one back when disposed
    /// (each step opens the key anew: Mono's open handles to one key share its state)
    /// </summary>
    public class RegistryValue : IDisposable
    {
        private string m_Path;
        private string m_Name;
        private object m_OldValue;

        /// <summary>
        /// Set the value
        /// </summary>
        public RegistryValue(string i_Path, string i_Name, string i_Value)
        {
            this.m_Path = i_Path;
            this.m_Name = i_Name;
            this.m_OldValue = this.set(i_Value);
        }

        /// <summary>
        /// Put the old value back (delete the value when there was none)
        /// </summary>
        public void Dispose()
        {
            this.set(this.m_OldValue);
        }

        /// <summary>
        /// Set or delete the value, giving the one it replaces
        /// </summary>
        private object set(object i_Value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(this.m_Path))
            {
                object result = key.GetValue(this.m_Name);
                if (i_Value == null)
                {
                    key.DeleteValue(this.m_Name, false);
                }
                else
                {
                    key.SetValue(this.m_Name, i_Value);
                }

                return result;
            }
        }
    }
}
