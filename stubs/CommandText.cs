// Stand-in for Windows PowerShell's parser, which cannot run here: it reads the command text that
// the Exchange wrappers send, as PowerShell would, and Select-Object.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;

namespace System.Management.Automation
{
    internal static class CommandText
    {
        internal class Token
        {
            internal string Text;           // a parameter's or a variable's name
            internal object Value;
            internal bool IsParameter;
            internal bool IsBound;          // -Name:value
            internal bool IsPipe;
            internal bool IsVariable;
        }

        internal class Parameter
        {
            internal string Name;
            internal object Value;
            internal bool IsSwitch;
        }

        internal class Command
        {
            internal readonly string Name;
            internal readonly List<Parameter> Parameters = new List<Parameter>();
            internal readonly List<object> Arguments = new List<object>();

            internal Command(string strName)
            {
                Name = strName;
            }

            internal Parameter Find(string strName)
            {
                return Parameters.Find(p => p.Name.Equals(strName, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Whitespace separates tokens and '|' stands alone. A quoted string ends at its closing
        /// quote, so "a"-B is two tokens; {…} is one token holding its text.
        /// </summary>
        internal static List<Token> Tokenize(string strScript, IDictionary<string, object> variables)
        {
            List<Token> tokens = new List<Token>();
            int i = 0;
            while (i < strScript.Length)
            {
                char ch = strScript[i];
                if (char.IsWhiteSpace(ch))
                {
                    i++;
                }
                else if (ch == '|')
                {
                    tokens.Add(new Token { IsPipe = true });
                    i++;
                }
                else if (IsQuote(ch))
                {
                    // Only double quotes, typographic ones included, start a string here. A single
                    // quote is read as part of a word, whereas PowerShell reads '…' as a literal
                    // string.
                    tokens.Add(new Token { Value = ReadString(strScript, ref i, variables) });
                }
                else if (ch == '{')
                {
                    int iEnd = strScript.IndexOf('}', i);
                    if (iEnd < 0)
                        throw new InvalidOperationException("Missing closing '}' in statement block.");
                    // The block ends at the first '}', so nested braces are not paired as
                    // PowerShell pairs them.
                    tokens.Add(new Token { Value = strScript.Substring(i + 1, iEnd - i - 1).Trim() });
                    i = iEnd + 1;
                }
                else if (ch == '-' && i + 1 < strScript.Length && char.IsLetter(strScript[i + 1]))
                {
                    int iStart = ++i;
                    while (i < strScript.Length && IsNameChar(strScript[i]))
                        i++;
                    Token parameter = new Token { IsParameter = true, Text = strScript.Substring(iStart, i - iStart) };
                    if (i < strScript.Length && strScript[i] == ':')
                    {
                        parameter.IsBound = true;
                        i++;
                    }
                    tokens.Add(parameter);
                }
                else
                {
                    int iStart = i;
                    while (i < strScript.Length && !char.IsWhiteSpace(strScript[i]) && strScript[i] != '|' && !IsQuote(strScript[i]))
                        i++;
                    tokens.Add(Word(strScript.Substring(iStart, i - iStart), variables));
                }
            }
            return tokens;
        }

        /// <summary>
        /// Splits the tokens into the commands of a pipeline. A parameter takes the token after it
        /// as its value unless that is another parameter or a pipe; then it is a switch.
        /// </summary>
        internal static List<Command> Parse(List<Token> tokens)
        {
            List<Command> commands = new List<Command>();
            Command command = null;
            for (int i = 0; i < tokens.Count; i++)
            {
                Token token = tokens[i];
                if (token.IsPipe)
                {
                    if (command == null)
                        throw new InvalidOperationException("An empty pipe element is not allowed.");
                    command = null;
                }
                else if (command == null)
                {
                    command = new Command(Convert.ToString(token.Value, CultureInfo.InvariantCulture));
                    commands.Add(command);
                }
                else if (token.IsParameter)
                {
                    Token next = i + 1 < tokens.Count ? tokens[i + 1] : null;
                    // Whether a parameter takes a value is decided by the next token alone.
                    // PowerShell instead asks the cmdlet whether the parameter is a switch, so
                    // here -Confirm x makes x the value of Confirm.
                    bool bHasValue = next != null && !next.IsPipe && (token.IsBound || !next.IsParameter);
                    if (token.IsBound && !bHasValue)
                        throw new InvalidOperationException("Missing an argument for parameter '" + token.Text + "'.");
                    command.Parameters.Add(new Parameter { Name = token.Text, Value = bHasValue ? next.Value : true, IsSwitch = !bHasValue });
                    if (bHasValue)
                        i++;
                }
                else
                {
                    command.Arguments.Add(token.Value);
                }
            }
            if (command == null && tokens.Count > 0)
                throw new InvalidOperationException("An empty pipe element is not allowed.");
            return commands;
        }

        /// <summary>
        /// Select-Object: keeps only the named properties ("A,B") of each object.
        /// </summary>
        internal static Collection<PSObject> Select(Collection<PSObject> input, List<object> arguments)
        {
            List<string> names = new List<string>();
            foreach (object argument in arguments)
            {
                foreach (string strName in Convert.ToString(argument, CultureInfo.InvariantCulture).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    names.Add(strName.Trim());
            }

            Collection<PSObject> output = new Collection<PSObject>();
            foreach (PSObject obj in input)
            {
                PSObject selected = new PSObject();
                foreach (string strName in names)
                {
                    PSPropertyInfo info = obj.Properties[strName];
                    selected.Properties.Add(info != null ? info.Name : strName, info != null ? info.Value : null);
                }
                output.Add(selected);
            }
            return output;
        }

        /// <summary>
        /// Inside double quotes a backtick takes the next character literally and $name is
        /// replaced by the variable's value, empty when it is unset.
        /// </summary>
        static string ReadString(string strScript, ref int i, IDictionary<string, object> variables)
        {
            StringBuilder sb = new StringBuilder();
            for (i++; i < strScript.Length && !IsQuote(strScript[i]); i++)
            {
                char ch = strScript[i];
                if (ch == '`' && i + 1 < strScript.Length)
                {
                    // Any escaped character is kept as it is, so `n gives n here, while PowerShell
                    // turns `n into a newline and `t into a tab.
                    sb.Append(strScript[++i]);
                }
                else if (ch == '$' && i + 1 < strScript.Length && IsNameChar(strScript[i + 1]))
                {
                    int iStart = i + 1;
                    while (i + 1 < strScript.Length && IsNameChar(strScript[i + 1]))
                        i++;
                    object value;
                    variables.TryGetValue(strScript.Substring(iStart, i + 1 - iStart), out value);
                    sb.Append(value);
                }
                else
                {
                    sb.Append(ch);
                }
            }
            if (i >= strScript.Length)
                throw new InvalidOperationException("The string is missing the terminator: \".");
            i++;
            return sb.ToString();
        }

        /// <summary>
        /// $true and $false are booleans, $name a variable, whole numbers ints, the rest strings.
        /// </summary>
        static Token Word(string strWord, IDictionary<string, object> variables)
        {
            if (strWord[0] != '$')
            {
                int iNumber;
                // A whole number outside the int range stays a string here, while PowerShell gives
                // it a larger numeric type.
                bool bNumber = int.TryParse(strWord, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out iNumber);
                return new Token { Value = bNumber ? (object)iNumber : strWord };
            }

            string strName = strWord.Substring(1);
            bool bValue;
            if (bool.TryParse(strName, out bValue))
                return new Token { Value = bValue };

            object value;
            variables.TryGetValue(strName, out value);
            return new Token { IsVariable = true, Text = strName, Value = value };
        }

        static bool IsNameChar(char ch)
        {
            return char.IsLetterOrDigit(ch) || ch == '_';
        }

        /// <summary>
        /// PowerShell takes the typographic double quotes as double quotes too.
        /// </summary>
        static bool IsQuote(char ch)
        {
            return ch == '"' || ch == '\u201C' || ch == '\u201D' || ch == '\u201E';
        }
    }
}
