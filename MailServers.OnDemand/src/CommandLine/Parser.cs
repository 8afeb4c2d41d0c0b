using System;
using System.Collections.Generic;

namespace CommandLine
{
    /// <summary>
    /// Parses a command line of the forms -name and -name=value; args[0] is the program
    /// </summary>
    public class Parser
    {
        private Dictionary<string, string> options = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

        public Parser(string[] args)
        {
            for (int i = 1; i < args.Length; i++)
            {
                string arg = args[i].Trim().Trim('"');
                if (!arg.StartsWith("-"))
                {
                    continue;
                }

                int equals = arg.IndexOf('=');
                if (equals < 0)
                {
                    options[arg.Substring(1)] = "";
                }
                else
                {
                    options[arg.Substring(1, equals - 1)] = arg.Substring(equals + 1);
                }
            }
        }

        public bool Exists(string name)
        {
            return options.ContainsKey(name);
        }

        /// <summary>
        /// The value of an option; "" when it is absent or has none
        /// </summary>
        public string Get(string name)
        {
            string value;
            return options.TryGetValue(name, out value) ? value : "";
        }
    }
}
