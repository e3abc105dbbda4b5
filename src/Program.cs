/*
 * Reads a request from a text file next to the executable, runs the matching Exchange query
 * through PowerShell, and overwrites that same file with the results or, on failure, with the
 * error message. Main calls RunScript, which takes the action, user name, password and server name
 * from the odd-numbered lines and dispatches to GetAllGroupsEXO, GetAllUsers or GetAllUsersEXO.
 * The two EXO methods work in a local runspace: they make sure the NuGet provider and the
 * ExchangeOnlineManagement module are present, import the module, connect, query and disconnect.
 * GetAllUsers instead opens a remote runspace with basic credentials. Each query method writes
 * blocks that start with a "<<NEW_MAILBOX>>" line, and exceptions that escape RunScript are caught
 * in Main.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Management.Automation.Runspaces;
using System.Management.Automation;
using System.Linq;
using System.Security;
using System.Security.Principal;
using System.Text;

using System.Security.Authentication;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace BridaLio
{
    /// <summary>
    /// Static holder for the entry point and its helpers; the only state that outlives a call is
    /// the process-wide network settings assigned by the EXO methods.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Any exception escaping RunScript lands here, so whoever reads the file afterwards
            // finds either results or an error text.
            try
            {
                 RunScript();
            }
            catch (Exception ex)
            {
                string exeLocation = Path.GetDirectoryName(Application.ExecutablePath);
                // This is the same file RunScript reads the request from, so errors are reported
                // back through it.
                exeLocation = exeLocation + "\\SysazoCreateMB.txt";
                try
                {
                    // Truncate requires the file to exist and empties it, so the message replaces
                    // the file's contents rather than being appended; if opening or writing fails,
                    // the inner catch drops that second error.
                    FileStream MyFileStream = new FileStream(exeLocation, FileMode.Truncate, FileAccess.Write);
                    StreamWriter sw = new StreamWriter(MyFileStream);
                    sw.Write(ex.Message);
                    sw.Close();
                }
                catch (Exception ex2)
                {
                }

            }


        }


        /// <summary>
        /// Parses the request file and runs at most one query. A missing or unreadable file leaves
        /// every field empty, so neither action string matches and nothing runs.
        /// </summary>
        private static void RunScript()
        {
            string exeLocation = Path.GetDirectoryName(Application.ExecutablePath);
            exeLocation = exeLocation + "\\SysazoCreateMB.txt";
            // The empty defaults matter: if strServerName stays empty, the hosted-endpoint attempt
            // with its fallback is chosen below.
            string strAction = "";
            string strPassword = "";
            string strUserName = "";
            string strServerName = "";
            string strLine = "";

            try
            {
                FileStream MyFileStream = new FileStream(exeLocation, FileMode.Open, FileAccess.Read);
                int numLine = 0;
                StreamReader sr = new StreamReader(MyFileStream);
                // Read lines from the file until the end of
                // the file is reached.
                while ((strLine = sr.ReadLine()) != null)
                {
                    // The count starts at 1 so the case labels match physical line numbers; for
                    // example, a six-line file fills the action, user name and password and leaves
                    // the server name empty.
                    numLine++;
                    switch (numLine)
                    {
                        case 1:
                            strAction = strLine;
                            break;
                        case 3:
                            strUserName = strLine;
                            break;
                        case 5:
                            // Only one line has number 5, so this concatenation simply yields that
                            // line.
                            strPassword = strPassword + strLine;
                            break;
                        case 7:
                            strServerName = strLine;
                            break;
                        case 8:
                            break;
                        case 9:
                            break;
                        default:
                            break;
                    }

                }
                // Closing here releases the file so the query methods can reopen it with Truncate
                // for writing.
                sr.Close();
            }
            catch (Exception ex)
            {
            }

            // This is an exact, case-sensitive comparison against the action text exactly as
            // spelled here.
            if (strAction == "GET_ALL_GROUOPS")
                GetAllGroupsEXO(strUserName, strPassword);

            if (strAction == "GET_ALL_MAILBOXES")
            {


                // With a server name, only the remote runspace is tried, and any failure there
                // propagates up to Main.
                if (strServerName != "")
                {
                    GetAllUsers(strUserName, strPassword, strServerName);
                }
                else
                {
                    // With no server name, the hosted endpoint is tried first with basic
                    // credentials; any exception from it switches to the module-based path, which
                    // connects by user principal name.
                    try
                    {
                        GetAllUsers(strUserName, strPassword, strServerName);
                    }
                    catch (Exception ex)
                    {
                        GetAllUsersEXO(strUserName, strPassword);
                    }
                }

            }
        }

        //Code for installing Nuget =======================================================================================================

        public static bool GetIfNugetInstalled()
        {
            Boolean boolIsInstalled = false;
            try
            {
                using (PowerShell ps = PowerShell.Create())
                using (Runspace runspace = RunspaceFactory.CreateRunspace())
                {
                    runspace.Open();

                    ps.Runspace = runspace;
                    ps.AddScript("Get-PackageProvider -name Nuget -ListAvailable");
                    Collection<PSObject> PSOutput = ps.Invoke();

                    foreach (PSObject outputItem in PSOutput)
                    {
                        outputItem.ToString();

                        foreach (PSPropertyInfo prop in outputItem.Properties)
                        {
                            string strName = prop.Name;
                            object objValue = prop.Value;
                            // Only the Version property is inspected; all other properties fall
                            // through.
                            if (strName == "Version") {
                                string strVersion = objValue.ToString();
                            
                                // This is a Contains test rather than equality, so any version
                                // text that includes this string counts as installed.
                                if (strVersion.Contains("2.8.5.201"))
                                {
                                    boolIsInstalled = true;
                                    // The break leaves only the property loop; later providers are
                                    // still scanned, but nothing sets the flag back to false.
                                    break;
                                }

                            }
                        }

                   
                    }
                    runspace.Close();
                }
            }
            catch (Exception ex) { }
            return boolIsInstalled;
        }



        /// <summary>
        /// Runs strCmd as a script in its own runspace and returns true only when the error stream
        /// is empty. Each error record is appended to strError, followed by CRLF. An exception from
        /// Open or Invoke is swallowed and returns false, possibly with strError partly filled.
        /// </summary>
        public static Boolean InstallComponent(string strCmd, ref string strError)
        {
            Boolean bResult = false;
            try
            {
                using (PowerShell ps = PowerShell.Create())
                using (Runspace runspace = RunspaceFactory.CreateRunspace())
                {
                    runspace.Open();

                    ps.Runspace = runspace;
                    ps.AddScript(strCmd);
                    ps.Invoke();
                    if (ps.Streams.Error.Count > 0)
                    {
                        // j captures the error count once, and loop indexes the records from 0 to
                        // count-1.
                        for (int j = ps.Streams.Error.Count, loop = 0; loop < j; loop++)
                        {
                            strError = strError + ps.Streams.Error[loop].ToString();
                            strError = strError + "\r\n";
                        }

                        bResult = false;
                    }
                    else
                    {
                        bResult = true;
                    }
                    runspace.Close();
                }
            }
            catch (Exception ex) { }
            return bResult;
        }

        //******************************************************************************************************************************

        static SecureString String2SecureString(String password)
        {
            // Copies the characters into a new SecureString one at a time; a null password throws
            // when Length is read.
            SecureString _password = new SecureString();

            for (int i = 0; i < password.Length; i++)
            {
                _password.AppendChar(password[i]);
            }

            return _password;
        }

        //Execute Command-like cmdlet Get-UnifiedGroup with parameter ResultSize set to unlimited for getting all groups
        private static void GetAllGroupsEXO(string strUserName, string myPassword)
        {

            // This assignment sets the allowed protocols for every later connection in the
            // process, not only for this method's connection.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            // The callback is process-wide: from here on, a server certificate is accepted only
            // when validation reported no errors.
            System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;


            if (GetIfNugetInstalled() == false)
            {
                string strError = "";
                // Installs the provider at the pinned version when the check fails; the return
                // value and strError are not examined.
                InstallComponent("Install-PackageProvider -Name Nuget -RequiredVersion \"2.8.5.201\" -Force", ref strError);
            }


            // One runspace carries the repository, module and connection state through every step
            // until Disconnect.
            using (Runspace rs = RunspaceFactory.CreateRunspace())
            {
                rs.Open();

                using (PowerShell shell = PowerShell.Create())
                {
                    //Code for setting PSGallery as a trusted repository
                    try
                    {
                        shell.Runspace = rs;
                        // Marking the gallery as trusted lets Install-Module below proceed without
                        // the untrusted-repository confirmation.
                        shell.AddCommand("set-psRepository");
                        shell.AddParameter("Name", "PSGallery");
                        shell.AddParameter("installationPolicy", "trusted");
                        shell.Invoke();
                    }
                    catch (Exception ex) { }
                    // AddCommand appends to the current pipeline, so each step clears it first;
                    // otherwise the next Invoke would pipe the previous command into the new one.
                    shell.Commands.Clear();

                    try
                    {
                        
                       // The check runs in a separate runspace, so it reports what is installed on
                       // the machine, not what this runspace has loaded.
                       if (GetIfAzureComponentIsInstalled("Get-InstalledModule -Name ExchangeOnlineManagement") == false)
                        { 
                            shell.Runspace = rs;
                            shell.AddCommand("Install-Module");
                            shell.AddParameter("Name", "ExchangeOnlineManagement");
                            shell.Invoke();
                        }
                    }
                    catch (Exception ex) { }
                    shell.Commands.Clear();

                    //Code for importing Exchange Online shell module
                    try
                    {


                        // The import runs whether or not the install above succeeded, and its
                        // failures are swallowed; a missing module then shows up when
                        // Connect-ExchangeOnline is invoked.
                        shell.Runspace = rs;
                        shell.AddCommand("Import-Module");
                        shell.AddParameter("Name", "ExchangeOnlineManagement");
                        shell.Invoke();
                    }
                    catch (Exception ex) { }
                    shell.Commands.Clear();

                    // Only the user principal name is passed to Connect-ExchangeOnline.
                    shell.AddCommand("Connect-ExchangeOnline");
                    shell.AddParameter("UserPrincipalName", strUserName);
                    try
                    {
                        shell.Invoke();
                    }
                    catch (Exception ex)
                    {
                        // A connection failure ends the method: the runspace is closed and only
                        // the message is rethrown, for Main to write to the file.
                        rs.Close();
                        throw new System.Exception(ex.Message);
                    }
                    shell.Commands.Clear();

                    //$allGroups = Get-UnifiedGroup -ResultSize unlimited
                    shell.AddCommand("Get-UnifiedGroup");
                    // The value unlimited removes the cmdlet's default result cap, so every group
                    // is returned.
                    shell.AddParameter("ResultSize", "unlimited");
                    shell.Invoke();
                    Collection<PSObject> PSOutput = shell.Invoke();

                    string exeLocation = Path.GetDirectoryName(Application.ExecutablePath);
                    exeLocation = exeLocation + "\\SysazoCreateMB.txt";
                    // Truncate empties the request file, so the results replace the request text.
                    FileStream MyFileStream = new FileStream(exeLocation, FileMode.Truncate, FileAccess.Write);
                    StreamWriter sw = new StreamWriter(MyFileStream);

                    try
                    {
                        foreach (PSObject outputItem in PSOutput)
                        {
                            // A marker line opens each group's block; at most the address line
                            // follows, so two groups produce marker, address, marker, address.
                            sw.WriteLine("<<NEW_MAILBOX>>");
                            outputItem.ToString();

                            foreach (PSPropertyInfo prop in outputItem.Properties)
                            {
                                string strResult = "";
                                string strName = prop.Name;
                                object objValue = prop.Value;
                                // Only PrimarySmtpAddress is kept; when it is null or empty, the
                                // block has just its marker.
                                if ((objValue != null) && (strName != "") && (strName == "PrimarySmtpAddress"))
                                {
                                    strResult = objValue.ToString();
                                    if (strResult != "")
                                    {                                        
                                        sw.WriteLine(strResult);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Closing before the rethrow flushes what was already written, so the file
                        // keeps the blocks completed so far.
                        sw.Close();
                        throw new System.Exception(ex.Message);
                    }

                    sw.Close();
                    shell.Commands.Clear();

                    //Code for Disconnecting Exchange Online
                    shell.AddCommand("Disconnect-ExchangeOnline");
                    shell.Invoke();
                }
                rs.Close();
            }
        }

        /// <summary>
        /// Runs strCmd in its own runspace and treats the component as present only when no error
        /// record was written and at least one object came back; an exception also yields false.
        /// </summary>
        public static Boolean GetIfAzureComponentIsInstalled(String strCmd)
        {
            Boolean bResult = false;
            try
            {
                using (PowerShell ps = PowerShell.Create())
                using (Runspace runspace = RunspaceFactory.CreateRunspace())
                {
                    runspace.Open();

                    ps.Runspace = runspace;
                    ps.AddScript(strCmd);
                    Collection<PSObject> PSOutput = ps.Invoke();
                    if (ps.Streams.Error.Count > 0)
                    {                    
                        bResult = false;
                    }
                    else
                    {
                        if (PSOutput.Count == 0)
                        {
                            bResult = false;
                        }
                        else
                        {
                            bResult = true;
                        }
                    }
                    runspace.Close();
                }
            }
            catch (Exception ex) { }
            return bResult;
        }




        /// <summary>
        /// Follows the same setup, connection and disconnect sequence as GetAllGroupsEXO, but
        /// queries mailboxes and writes every property instead of only the address.
        /// </summary>
        private static void GetAllUsersEXO(string strUserName, string myPassword)
        {

            // This assignment also affects every other connection the process makes later.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls |System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;


            if (GetIfNugetInstalled() == false)
            {
                string strError = "";
                InstallComponent("Install-PackageProvider -Name Nuget -RequiredVersion \"2.8.5.201\" -Force", ref strError);
            }

           using (Runspace rs = RunspaceFactory.CreateRunspace())
            {
                rs.Open();

                using (PowerShell shell = PowerShell.Create())
                {
                    //Code for setting PSGallery as a trusted repository
                    try
                    {
                        shell.Runspace = rs;
                        shell.AddCommand("set-psRepository");
                        shell.AddParameter("Name", "PSGallery");
                        shell.AddParameter("installationPolicy", "trusted");
                        shell.Invoke();
                    }
                    catch (Exception ex) { }
                    shell.Commands.Clear();

                    //Code for installing Exchange Online management module
                    try
                    {
                        
                        // Same installed-module check in a separate runspace as in the group
                        // query.
                        if (GetIfAzureComponentIsInstalled("Get-InstalledModule -Name ExchangeOnlineManagement") == false)
                        {
                            shell.Runspace = rs;
                            shell.AddCommand("Install-Module");
                            shell.AddParameter("Name", "ExchangeOnlineManagement");
                            shell.Invoke();
                        }
                    }
                    catch (Exception ex) { }
                    shell.Commands.Clear();


                    //Code for importing Exchange Online shell module
                    try
                    {
                      

                        shell.Runspace = rs;
                        shell.AddCommand("Import-Module");
                        shell.AddParameter("Name", "ExchangeOnlineManagement");
                        shell.Invoke();
                    }
                    catch (Exception ex) { }
                    shell.Commands.Clear();

                    // Failure here is rethrown after closing the runspace; when this method is the
                    // fallback from GetAllUsers, that exception reaches Main.
                    shell.AddCommand("Connect-ExchangeOnline");
                    shell.AddParameter("UserPrincipalName", strUserName);
                    try
                    {
                        shell.Invoke();
                    }
                    catch (Exception ex)
                    {
                        rs.Close();
                        throw new System.Exception(ex.Message);
                    }
                    shell.Commands.Clear();
                    shell.AddCommand("Get-Mailbox");
                    // The value unlimited returns every mailbox rather than the default capped
                    // number.
                    shell.AddParameter("ResultSize", "unlimited");
                    shell.Invoke();
                    Collection<PSObject> PSOutput = shell.Invoke();

                    string exeLocation = Path.GetDirectoryName(Application.ExecutablePath);
                    exeLocation = exeLocation + "\\SysazoCreateMB.txt";
                    // The file was just read by RunScript, so it exists, and Truncate replaces the
                    // request with the results.
                    FileStream MyFileStream = new FileStream(exeLocation, FileMode.Truncate, FileAccess.Write);
                    StreamWriter sw = new StreamWriter(MyFileStream);

                    try
                    {
                        foreach (PSObject outputItem in PSOutput)
                        {
                            // Each mailbox becomes a marker line followed by one line per property
                            // that has a value.
                            sw.WriteLine("<<NEW_MAILBOX>>");
                            outputItem.ToString();

                            foreach (PSPropertyInfo prop in outputItem.Properties)
                            {
                                string strResult = "";
                                string strName = prop.Name;
                                object objValue = prop.Value;
                                // Properties whose value is null, or whose string form is empty,
                                // are skipped.
                                if ((objValue != null) && (strName != ""))
                                {
                                    strResult = objValue.ToString();
                                    if (strResult != "")
                                    {
                                        // The property name is wrapped in double angle brackets in
                                        // front of its value; for example, Alias with the value
                                        // sales becomes <<Alias>>sales.
                                        strResult = "<<" + strName + ">>" + strResult;
                                        sw.WriteLine(strResult);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Flushes the partial output before rethrowing only the message.
                        sw.Close();
                        throw new System.Exception(ex.Message);
                    }
                    sw.Close();
                    shell.Commands.Clear();

                    //Code for Disconnecting Exchange Online
                    shell.AddCommand("Disconnect-ExchangeOnline");
                    shell.Invoke();
                }
                rs.Close();
            }
        }

        /// <summary>
        /// This is the process-wide callback set by the EXO methods: it returns true only when
        /// SslPolicyErrors is None, so a name mismatch, a chain error or a missing certificate each
        /// reject the connection.
        /// </summary>
        private static bool ValidateServerCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Queries all mailboxes through a remote PowerShell endpoint with basic authentication and
        /// writes them in the same marker-and-property format as GetAllUsersEXO.
        /// </summary>
        private static void GetAllUsers(string strUserName, string myPassword, string strServerName)
        {
            SecureString secPassword = new SecureString();
            // RunScript always passes a string, empty at worst, so this loop never receives null
            // from there.
            foreach (char c in myPassword)
            {
                secPassword.AppendChar(c);
            }
            PSCredential credential = new PSCredential(strUserName, secPassword);
            WSManConnectionInfo connectionInfo;

            if (strServerName == "")
            {
                connectionInfo = new WSManConnectionInfo(new Uri("https://ps.outlook.com/PowerShell-LiveID?PSVersion=2.0"), "http://schemas.microsoft.com/powershell/Microsoft.Exchange", credential);
            }
            else
            {
                connectionInfo = new WSManConnectionInfo(new Uri("https://" + strServerName), "http://schemas.microsoft.com/powershell/Microsoft.Exchange", credential);
            }
            // Basic authentication is used with the CA and CN checks left on, and up to 4
            // redirections are followed.
            connectionInfo.AuthenticationMechanism = AuthenticationMechanism.Basic;
            connectionInfo.SkipCACheck = false;
            connectionInfo.SkipCNCheck = false;
            connectionInfo.MaximumConnectionRedirectionCount = 4;

            // create Powershell runspace
            using (Runspace runspace = RunspaceFactory.CreateRunspace(connectionInfo))
            {
                // Open sends the credentials; its failures are not caught here, so they reach
                // RunScript's fallback or Main.
                runspace.Open();
                Command cmd = new Command("Get-Mailbox");
                cmd.Parameters.Add("-ResultSize", "unlimited");
                using (Pipeline pipeline = runspace.CreatePipeline())
                {
                    pipeline.Commands.Add(cmd);
                    ICollection<PSObject> results = new Collection<PSObject>();
                    try
                    {
                        // Invocation failures are rethrown carrying only the message.
                        results = pipeline.Invoke();
                    }
                    catch (Exception ex)
                    {
                        throw new System.Exception(ex.Message);
                    }
                    // Non-terminating errors from Get-Mailbox fail the whole call before anything
                    // is written. The message is "Error calling script." followed by each error on
                    // its own line.
                    if (pipeline.Error != null && pipeline.Error.Count > 0)
                    {
                        StringBuilder stringBuilder = new StringBuilder();
                        stringBuilder.AppendFormat("Error calling script.");
                        foreach (object obj in pipeline.Error.ReadToEnd())
                        {
                            stringBuilder.AppendFormat("{0}\n", obj.ToString());
                        }
                        throw new System.Exception(stringBuilder.ToString());
                    }
                    else
                    {



                        string exeLocation = Path.GetDirectoryName(Application.ExecutablePath);
                        exeLocation = exeLocation + "\\SysazoCreateMB.txt";
                        // This point is reached only when no error records were collected, and
                        // Truncate then replaces the request text.
                        FileStream MyFileStream = new FileStream(exeLocation, FileMode.Truncate, FileAccess.Write);
                        StreamWriter sw = new StreamWriter(MyFileStream);

                        try
                        {

                            foreach (PSObject outputItem in results)
                            {
                                // The same block layout as GetAllUsersEXO, so readers of the file
                                // can treat both paths alike.
                                sw.WriteLine("<<NEW_MAILBOX>>");
                                outputItem.ToString();

                                foreach (PSPropertyInfo prop in outputItem.Properties)
                                {
                                    string strResult = "";
                                    string strName = prop.Name;
                                    object objValue = prop.Value;
                                    if ((objValue != null) && (strName != ""))
                                    {
                                        strResult = objValue.ToString();
                                        if (strResult != "")
                                        {
                                            strResult = "<<" + strName + ">>" + strResult;
                                            sw.WriteLine(strResult);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Flushes the blocks written so far before rethrowing only the
                            // message.
                            sw.Close();
                            throw new System.Exception(ex.Message);
                        }
                        sw.Close();
                        // The pipeline is stopped and disposed once all output has been written
                        // and the file is closed.
                        pipeline.Stop();
                        pipeline.Dispose();
                    }



                }
            }
        }
    }
}
