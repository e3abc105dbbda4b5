/*
 * Each test writes a command file of action, user, password and server, runs the program on a
 * temporary copy of its build output, and compares what the program leaves in that file with the
 * expected listing or error message.
 */
using System.Diagnostics;

// Runs the built exe as its caller does: a command file beside it, mono with MONO_IOMAP=all, and the stand-in's sample organisation.
public class ProgramTests
{
    /// <summary>
    /// Four levels up from the test output folder is taken as the repository root, which holds src
    /// and stubs.
    /// </summary>
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));

    /// <summary>
    /// The closing quotes set the indentation that is stripped, and the blank line above them
    /// leaves one final newline, so the text ends in SharedMailbox followed by \n.
    /// </summary>
    private const string SampleMailboxes = """
        <<NEW_MAILBOX>>
        <<DisplayName>>Alice Archer
        <<Alias>>alice
        <<PrimarySmtpAddress>>alice@example.org
        <<RecipientTypeDetails>>UserMailbox
        <<NEW_MAILBOX>>
        <<DisplayName>>Bob Baker
        <<Alias>>bob
        <<PrimarySmtpAddress>>bob@example.org
        <<RecipientTypeDetails>>UserMailbox
        <<NEW_MAILBOX>>
        <<DisplayName>>Front Desk
        <<Alias>>frontdesk
        <<PrimarySmtpAddress>>frontdesk@example.org
        <<RecipientTypeDetails>>SharedMailbox

        """;

    private static string Run(string commandFile)
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            foreach (string file in Directory.GetFiles(Path.Combine(Root, "src", "bin", "Debug", "net48")))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            // The same file is read back after exit, so the program's output is expected to
            // replace the commands it read there.
            string path = Path.Combine(folder, "SysazoCreateMB.txt");
            File.WriteAllText(path, commandFile);
            ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(folder, "Program.exe"));
            start.Environment["MONO_IOMAP"] = "all";
            start.Environment["EXCHANGE_ORG"] = Path.Combine(Root, "stubs", "exchange-org.txt");
            using (Process process = Process.Start(start)!)
            {
                process.WaitForExit();
            }
            return File.ReadAllText(path);
        }
        finally
        {
            // Runs even when copying or starting the process throws, so no temporary folder is
            // left behind.
            Directory.Delete(folder, true);
        }
    }

    private static string CommandFile(string action, string user, string password, string server)
    {
        // For example ("GET_ALL_MAILBOXES", "u", "", "") gives GET_ALL_MAILBOXES\n\nu\n\n\n\n\n,
        // so an empty password or server still keeps its place.
        return action + "\n\n" + user + "\n\n" + password + "\n\n" + server + "\n";
    }

    [Fact]
    public void MailboxesAreListedFromTheServer()
    {
        Assert.Equal(SampleMailboxes, Run(CommandFile("GET_ALL_MAILBOXES", "admin@example.org", "Pa55 word!", "exchange.example.org")));
    }

    [Fact]
    public void MailboxesAreListedThroughTheOnlineModuleWhenNoServerIsGiven()
    {
        Assert.Equal(SampleMailboxes, Run(CommandFile("GET_ALL_MAILBOXES", "admin@example.org", "", "")));
    }

    [Fact]
    public void GroupAddressesAreListed()
    {
        Assert.Equal("<<NEW_MAILBOX>>\nsales@example.org\n<<NEW_MAILBOX>>\nstaff@example.org\n", Run(CommandFile("GET_ALL_GROUOPS", "admin@example.org", "", "")));
    }

    [Fact]
    public void RefusedPasswordIsWrittenAsTheWholeFile()
    {
        // No trailing newline is expected, as the error message is the whole file.
        Assert.Equal("Connecting to remote server exchange.example.org failed with the following error message : Access is denied.",
            Run(CommandFile("GET_ALL_MAILBOXES", "admin@example.org", "wrong", "exchange.example.org")));
    }

    [Theory]
    [InlineData("GET_ALL_GROUOPS")]
    [InlineData("GET_ALL_MAILBOXES")]
    public void RefusedOnlineSignInIsWrittenAsTheWholeFile(string action)
    {
        Assert.Equal("User 'nobody@example.org' is not an account of the organisation.", Run(CommandFile(action, "nobody@example.org", "secret", "")));
    }
}
