using System;
using System.Collections.Generic;

namespace VAgent.Installer
{
    /// <summary>
    /// The command line arguments (NAME=VALUE)
    /// </summary>
    public class Arguments
    {
        private Dictionary<string, string> m_Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The constructor of the class.
        /// </summary>
        /// <param name="i_Args">The command line arguments</param>
        public Arguments(string[] i_Args)
        {
            foreach (string arg in i_Args)
            {
                int index = arg.IndexOf('=');
                if (index > 0)
                {
                    this.m_Values[arg.Substring(0, index)] = arg.Substring(index + 1);
                }
            }
        }

        /// <summary>
        /// The value of an argument by name (string.Empty when missing)
        /// </summary>
        /// <param name="i_Name">The argument name</param>
        public string this[string i_Name]
        {
            get
            {
                string result;
                return this.m_Values.TryGetValue(i_Name, out result) ? result : string.Empty;
            }
        }
    }
}
