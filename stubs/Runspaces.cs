// Stand-in for Windows PowerShell's hosting API (System.Management.Automation.Runspaces), which
// cannot run here: only the members that CmdletWrapper calls. Commands are read by CommandText and
// the Exchange cmdlets are served by ExchangeOrganization.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace System.Management.Automation.Runspaces
{
    public class RunspaceConfiguration
    {
        static readonly string[] m_knownSnapIns = {
            "Microsoft.Exchange.Management.PowerShell.Admin",   // Exchange 2007
            "Microsoft.Exchange.Management.PowerShell.E2010"    // Exchange 2010
        };

        internal readonly List<string> m_snapIns = new List<string>();

        RunspaceConfiguration()
        {
        }

        public static RunspaceConfiguration Create()
        {
            return new RunspaceConfiguration();
        }

        /// <summary>
        /// Knows only the two Exchange snap-ins; any other name throws.
        /// </summary>
        public PSSnapInInfo AddPSSnapIn(string strName, out PSSnapInException warning)
        {
            warning = null;
            if (Array.FindIndex(m_knownSnapIns, s => string.Equals(s, strName, StringComparison.OrdinalIgnoreCase)) < 0)
                throw new PSSnapInException("The Windows PowerShell snap-in '" + strName + "' is not installed on this machine.");

            m_snapIns.Add(strName);
            return new PSSnapInInfo();
        }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(RunspaceConfiguration runspaceConfiguration)
        {
            return new Runspace(runspaceConfiguration);
        }
    }

    public class Runspace
    {
        readonly RunspaceConfiguration m_configuration;
        readonly Dictionary<string, object> m_variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        bool m_bOpened = false;

        internal Runspace(RunspaceConfiguration runspaceConfiguration)
        {
            m_configuration = runspaceConfiguration;
        }

        public void Open()
        {
            // Opening only sets a flag, unlike PowerShell's Open, which loads the configured
            // snap-ins.
            m_bOpened = true;
        }

        public void Close()
        {
            m_bOpened = false;
        }

        /// <summary>
        /// Runs one line: a variable assignment, or a pipeline whose first command is an Exchange
        /// cmdlet and whose later commands are Select-Object. A failure throws, as a terminating
        /// error does.
        /// </summary>
        internal Collection<PSObject> Invoke(string strScript)
        {
            if (!m_bOpened)
                throw new InvalidOperationException("The runspace is not opened.");

            List<CommandText.Token> tokens = CommandText.Tokenize(strScript, m_variables);
            // Only the form $name = value, in exactly three tokens, is taken as an assignment.
            // PowerShell also assigns the results of commands and expressions.
            if (tokens.Count == 3 && tokens[0].IsVariable && "=".Equals(tokens[1].Value))
            {
                m_variables[tokens[0].Text] = tokens[2].Value;
                return new Collection<PSObject>();
            }

            Collection<PSObject> results = null;
            foreach (CommandText.Command command in CommandText.Parse(tokens))
            {
                if (command.Name.Equals("select", StringComparison.OrdinalIgnoreCase) || command.Name.Equals("Select-Object", StringComparison.OrdinalIgnoreCase))
                    results = CommandText.Select(results ?? new Collection<PSObject>(), command.Arguments);
                else if (results != null)
                    throw new InvalidOperationException("'" + command.Name + "' cannot take pipeline input here.");
                else if (m_configuration.m_snapIns.Count == 0)
                    throw new InvalidOperationException("The term '" + command.Name + "' is not recognized as the name of a cmdlet, function, script file, or operable program.");
                else
                    results = ExchangeOrganization.Run(command);
            }
            return results ?? new Collection<PSObject>();
        }
    }

    public class RunspaceInvoke : IDisposable
    {
        Runspace m_runspace;

        public RunspaceInvoke(Runspace runspace)
        {
            m_runspace = runspace;
        }

        public Collection<PSObject> Invoke(string strScript)
        {
            if (m_runspace == null)
                throw new ObjectDisposedException("RunspaceInvoke");
            return m_runspace.Invoke(strScript);
        }

        public void Dispose()
        {
            m_runspace = null;
        }
    }
}
