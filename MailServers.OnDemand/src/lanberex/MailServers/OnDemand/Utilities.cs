/*
 * Connects an EWS ExchangeService and runs PowerShell scripts against the local Exchange install,
 * logging each step through one static logger. ConnectExchangeService sets credentials and tries
 * the configured EWS URL. If that fails, it finds the URL by autodiscovery from the email address,
 * then confirms the final URL with a one-folder FindFolders call that EWSActionHandler retries.
 * ExecutePowerShellScript writes the script to a uniquely named temp .ps1 file, starts
 * powershell.exe, captures its output and then deletes the file. Failures come back as Errors
 * codes or false, not as exceptions.
 */
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Net.Security;
using System.Diagnostics;

using Microsoft.Exchange.WebServices.Autodiscover;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Win32;
using lanberex.MailServers.OnDemand.Utils;

using System.Management.Automation;

namespace lanberex.MailServers.OnDemand
{
    public static class Utilities
    {
        static lanberex.Logging.Logger logger = new lanberex.Logging.Logger();

        /// <summary>
        /// Returns the empty string for null, so callers can log or concatenate any object without
        /// a null check.
        /// </summary>
        public static string SafeToString(object obj)
        {
            if (obj == null)
                return "";

            return obj.ToString();
        }

        public static string GetTemporaryFile(string extn)
        {
            string temporaryFile = string.Empty;
            if(!extn.StartsWith("."))
                extn = "." + extn;

            // Path.GetTempFileName creates a zero-byte file on disk, so the returned path already
            // exists and the caller must delete it.
            temporaryFile = System.IO.Path.GetTempFileName();
            return temporaryFile;

        }
        /// <summary>
        /// Points the service at url and tests it by listing at most one folder under the mailbox
        /// root, with up to 3 attempts. Any failure returns false instead of throwing, including a
        /// malformed url that the Uri constructor rejects. service.Url keeps the tested value even
        /// when the test fails.
        /// </summary>
        private static bool CheckAutodiscoveryURL(ExchangeService service, string url)
        {
            try
            {
                logger.Trace("Utilities::CheckDiscoveredURL", "Using ews URL:" + url);
                service.Url = new Uri(url);
                // check commands against discovered URL
                EWSActionHandler eh = new EWSActionHandler(3);
                eh.Do<FindFoldersResults>(() => { return service.FindFolders(WellKnownFolderName.Root, new FolderView(1)); });
            }
            catch (Exception ex)
            {
                logger.Error("Utilities::CheckDiscoveredURL", "Test operation failed for cached URL! Exception: [{0}], [{1}]", ex.Message, ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns ERROR_SUCCESS (0) with a_eService.Url set to a tested endpoint, or one of
        /// ERROR_USER_HAS_NO_MAILBOX, ERROR_AUTODISCOVER_FAILED or ERROR_EXCHANGE_NOT_CONNECTED.
        /// Any unexpected exception, such as a null service or a null settings string, is logged
        /// and mapped to ERROR_EXCHANGE_NOT_CONNECTED.
        /// </summary>
        public static int ConnectExchangeService(ref ExchangeService a_eService)
        {
            try
            {
                // The callback is process-wide, so from here on every HTTPS request in the
                // process, not only EWS, accepts a server certificate only when it has no policy
                // errors.
                ServicePointManager.ServerCertificateValidationCallback = 
                    delegate (object obj, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
                    {
                        return errors == SslPolicyErrors.None;
                    };

                string pass = Settings.Domain;
                a_eService.Credentials = new WebCredentials(Settings.userCredentials.name, Settings.userCredentials.password, Settings.userCredentials.domain);

                // A configured URL that passes the test call skips autodiscovery. An empty URL, or
                // one that fails the test, falls through to discovery by email address.
                bool needAutoDiscover = false;
                // See if using or auto discovering should be used
                if (Settings.userCredentials.ewsURL.Length > 0)
                {
                    if (!CheckAutodiscoveryURL(a_eService, Settings.userCredentials.ewsURL))
                    {
                        needAutoDiscover = true;
                    }
                }
                else
                {
                    logger.Trace("Utilities::ConnectExchangeService", "No EWS url given, performing auto-discovery");
                    needAutoDiscover = true;
                }

                logger.Trace("Utilities::ConnectExchangeService", "Should perform autodiscovery: {0}", needAutoDiscover.ToString());


                if (needAutoDiscover)
                {
                    // auto discovery
                    if (Settings.userCredentials.email.Length <= 0)
                    {
                        // Autodiscovery needs the mailbox address, so an empty email ends the
                        // attempt before any request is sent.
                        int retCode = lanberex.MailServers.Constants.Errors.ERROR_USER_HAS_NO_MAILBOX;
                        logger.Error("Utilities::ConnectExchangeService", "Cannot perform autodiscovery becuase email address is empty. Returning {0}", retCode.ToString());
                        return retCode;
                    }

                    AutodiscoverRedirectionUrlValidationCallback a_reCallback =
                    delegate(string redirectionURL)
                    {
                        Uri redirectionUri;
                        return Uri.TryCreate(redirectionURL, UriKind.Absolute, out redirectionUri)
                            && redirectionUri.Scheme == Uri.UriSchemeHttps;
                    };
                
                    logger.Trace("Utilities::ConnectExchangeService", "Performing auto-discovery...");
                    try
                    {
                        // On success AutodiscoverUrl stores the endpoint it found in
                        // a_eService.Url, which the final check below reads.
                        a_eService.AutodiscoverUrl(Settings.userCredentials.email, a_reCallback);
                    }
                    catch (AutodiscoverRemoteException autodiscExc)
                    {
                        logger.Error("Utilities::ConnectExchangeService", "Exchange service discover exception. Error code: {0}, Message: {1}, Call stack: {2}", autodiscExc.Error.ErrorCode, autodiscExc.Error.Message, autodiscExc.ToString());
                        // Only remote error code 500 is reported as a missing mailbox. Every other
                        // remote error, and any other exception below, becomes
                        // ERROR_AUTODISCOVER_FAILED.
                        if (autodiscExc.Error.ErrorCode == 500)
                        {
                            // Invalid Mailbox
                            return lanberex.MailServers.Constants.Errors.ERROR_USER_HAS_NO_MAILBOX;
                        }

                        // Probably bad account credentials
                        return lanberex.MailServers.Constants.Errors.ERROR_AUTODISCOVER_FAILED;
                    }
                    catch (Exception ex)
                    {
                        logger.Error("Utilities::ConnectExchangeService", "Autodiscover exception: {0}, Call stack: {1}", ex.Message, ex.ToString());
                        return lanberex.MailServers.Constants.Errors.ERROR_AUTODISCOVER_FAILED;
                    }
                }

                

                logger.Trace("Utilities::ConnectExchangeService", "Testing discovered url: {0}", a_eService.Url.ToString());

                // The final check runs on both paths, so a configured URL that already passed is
                // tested a second time before success is returned.
                if (!CheckAutodiscoveryURL(a_eService, a_eService.Url.ToString()))
                {
                    return lanberex.MailServers.Constants.Errors.ERROR_EXCHANGE_NOT_CONNECTED;
                }

                return Constants.Errors.ERROR_SUCCESS;

            }
            catch (Exception ex)
            {
                logger.Fatal("Utilities::ConnectExchangeService", "Exception: [{0}] [{1}]", ex.Message, ex.ToString());
                return lanberex.MailServers.Constants.Errors.ERROR_EXCHANGE_NOT_CONNECTED;
            }

        }

        /// <summary>
        /// Gets a temporary PowerShell script name in the temp directory
        /// </summary>
        /// <returns>The full path of the temporary script</returns>
        public static string GetTempScriptName()
        {
            string temppath = System.IO.Path.GetTempPath();
            if (!System.IO.Directory.Exists(temppath))
                System.IO.Directory.CreateDirectory(temppath);

            string tempname = "";
            // Tries up to 100 random names of the form epss_<random>.ps1 and stops at the first
            // one not on disk. The file is not created here, and if all 100 names exist the last
            // one is still returned.
            for (int i = 0; i < 100; i++)
            {
                tempname = temppath + @"\" + "epss_" + System.IO.Path.GetRandomFileName() + ".ps1";
                if (!System.IO.File.Exists(tempname))
                {
                    break;
                }
            }

            return tempname;
        }

        /// <summary>
        /// Executes the specifed powershell script in a new powershell process
        /// </summary>
        /// <param name="a_sScript">The script to be executed</param>
        /// <param name="a_bConnectToExchangeServer">Specifies if powershell should connect to an exchange server</param>
        /// <param name="exitCode">The exit code from running the script</param>
        /// <returns>Whether the script executed successfully (not exit code)</returns>
        public static bool ExecutePowerShellScript(string a_sScript, bool a_bConnectToExchangeServer, ref int exitCode)
        {
            // sw and tempname are declared outside the try so the finally block can close a writer
            // left open by an exception and delete the script file.
            StreamWriter sw = null;
            string tempname = "";

            try
            {
                tempname = GetTempScriptName();

                // Create the temporary PS file
                logger.Trace("Utilities::ExecutePowerShellScript", "Creating file  {0}", tempname);
                sw = System.IO.File.CreateText(tempname);
                sw.Write(a_sScript);
                sw.Close(); sw = null;
                logger.Trace("Utilities::ExecutePowerShellScript", "Created!");

                string powerShellPath = System.Environment.SystemDirectory + @"\WindowsPowerShell\v1.0\powershell.exe";
                logger.Trace("Utilities::ExecutePowerShellScript", "Powershell path: " + powerShellPath);

                // Get the exchange directory which contains the ExShell.psc1
                string exppath = ExchangeInfo.Info.installPath;
                logger.Trace("Utilities::ExecutePowerShellScript", "Exchange installation path: " + exppath);

                // Generate parameters
                string parameters = "";
                // With a_bConnectToExchangeServer, PowerShell dot-sources Bin\RemoteExchange.ps1,
                // runs Connect-ExchangeServer -auto, then calls the temp script with &. Otherwise
                // it loads the Bin\ExShell.psc1 console file and runs the script by path. For
                // example, C:\Temp\epss_x.ps1 gives -command ".'<install>\Bin\RemoteExchange.ps1';
                // Connect-ExchangeServer -auto; & 'C:\Temp\epss_x.ps1'".
                if (a_bConnectToExchangeServer)
                {
                    exppath = System.IO.Path.Combine(exppath, @"Bin\RemoteExchange.ps1");

                    parameters = "-command \".'" + exppath + "'; Connect-ExchangeServer -auto; & '" + tempname + "'\"";
                }
                else
                {
                    exppath = System.IO.Path.Combine(exppath, @"Bin\ExShell.psc1");
                    parameters = "-PSConsoleFile \"" + exppath + "\" -Command \"" + tempname + "\"";
                }

                logger.Trace("Utilities::ExecutePowerShellScript", "Running [{0}] with parameters [{1}]...", powerShellPath, parameters);

                // Run a second process with the powershell process
                ProcessStartInfo powerShellStartInfo = new ProcessStartInfo(powerShellPath, parameters);
                // Both streams are redirected so their text can be logged, and redirection
                // requires UseShellExecute to be false.
                powerShellStartInfo.RedirectStandardError = true;
                powerShellStartInfo.RedirectStandardOutput = true;
                powerShellStartInfo.UseShellExecute = false;
                powerShellStartInfo.CreateNoWindow = false;

                Process processObj = null;
                exitCode = 0;

                string strstdout = "";
                string strstderr = "";

                processObj = Process.Start(powerShellStartInfo);

                // Standard error is read in the background while standard output is read here, so
                // a script that fills one pipe never waits on a reader busy with the other. The read
                // after the loop picks up anything left once the process has exited.
                System.Threading.Tasks.Task<string> stderrReader = processObj.StandardError.ReadToEndAsync();
                while (! processObj.HasExited)
                {
                    strstdout += processObj.StandardOutput.ReadToEnd();
                }
                strstdout += processObj.StandardOutput.ReadToEnd();
                strstderr += stderrReader.Result;

                // ExitCode must be read before Close, because Close releases the process
                // information that ExitCode depends on.
                exitCode = processObj.ExitCode;

                processObj.Close();

                if (strstdout.Length > 0)
                {
                    logger.Trace("Utilities::ExecutePowerShellScript", "Standard output for script is: \n{0}", strstdout);
                }
                if (strstderr.Length > 0)
                {
                    logger.Error("Utilities::ExecutePowerShellScript", "Standard error for script is: \n{0}", strstderr);
                }

                logger.Trace("Utilities::ExecutePowerShellScript", "Done!");
                // true only means the process ran; whether the script itself failed shows only in
                // exitCode.
                return true;
            }
            catch (System.ComponentModel.Win32Exception w32exception)
            {
                // Process.Start throws Win32Exception when powershell.exe cannot be started; that
                // case is logged and reported like any other exception.
                logger.Fatal("Utilities::ExecutePowerShellScript", "Exception: {0}, {1}", w32exception.Message, w32exception.ToString());
                return false;
            }
            catch (Exception ex)
            {
                logger.Fatal("Utilities::ExecutePowerShellScript", "Exception: {0}, {1}", ex.Message, ex.ToString());
                return false;
            }
            finally
            {
                if (sw != null)
                {
                    sw.Close();
                }

                // Runs after both success and failure, so the temp script is removed either way.
                // An empty tempname means GetTempScriptName threw and there is no file to delete.
                if (tempname.Length > 0)
                {
                    // Delete the temporary PS file
                    System.IO.File.Delete(tempname);
                }
            }
        }

        /// <summary>
        /// Executes the specifed powershell script in a new powershell process
        /// </summary>
        /// <param name="a_sScript">The script to be executed</param>
        /// <param name="a_bConnectToExchangeServer">Specifies if powershell should connect to an exchange server</param>
        /// <returns>False on failure to execite script, not the processes's exit code</returns>
        public static bool ExecutePowerShellScript(string a_sScript, bool a_bConnectToExchangeServer)
        {
            // Overload for callers that only need to know whether the process ran; the exit code
            // is discarded.
            int exitCode = 0;
            return ExecutePowerShellScript(a_sScript, a_bConnectToExchangeServer, ref exitCode);
        }

    }
}
