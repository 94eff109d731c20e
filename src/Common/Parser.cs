using System;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;

namespace ELBELIA.Common
{
    // Sets the [CommandLineSwitch] properties of an options object from a whole command line.
    public class Parser
    {
        private readonly string commandLine;
        private readonly object options;

        public Parser(string commandLine, object options)
        {
            this.commandLine = commandLine;
            this.options = options;
        }

        public void Parse()
        {
            // Tokens are split on white space outside double quotes, which are dropped;
            // the first token is the program itself.
            MatchCollection tokens = Regex.Matches(commandLine, "(?:\"[^\"]*\"|[^\\s\"])+");

            for (int i = 1; i < tokens.Count; i++)
            {
                string token = tokens[i].Value.Replace("\"", "");
                if (token.Length < 2 || (token[0] != '/' && token[0] != '-'))
                    continue;

                int colon = token.IndexOf(':');
                string name = colon < 0 ? token.Substring(1) : token.Substring(1, colon - 1);
                string value = colon < 0 ? null : token.Substring(colon + 1);

                foreach (PropertyInfo property in options.GetType().GetProperties())
                {
                    CommandLineSwitchAttribute attribute = property.GetCustomAttribute<CommandLineSwitchAttribute>();
                    if (attribute != null && string.Equals(attribute.Name, name, StringComparison.OrdinalIgnoreCase))
                        SetValue(property, value);
                }
            }
        }

        // A value that is missing (but for a bool) or does not convert is skipped, so the
        // property keeps its default.
        private void SetValue(PropertyInfo property, string value)
        {
            if (value == null)
            {
                if (property.PropertyType == typeof(bool))
                    property.SetValue(options, true);
                return;
            }

            try
            {
                property.SetValue(options, Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture));
            }
            catch (FormatException)
            {
            }
            catch (OverflowException)
            {
            }
        }
    }
}
