// Stand-in for the maker's AuxiliaryFunctions assembly: CommandLineParser, regex keys over the process's command-line arguments.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace AuxiliaryFunctions
{
    public class CommandLineParser
    {
        /// One argument pattern: set when an argument (without its leading '-' or '/') matches the whole pattern;
        /// Values holds the pattern's groups of the first matching argument.
        public class Argument
        {
            public bool IsSet { get; }
            public IList<string> Values { get; }

            internal Argument(bool aIsSet, IList<string> aValues)
            {
                IsSet = aIsSet;
                Values = aValues;
            }
        }

        public class Arguments
        {
            private static Arguments instance;
            private readonly string[] args;

            private Arguments(string[] aArgs)
            {
                args = aArgs ?? new string[0];
            }

            /// The arguments of this process (without the program name), unless Parse gave others.
            public static Arguments Instance => instance ?? (instance = new Arguments(Environment.GetCommandLineArgs().Skip(1).ToArray()));

            /// Makes Instance read the given arguments (as a program hands over the arguments of its Main).
            public static void Parse(string[] aArgs)
            {
                instance = new Arguments(aArgs);
            }

            public Argument this[string aPattern]
            {
                get
                {
                    Regex regex = new Regex("^(?:" + aPattern + ")$", RegexOptions.IgnoreCase);
                    foreach (string arg in args)
                    {
                        Match match = regex.Match(arg.TrimStart('-', '/'));
                        if (match.Success)
                        {
                            List<string> values = new List<string>();
                            for (int i = 1; i < match.Groups.Count; i++)
                            {
                                values.Add(match.Groups[i].Value);
                            }
                            return new Argument(true, values);
                        }
                    }
                    return new Argument(false, new List<string>());
                }
            }
        }
    }
}
