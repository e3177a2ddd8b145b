/*
 * Reads switches from a command line into handlers built from an application settings object, and
 * reports on them afterwards. The constructor builds the switch list once. Parse hands the line to
 * each switch in turn, and each switch returns whatever text it did not consume. Only after every
 * switch has had its turn does each one validate itself. The text left over is kept, so
 * UnmatchedSwitches can later report switch-like tokens that no handler took. Usage, Options and
 * ExplicitOptions format the same switch list as help text or as current settings.
 */
using System;
using System.Text.RegularExpressions;
using System.Text;
using System.Collections;

namespace GalveTix.CalbeMex {
    public sealed class CommandLineParser {
        public CommandSwitchArrayList Switches {
            get {return commandSwitches; }
        }

        /// <summary>
        /// Scans only the text the switches left behind, so before Parse runs it returns an empty
        /// array.
        /// </summary>
        public string[] UnmatchedSwitches {
            get {
                // A token counts when it starts with one or two dashes or a slash and is bounded
                // by whitespace or the ends of the string; with a remainder of " -foo bar /x" the
                // result is "-foo" and "/x", and "bar" is skipped.
                string pattern = @"(\s|^)(?<match>(-{1,2}|/)(.+?))(?=(\s|$))";
                Regex re = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture);
                MatchCollection mc = re.Matches(remainingCommandLine);

                ArrayList list = new ArrayList();

                foreach (Match m in mc) {
                    list.Add(m.Groups["match"].Value);
                }

                return (string[])list.ToArray(typeof(string)); 
            }
        }

        /// <summary>
        /// Starts empty and is replaced on every Parse call, so the results of an earlier parse are
        /// not carried over.
        /// </summary>
        private string remainingCommandLine = "";
        private CommandSwitchArrayList commandSwitches = new CommandSwitchArrayList();

        public CommandLineParser(object applicationSettingsObject) {
            commandSwitches.AddRange(CommandSwitch.CreateCommandSwitchHandlers(applicationSettingsObject));
        }

        /// <summary>
        /// Arguments are joined with single spaces and parsed as a line without a program name.
        /// </summary>
        public void Parse(string[] args) {
            string commandLine = "";
            foreach (string arg in args) {
                if (commandLine.Length > 0) commandLine += " ";
                commandLine += arg;
            }

            this.Parse(commandLine, false);
        }

        public void Parse(string commandLine, bool includesProgramName) {
            if (includesProgramName) {
                this.remainingCommandLine = trimOffApplicationName(commandLine);
            } else {
                this.remainingCommandLine = commandLine;
            }
            
            // Switches run in list order, and each one sees only what the switches before it left,
            // so a token consumed early is never offered to a later switch.
            foreach (CommandSwitch cmdSwitch in commandSwitches) {
                this.remainingCommandLine = cmdSwitch.ParseNextSwitch(this.remainingCommandLine);
            }

            // Validation runs in a second pass, so each switch is checked only after the whole
            // line has been parsed.
            foreach (CommandSwitch cmdSwitch in commandSwitches) {
                cmdSwitch.Validate();
            }
        }

        /// <summary>
        /// Only switches marked as documented are listed; the name is padded to ten characters, and
        /// each alias gets its own line pointing back to the main switch.
        /// </summary>
        public string Usage {
            get {
                StringBuilder output = new StringBuilder();
                output.AppendFormat("{0}\n", Properties.Resources.CommandSwitchSyntax);
                output.Append("\n");
                output.AppendFormat("\t{0}\n", Properties.Resources.CommandLineFormat);
                output.Append("\n");
                output.AppendFormat("\t{0}\n", Properties.Resources.CommandLineOptionsLabel);
                output.Append("\n");
                foreach (CommandSwitch cmdSwitch in Switches) {
                    if (cmdSwitch.Documented) {
                        output.AppendFormat("\t-{0,-10} {1} \t{2}\n", cmdSwitch.Name, cmdSwitch.TypeName, cmdSwitch.Description);
                        foreach (string cmdAlias in cmdSwitch.Aliases) {
                            // Leading backslashes are trimmed from the alias before it is printed.
                            output.AppendFormat("\t-{0,-10} \t\t * Alias for \"-{1}\" switch\n", cmdAlias.TrimStart(new char[] {'\\'}), cmdSwitch.Name);
                        }
                    }
                }
                return output.ToString();
            }
        }

        public string Options {
            get {
                StringBuilder output = new StringBuilder();
                output.AppendFormat("{0}\n", "Option settings:");
                output.Append("\n");
                foreach (CommandSwitch cmdSwitch in Switches) {
                    output.AppendFormat("\t{0,-10} {1}\n", cmdSwitch.Name, cmdSwitch.Value);
                }
                return output.ToString();
            }
        }

        /// <summary>
        /// Lists only switches set explicitly on the command line, and prints a default-settings
        /// line when none were.
        /// </summary>
        public string ExplicitOptions {
            get {
                bool hasAnyFlags = false;
                StringBuilder output = new StringBuilder();
                output.AppendFormat("{0}\n", "Options set:");
                output.Append("\n");
                foreach (CommandSwitch cmdSwitch in Switches) {
                    if (cmdSwitch.Explicit) {
                        output.AppendFormat("\t{0,-10} {1}\n", cmdSwitch.Name, cmdSwitch.Value);
                        hasAnyFlags = true;
                    }
                }
                if (!hasAnyFlags) {
                    output.AppendFormat("\tNo options set.  Using default settings.\n");
                }
                return output.ToString();
            }
        }

        /// <summary>
        /// Treats the first quoted run or first run of non-whitespace as the program name; for
        /// "\"my app.exe\" -v" it returns " -v", with the leading space kept.
        /// </summary>
        private string trimOffApplicationName(string commandLine) {
            string pattern = @"^(?<commandLine>("".+?""|(\S)+))(?<remainder>.+)";
            Regex re = new Regex(pattern, RegexOptions.ExplicitCapture);
            Match match = re.Match(commandLine);
            string remainder;

            // When the pattern fails, for example when the line is only the program name, the
            // remainder group's value is empty, so an empty string is returned.
            if (match.Groups["commandLine"] != null) {
                remainder = match.Groups["remainder"].Value;
            } else {
                remainder = "";
            }
            return remainder;
        }
    }
}
