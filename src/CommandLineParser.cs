using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace WellaNor.Tools.DsqlCmd
{
    /// <summary>
    /// This class handles command line parsing. The parsing is limited to the most simple
    /// command line i.e., arguments with only "-option" and "-option value" style.
    /// </summary>
    internal static class CommandLineParser
    {
        /// <summary>
        /// Rebuilt on every TryParse call; each -i value is split on ';', so one argument can name
        /// several scripts, run in order.
        /// </summary>
        public static List<string> SqlScripts { get; set; }
        /// <summary>
        /// Raw "name=value" texts from -v, kept in the order given; a single -v may be followed by
        /// several bare arguments, all collected here.
        /// </summary>
        public static List<string> VoptionValue { get; set; }

        /// <summary>
        /// Parse the command
        /// </summary>
        /// <param name="args"></param>
        /// <param name="commandLine"></param>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        public static bool Parse(string[] args, object commandLine, out string errorMessage)
        {
            // Returns false both for an invalid option and for -E combined with -U or -P;
            // errorMessage is empty only when no option was seen at all.
            if (!TryParse(args, commandLine, out errorMessage))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// These flags are static and are never reset by TryParse, so a second parse in the same
        /// process starts with the state left by the first.
        /// </summary>
        private static bool success = false;
        private static bool optionHelpSeen = false;
        private static bool optionESeen = false;
        private static bool optionUSeen = false;
        private static bool optionPSeen = false;
        private static bool optioniSeen = false;
        private static bool optionSeen = false;
        private static bool optionvSeen = false;
        private static string option = string.Empty;
 
        /// <summary>
        /// process the option
        /// </summary>
        /// <param name="property"></param>
        /// <param name="commandLine"></param>
        /// <param name="option"></param>
        /// <param name="optionValue"></param>
        private static void ProcessOption(PropertyInfo property, object commandLine, string option, string optionValue)
        {
            // Marks that the next bare argument is this string option's value, so "-d DB" and "-dDB"
            // both assign the property; a switch takes no value.
            optionSeen = property.PropertyType == typeof(string);
            // Bool options are switches: they are set to true and any attached value text is
            // ignored.
            if (property.PropertyType == typeof(bool))
            {
                if (string.Compare(option, "E", System.StringComparison.Ordinal) == 0)
                {
                    optionESeen = true;
                }
                property.SetValue(commandLine, true, null);
                success = true;
            }
            else if (property.PropertyType == typeof(string))
            {
                // Assigns the attached value, which is empty for "-S server"; the following bare
                // argument then overwrites it.
                property.SetValue(commandLine, optionValue, null);
                success = true;

                //check to see if a DB user is being set.  If so, don't allow trusted connections.
                switch (option)
                {
                    // Any option other than -v closes an open -v list, so bare arguments after it
                    // are no longer taken as variables.
                    case "U":
                        optionUSeen = true;
                        optionvSeen = false;
                        break;
                    case "P":
                        optionPSeen = true;
                        optionvSeen = false;
                        break;
                    case "i":
                        optioniSeen = true;
                        optionvSeen = false;
                        if (!string.IsNullOrEmpty(optionValue))
                        {
                            // Example: "-ia.sql;b.sql" adds "a.sql" and "b.sql"; an empty piece
                            // from a trailing ';' is added as an empty name.
                            SqlScripts.AddRange(optionValue.Split(';'));
                        }

                        break;
                    case "v":
                        optionvSeen = true;
                        if (!string.IsNullOrEmpty(optionValue))
                        {
                            VoptionValue.Add(optionValue);
                        }
                        break;
                    default:
                        optionvSeen = false;
                        break;
                }
            }
        }

        /// <summary>
        /// parse the command line
        /// </summary>
        /// <param name="args"></param>
        /// <param name="commandLine"></param>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        private static bool TryParse(string[] args, object commandLine, out string errorMessage)
        {
            errorMessage = string.Empty;
            PropertyInfo property = null;
            // Cleared at each option, so an option without an attached value gets none.
            string optionValue = string.Empty;

            SqlScripts = new List<string>();
            VoptionValue = new List<string>();

            foreach (var arg in args)
            {
                // if arg starts with option switch '-', go forward to find option
                if (arg.Length > 0 && arg[0] == '-')
                {
                    // remove the option switch '-'
                    option = arg.Remove(0, 1);
                    optionValue = string.Empty;

                    // get the property for the option
                    if (string.Compare(option, "Help", System.StringComparison.Ordinal) == 0)
                    {
                        property = commandLine.GetType().GetProperty(option, BindingFlags.Public | BindingFlags.Instance);
                        property.SetValue(commandLine, true, null);
                        optionHelpSeen = true;
                        return true;
                    }
                    else
                    {
                        property = commandLine.GetType().GetProperty(option, BindingFlags.Public | BindingFlags.Instance);
                        if (property == null)
                        {
                            // The whole text is not a property name, so retry with only the first
                            // character as the option and the rest as its value.
                            if (option.Length > 1)
                            {
                                // combined with value e.g., -dDB_A or -UMyUser
                                optionValue = option.Substring(1);
                                option = option.Substring(0, 1);
                                property = commandLine.GetType().GetProperty(option, BindingFlags.Public | BindingFlags.Instance);
                                if (property == null)
                                {
                                    errorMessage = string.Format(CultureInfo.InvariantCulture, "Option '{0}' is invalid.", option);
                                    return false;
                                }
                            }
                            else
                            {
                                errorMessage = string.Format(CultureInfo.InvariantCulture, "Option '{0}' is invalid.", option);
                                return false;
                            }

                        }
                    }

                    ProcessOption(property, commandLine, option, optionValue);
                }
                else
                {
                    //process values that follow -v with the <var_name>=<value> syntax
                    if (optionvSeen == true)
                    {
                        VoptionValue.Add(arg);
                    }
                    //process values that follow -i with the <script1;script2;script3> syntax
                    if (optioniSeen == true)
                    {
                        // Only the first bare argument after -i is taken as a script list; later
                        // ones fall through to the error below unless -v is open.
                        if (!string.IsNullOrEmpty(arg))
                        {
                            SqlScripts.AddRange(arg.Split(';'));
                        }

                        optioniSeen = false;
                    }

                    // arg is value of certain option, assign it to property
                    if (optionSeen == true)
                    {
                        // Property is the one from the most recent option, which is always set
                        // because optionSeen is only true after an option.
                        property.SetValue(commandLine, arg, null);
                        success = true;
                        optionSeen = false;
                    }
                    else if (optionvSeen == false)
                    {
                        // A bare argument with no option before it and no open -v list is
                        // rejected.
                        errorMessage = string.Format(CultureInfo.InvariantCulture, "Option '{0}' is invalid.", arg);
                        return false;
                    }
                }
            }

            if (!optionHelpSeen)
            {
                // A trusted connection cannot be combined with a SQL login; this overrides an
                // otherwise successful parse.
                if ((optionESeen && optionUSeen) || (optionESeen && optionPSeen))
                {
                    success = false;
                    errorMessage = string.Format(CultureInfo.InvariantCulture, "Option -E and option -U, -P are mutually exclusive");
                }
            }
            // False when only bare arguments were accepted through an open -v without any option
            // setting success.
            return success;
        }
    }
}
