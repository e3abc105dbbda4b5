// Stand-in for Windows PowerShell's System.Management.Automation.Runspaces: a local runspace knows the package and
// module commands and, once ExchangeOnlineManagement is imported and signed in, the Exchange Online commands; a remote
// runspace on a server of the organisation knows Get-Mailbox. What is installed lasts for the process.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;

namespace System.Management.Automation.Runspaces
{
    /// <summary>
    /// Installed providers, modules and repository policies are static, so every runspace in the
    /// process shares them, while imported modules and sign-in state belong to one local runspace
    /// and decide which commands KnownCommands allows; a remote runspace checks its host and
    /// password against the organisation file in Open.
    /// </summary>
    public enum AuthenticationMechanism
    {
        Basic
    }

    public sealed class WSManConnectionInfo
    {
        internal Uri ConnectionUri { get; }

        internal PSCredential Credential { get; }

        public AuthenticationMechanism AuthenticationMechanism { get; set; }

        public bool SkipCACheck { get; set; }

        public bool SkipCNCheck { get; set; }

        public int MaximumConnectionRedirectionCount { get; set; }

        /// <summary>
        /// The shell URI and the options set after construction are ignored by this stub, though
        /// the real class uses them to connect.
        /// </summary>
        public WSManConnectionInfo(Uri uri, string shellUri, PSCredential credential)
        {
            ConnectionUri = uri;
            Credential = credential;
        }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace()
        {
            return new Runspace(null);
        }

        public static Runspace CreateRunspace(WSManConnectionInfo connectionInfo)
        {
            return new Runspace(connectionInfo);
        }
    }

    public sealed class Runspace : IDisposable
    {
        private const string ExchangeModule = "ExchangeOnlineManagement";

        private static readonly Dictionary<string, string> providers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> modules = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> repositoryPolicies = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private readonly WSManConnectionInfo connectionInfo;
        private readonly HashSet<string> importedModules = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private bool signedIn;

        internal Runspace(WSManConnectionInfo connectionInfo)
        {
            this.connectionInfo = connectionInfo;
        }

        public void Open()
        {
            // A local runspace returns at once; a remote one throws unless its host has a Server
            // line and the user and password match an Account line, instead of connecting over
            // WinRM.
            if (connectionInfo == null)
            {
                return;
            }
            Organisation organisation = Organisation.Load();
            string host = connectionInfo.ConnectionUri.Host;
            string failed = "Connecting to remote server " + host + " failed with the following error message : ";
            if (!organisation.Servers.Contains(host))
            {
                throw new InvalidOperationException(failed + "The WinRM client cannot process the request because the server name cannot be resolved.");
            }
            NetworkCredential credential = connectionInfo.Credential.Credential;
            string password;
            if (!organisation.Accounts.TryGetValue(credential.UserName, out password) || password != credential.Password)
            {
                throw new InvalidOperationException(failed + "Access is denied.");
            }
        }

        public void Close()
        {
        }

        public void Dispose()
        {
        }

        public Pipeline CreatePipeline()
        {
            return new Pipeline(this);
        }

        internal Collection<PSObject> Invoke(IEnumerable<Command> commands, List<ErrorRecord> errors)
        {
            Collection<PSObject> output = new Collection<PSObject>();
            foreach (Command command in commands)
            {
                foreach (PSObject item in Invoke(command, errors))
                {
                    output.Add(item);
                }
            }
            return output;
        }

        private IEnumerable<PSObject> Invoke(Command command, List<ErrorRecord> errors)
        {
            string commandName = command.CommandText.ToLowerInvariant();
            if (!KnownCommands().Contains(commandName))
            {
                throw new InvalidOperationException("The term '" + command.CommandText + "' is not recognized as the name of a cmdlet, function, script file, or operable program. Check the spelling of the name, or if a path was included, verify that the path is correct and try again.");
            }
            CommandParameterCollection parameters = command.Parameters;
            string name = parameters["Name"];
            switch (commandName)
            {
                case "get-packageprovider":
                    return Installed(providers, name);
                case "install-packageprovider":
                    providers[name] = parameters["RequiredVersion"] ?? "";
                    break;
                case "set-psrepository":
                    repositoryPolicies[name] = parameters["InstallationPolicy"];
                    break;
                case "get-installedmodule":
                    if (!modules.ContainsKey(name))
                    {
                        errors.Add(new ErrorRecord("No match was found for the specified search criteria and module names '" + name + "'."));
                    }
                    return Installed(modules, name);
                case "install-module":
                    string policy;
                    if (!providers.ContainsKey("NuGet"))
                    {
                        errors.Add(new ErrorRecord("NuGet provider is required to interact with NuGet-based repositories."));
                    }
                    else if (!repositoryPolicies.TryGetValue("PSGallery", out policy) || !policy.Equals("Trusted", StringComparison.OrdinalIgnoreCase))
                    {
                        errors.Add(new ErrorRecord("You are installing the modules from an untrusted repository 'PSGallery'."));
                    }
                    else
                    {
                        modules[name] = parameters["RequiredVersion"] ?? "";
                    }
                    break;
                case "import-module":
                    if (modules.ContainsKey(name))
                    {
                        importedModules.Add(name);
                    }
                    else
                    {
                        errors.Add(new ErrorRecord("The specified module '" + name + "' was not loaded because no valid module file was found in any module directory."));
                    }
                    break;
                case "connect-exchangeonline":
                    string user = parameters["UserPrincipalName"];
                    // Any user with an Account line signs in, with no password asked for, unlike
                    // the real cmdlet, which authenticates the user.
                    if (!Organisation.Load().Accounts.ContainsKey(user))
                    {
                        throw new InvalidOperationException("User '" + user + "' is not an account of the organisation.");
                    }
                    signedIn = true;
                    break;
                case "disconnect-exchangeonline":
                    signedIn = false;
                    break;
                case "get-mailbox":
                    return Records(Organisation.Load().Mailboxes, parameters["ResultSize"]);
                case "get-unifiedgroup":
                    return Records(Organisation.Load().UnifiedGroups, parameters["ResultSize"]);
            }
            return Enumerable.Empty<PSObject>();
        }

        private List<string> KnownCommands()
        {
            if (connectionInfo != null)
            {
                return new List<string> { "get-mailbox" };
            }
            List<string> known = new List<string> { "get-packageprovider", "install-packageprovider", "set-psrepository", "get-installedmodule", "install-module", "import-module" };
            if (importedModules.Contains(ExchangeModule))
            {
                known.AddRange(new[] { "connect-exchangeonline", "disconnect-exchangeonline" });
            }
            if (signedIn)
            {
                known.AddRange(new[] { "get-mailbox", "get-unifiedgroup" });
            }
            return known;
        }

        private static IEnumerable<PSObject> Installed(Dictionary<string, string> installed, string name)
        {
            string version;
            if (!installed.TryGetValue(name, out version))
            {
                return Enumerable.Empty<PSObject>();
            }
            return new[] { new PSObject(new[] { new KeyValuePair<string, string>("Name", name), new KeyValuePair<string, string>("Version", version) }) };
        }

        // Exchange returns 1000 records when no ResultSize is given.
        private static IEnumerable<PSObject> Records(List<List<KeyValuePair<string, string>>> records, string resultSize)
        {
            int count = resultSize == null ? 1000 : resultSize.Equals("unlimited", StringComparison.OrdinalIgnoreCase) ? int.MaxValue : int.Parse(resultSize);
            return records.Take(count).Select(record => new PSObject(record));
        }
    }

    public sealed class Command
    {
        internal string CommandText { get; }

        public CommandParameterCollection Parameters { get; } = new CommandParameterCollection();

        public Command(string command)
        {
            CommandText = command;
        }
    }

    public sealed class CommandParameterCollection
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal string this[string name]
        {
            get
            {
                object value;
                return values.TryGetValue(name, out value) ? Convert.ToString(value) : null;
            }
        }

        public void Add(string name, object value)
        {
            values[name.TrimStart('-')] = value;
        }
    }

    public sealed class Pipeline : IDisposable
    {
        private readonly Runspace runspace;
        private readonly List<ErrorRecord> errors = new List<ErrorRecord>();

        public Collection<Command> Commands { get; } = new Collection<Command>();

        public PipelineReader<ErrorRecord> Error { get; }

        internal Pipeline(Runspace runspace)
        {
            this.runspace = runspace;
            Error = new PipelineReader<ErrorRecord>(errors);
        }

        public Collection<PSObject> Invoke()
        {
            return runspace.Invoke(Commands, errors);
        }

        /// <summary>
        /// Stop does nothing here, whereas the real pipeline halts a running invocation.
        /// </summary>
        public void Stop()
        {
        }

        public void Dispose()
        {
        }
    }

    public sealed class PipelineReader<T>
    {
        private readonly List<T> items;

        public int Count => items.Count;

        internal PipelineReader(List<T> items)
        {
            this.items = items;
        }

        public Collection<T> ReadToEnd()
        {
            // Unlike the real reader, which consumes what it returns, this stub copies the list
            // and keeps it, so Count and later reads still see every error.
            return new Collection<T>(items);
        }
    }
}
