// Stand-in for an Exchange organisation: read from the plain-text file that the environment variable EXCHANGE_ORG
// names (empty when none is set). One item a line; blank lines and lines that start with # are skipped:
//   Server HOST              a host on which the organisation answers remote PowerShell
//   Account USER PASSWORD    an account; the password is the rest of the line
//   Mailbox | UnifiedGroup   starts a record; each Property=Value line after it is one of its properties
using System.Collections.Generic;
using System.IO;

namespace System.Management.Automation
{
    internal sealed class Organisation
    {
        internal HashSet<string> Servers { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal Dictionary<string, string> Accounts { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal List<List<KeyValuePair<string, string>>> Mailboxes { get; } = new List<List<KeyValuePair<string, string>>>();

        internal List<List<KeyValuePair<string, string>>> UnifiedGroups { get; } = new List<List<KeyValuePair<string, string>>>();

        internal static Organisation Load()
        {
            Organisation organisation = new Organisation();
            string path = Environment.GetEnvironmentVariable("EXCHANGE_ORG");
            if (string.IsNullOrEmpty(path))
            {
                return organisation;
            }
            List<KeyValuePair<string, string>> record = null;
            foreach (string line in File.ReadAllLines(path))
            {
                if (line.Trim().Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                string[] words = line.Split(new[] { ' ' }, 3);
                switch (words[0])
                {
                    case "Server":
                        organisation.Servers.Add(words[1]);
                        break;
                    case "Account":
                        organisation.Accounts[words[1]] = words[2];
                        break;
                    case "Mailbox":
                        record = new List<KeyValuePair<string, string>>();
                        organisation.Mailboxes.Add(record);
                        break;
                    case "UnifiedGroup":
                        record = new List<KeyValuePair<string, string>>();
                        organisation.UnifiedGroups.Add(record);
                        break;
                    default:
                        int equals = line.IndexOf('=');
                        record.Add(new KeyValuePair<string, string>(line.Substring(0, equals), line.Substring(equals + 1)));
                        break;
                }
            }
            return organisation;
        }
    }
}
