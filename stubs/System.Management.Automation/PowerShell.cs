// Stand-in for Windows PowerShell's System.Management.Automation: only the members that the program calls,
// running its commands against the Exchange organisation that the file named by EXCHANGE_ORG describes.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation.Runspaces;
using System.Net;
using System.Security;
using System.Text.RegularExpressions;

namespace System.Management.Automation
{
    /// <summary>
    /// Records commands and their parameters and passes them, with the Error list, to the assigned
    /// Runspace; AddScript here only splits one line into a command with parameters instead of
    /// running it as a script.
    /// </summary>
    public sealed class PowerShell : IDisposable
    {
        public Runspace Runspace { get; set; }

        public Collection<Command> Commands { get; } = new Collection<Command>();

        public PSDataStreams Streams { get; } = new PSDataStreams();

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        // Takes a one-line script: a command name, then -Name value pairs (a value may be in double quotes) and switches.
        public PowerShell AddScript(string script)
        {
            MatchCollection tokens = Regex.Matches(script, "\"([^\"]*)\"|\\S+");
            AddCommand(tokens[0].Value);
            for (int i = 1; i < tokens.Count; i++)
            {
                string name = tokens[i].Value;
                if (i + 1 < tokens.Count && !tokens[i + 1].Value.StartsWith("-"))
                {
                    i++;
                    AddParameter(name, tokens[i].Groups[1].Success ? tokens[i].Groups[1].Value : tokens[i].Value);
                }
                else
                {
                    AddParameter(name, true);
                }
            }
            return this;
        }

        public PowerShell AddCommand(string cmdlet)
        {
            Commands.Add(new Command(cmdlet));
            return this;
        }

        public PowerShell AddParameter(string parameterName, object value)
        {
            Commands[Commands.Count - 1].Parameters.Add(parameterName, value);
            return this;
        }

        public Collection<PSObject> Invoke()
        {
            // Real PowerShell opens a runspace of its own when none is set; this stub needs
            // Runspace assigned first.
            return Runspace.Invoke(Commands, Streams.Error);
        }

        public void Dispose()
        {
        }
    }

    public sealed class PSDataStreams
    {
        public List<ErrorRecord> Error { get; } = new List<ErrorRecord>();
    }

    public class ErrorRecord
    {
        private readonly string message;

        internal ErrorRecord(string message)
        {
            this.message = message;
        }

        public override string ToString()
        {
            return message;
        }
    }

    public class PSObject
    {
        public Collection<PSPropertyInfo> Properties { get; } = new Collection<PSPropertyInfo>();

        internal PSObject(IEnumerable<KeyValuePair<string, string>> properties)
        {
            foreach (KeyValuePair<string, string> property in properties)
            {
                Properties.Add(new PSPropertyInfo(property.Key, property.Value));
            }
        }
    }

    public class PSPropertyInfo
    {
        public string Name { get; }

        public object Value { get; }

        internal PSPropertyInfo(string name, object value)
        {
            Name = name;
            Value = value;
        }
    }

    public sealed class PSCredential
    {
        internal NetworkCredential Credential { get; }

        public PSCredential(string userName, SecureString password)
        {
            Credential = new NetworkCredential(userName, password);
        }
    }
}
