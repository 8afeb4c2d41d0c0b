/*
 * Wraps one PowerShell runspace, optionally loaded with Exchange management, and runs commands or
 * scripts in it. Synchronous calls return the whole output collection. Asynchronous calls pass
 * each output object to a consumer, which can end the run by returning false. Error records from
 * every invocation are written, one line each, to the host's Error writer as they arrive. An
 * Invoker remembers its latest asynchronous run in running and resets or signals the idle event
 * around it, so a caller can wait on GetWaitHandle for the run to end.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading;

using lanberex.Logging;

namespace lanberex.MailServers.Connectors
{
    /// <summary>
    /// Runs Exchange management commands in a PowerShell runspace
    /// </summary>
    public static class ExchangePowerShell
    {
        /// <summary>
        /// Receives each output object of an asynchronous invocation; false stops the invocation
        /// </summary>
        public delegate bool PSObjectConsumer(PSObject item);

        /// <summary>
        /// The setter turns null into TextWriter.Null, so the error handler in Prepare always has a
        /// writer. By default error records are discarded.
        /// </summary>
        public class HostUserInterface
        {
            private TextWriter error = TextWriter.Null;

            /// <summary>
            /// Where the error records of the invocations are written
            /// </summary>
            public TextWriter Error
            {
                get { return error; }
                set { error = value ?? TextWriter.Null; }
            }
        }

        public class InvokerHost
        {
            private HostUserInterface userInterface = new HostUserInterface();

            public HostUserInterface UserInterface
            {
                get { return userInterface; }
            }
        }

        /// <summary>
        /// A runspace that loads Exchange management the way Utilities.ExecutePowerShellScript does:
        /// dot-source Bin\RemoteExchange.ps1 of the Exchange install, then Connect-ExchangeServer -auto
        /// </summary>
        public static Invoker Create(bool loadExchangeManagement, bool connectToExchangeServer)
        {
            return new Invoker(loadExchangeManagement, connectToExchangeServer);
        }

        public class Invoker : IDisposable
        {
            private static Logger logger = new Logger();
            private InvokerHost host = new InvokerHost();
            private Runspace runspace;
            private PowerShell running;
            private ManualResetEvent idle = new ManualResetEvent(true);

            /// <summary>
            /// The runspace is opened before any script runs in it. With loadExchangeManagement
            /// false, connectToExchangeServer has no effect.
            /// </summary>
            internal Invoker(bool loadExchangeManagement, bool connectToExchangeServer)
            {
                runspace = RunspaceFactory.CreateRunspace();
                runspace.Open();

                if (loadExchangeManagement)
                {
                    // Dot-sourcing runs RemoteExchange.ps1 in the runspace's own scope, so the
                    // functions it defines, such as Connect-ExchangeServer, stay available to
                    // later invocations.
                    string script = ". '" + Path.Combine(ExchangeInfo.Info.installPath, "Bin", "RemoteExchange.ps1") + "'";
                    if (connectToExchangeServer)
                    {
                        script += "; Connect-ExchangeServer -auto";
                    }
                    logger.Trace("ExchangePowerShell::Invoker", "Loading Exchange management: {0}", script);
                    InvokeScript(script);
                }
            }

            public InvokerHost Host
            {
                get { return host; }
            }

            /// <summary>
            /// Binds the shell to the shared runspace and forwards each error record as it is
            /// added. e.Index picks out the record just added.
            /// </summary>
            private PowerShell Prepare(PowerShell shell)
            {
                shell.Runspace = runspace;
                shell.Streams.Error.DataAdded += delegate (object sender, DataAddedEventArgs e)
                {
                    host.UserInterface.Error.WriteLine(shell.Streams.Error[e.Index].ToString());
                };
                return shell;
            }

            public Collection<PSObject> InvokeCommand(string command)
            {
                logger.Trace("ExchangePowerShell::InvokeCommand", "{0}", command);
                // The shell is disposed once Invoke returns, and the returned output collection is
                // what remains of the call.
                using (PowerShell shell = Prepare(PowerShell.Create().AddCommand(command)))
                {
                    return shell.Invoke();
                }
            }

            public Collection<PSObject> InvokeScript(string script)
            {
                logger.Trace("ExchangePowerShell::InvokeScript", "{0}", script);
                using (PowerShell shell = Prepare(PowerShell.Create().AddScript(script)))
                {
                    return shell.Invoke();
                }
            }

            public void InvokeCommandAsync(string command, PSObjectConsumer consumer)
            {
                logger.Trace("ExchangePowerShell::InvokeCommandAsync", "{0}", command);
                InvokeAsync(PowerShell.Create().AddCommand(command), consumer);
            }

            public void InvokeScriptAsync(string script, PSObjectConsumer consumer)
            {
                logger.Trace("ExchangePowerShell::InvokeScriptAsync", "{0}", script);
                InvokeAsync(PowerShell.Create().AddScript(script), consumer);
            }

            /// <summary>
            /// Unlike the synchronous calls, this shell is kept in running so that ForceStop can
            /// reach it. The consumer is called from DataAdded once for each output object, in
            /// order.
            /// </summary>
            private void InvokeAsync(PowerShell shell, PSObjectConsumer consumer)
            {
                running = Prepare(shell);
                PSDataCollection<PSObject> output = new PSDataCollection<PSObject>();
                output.DataAdded += delegate (object sender, DataAddedEventArgs e)
                {
                    if (!consumer(output[e.Index]))
                    {
                        // Stop is queued on a thread-pool thread, so it runs outside the DataAdded
                        // handler that is delivering the output.
                        ThreadPool.QueueUserWorkItem(state => ForceStop());
                    }
                };
                // Reset happens before BeginInvoke, so GetWaitHandle is never signalled between
                // the start of the run and its registration below.
                idle.Reset();
                IAsyncResult result = shell.BeginInvoke<PSObject, PSObject>(null, output);
                // A one-shot wait with no timeout sets idle when the invocation completes,
                // including after it has been stopped.
                ThreadPool.RegisterWaitForSingleObject(result.AsyncWaitHandle, (state, timedOut) => idle.Set(), null, Timeout.Infinite, true);
            }

            /// <summary>
            /// Signaled when no asynchronous invocation is running
            /// </summary>
            public WaitHandle GetWaitHandle()
            {
                return idle;
            }

            /// <summary>
            /// Sets idle even when there is no running shell, which releases anyone waiting on
            /// GetWaitHandle at once.
            /// </summary>
            public void ForceStop()
            {
                PowerShell shell = running;
                if (shell != null)
                {
                    logger.Trace("ExchangePowerShell::ForceStop", "Stopping the running invocation");
                    shell.Stop();
                }
                idle.Set();
            }

            /// <summary>
            /// Disposes only the runspace.
            /// </summary>
            public void Dispose()
            {
                runspace.Dispose();
            }
        }
    }
}
