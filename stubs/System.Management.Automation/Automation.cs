// Stand-in for PowerShell's hosting API: Mono cannot run PowerShell, so a runspace keeps one process of the
// PowerShell tool (pwsh, found on PATH) and sends it each pipeline. Output objects come back as JSON and become
// PSObjects whose property lookup ignores case, as PowerShell's does; errors go to the error stream.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Management.Automation.Runspaces;

namespace System.Management.Automation
{
    public class PSPropertyInfo
    {
        internal PSPropertyInfo(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public object Value { get; set; }
    }

    public class PSMemberInfoCollection<T> : IEnumerable<T> where T : PSPropertyInfo
    {
        private Dictionary<string, T> members = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);

        internal void Add(T member)
        {
            members[member.Name] = member;
        }

        /// <summary>The member of that name, case ignored; null when there is none</summary>
        public T this[string name]
        {
            get
            {
                T member;
                return members.TryGetValue(name, out member) ? member : null;
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return members.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class PSObject
    {
        /// <summary>
        /// Only a JSON object read back from pwsh, a dictionary, gets properties here, so any other
        /// value has an empty Properties, unlike a real PSObject, which adapts the members of
        /// whatever it wraps.
        /// </summary>
        internal PSObject(object value)
        {
            Properties = new PSMemberInfoCollection<PSPropertyInfo>();
            IDictionary<string, object> fields = value as IDictionary<string, object>;
            if (fields != null)
            {
                foreach (KeyValuePair<string, object> field in fields)
                {
                    Properties.Add(new PSPropertyInfo(field.Key, field.Value));
                }
            }
            BaseObject = value;
        }

        public object BaseObject { get; private set; }

        public PSMemberInfoCollection<PSPropertyInfo> Properties { get; private set; }

        public override string ToString()
        {
            return BaseObject == null ? "" : BaseObject.ToString();
        }
    }

    public class ErrorRecord
    {
        internal ErrorRecord(string message)
        {
            Message = message;
        }

        internal string Message { get; private set; }

        public override string ToString()
        {
            return Message;
        }
    }

    public class DataAddedEventArgs : EventArgs
    {
        internal DataAddedEventArgs(int index)
        {
            Index = index;
        }

        public int Index { get; private set; }
    }

    public class PSDataCollection<T> : IEnumerable<T>
    {
        private List<T> items = new List<T>();

        public event EventHandler<DataAddedEventArgs> DataAdded;

        public T this[int index]
        {
            get { lock (items) { return items[index]; } }
        }

        public void Add(T item)
        {
            int index;
            lock (items)
            {
                items.Add(item);
                index = items.Count - 1;
            }
            EventHandler<DataAddedEventArgs> handler = DataAdded;
            if (handler != null)
            {
                handler(this, new DataAddedEventArgs(index));
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            lock (items)
            {
                return items.ToList().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class PSDataStreams
    {
        internal PSDataStreams()
        {
            Error = new PSDataCollection<ErrorRecord>();
        }

        public PSDataCollection<ErrorRecord> Error { get; private set; }
    }

    public class PowerShell : IDisposable
    {
        private StringBuilder pipeline = new StringBuilder();
        private Thread worker;
        private ManualResetEvent completed = new ManualResetEvent(false);

        private PowerShell()
        {
            Streams = new PSDataStreams();
        }

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        public Runspace Runspace { get; set; }

        public PSDataStreams Streams { get; private set; }

        public PowerShell AddScript(string script)
        {
            pipeline.Append(pipeline.Length > 0 ? " | " : "").Append(". { ").Append(script).Append(" }");
            return this;
        }

        public PowerShell AddCommand(string command)
        {
            pipeline.Append(pipeline.Length > 0 ? " | " : "").Append("& '").Append(command.Replace("'", "''")).Append("'");
            return this;
        }

        /// <summary>
        /// A terminating error, such as a throw in the script, is caught by the pwsh loop and lands
        /// in Streams.Error here, whereas the real Invoke throws it.
        /// </summary>
        public Collection<PSObject> Invoke()
        {
            PSDataCollection<PSObject> output = new PSDataCollection<PSObject>();
            Run(output);
            return new Collection<PSObject>(output.ToList());
        }

        /// <summary>Runs the pipeline on a thread of its own; each output object is added to output as it comes</summary>
        public IAsyncResult BeginInvoke<TInput, TOutput>(PSDataCollection<TInput> input, PSDataCollection<PSObject> output)
        {
            completed.Reset();
            worker = new Thread(() =>
            {
                try
                {
                    Run(output);
                }
                catch (Exception e)
                {
                    Streams.Error.Add(new ErrorRecord(e.Message));
                }
                finally
                {
                    completed.Set();
                }
            });
            worker.IsBackground = true;
            worker.Start();
            return new AsyncResult(completed);
        }

        /// <summary>Stops the running pipeline: its runspace's process ends</summary>
        public void Stop()
        {
            if (Runspace != null)
            {
                Runspace.Kill();
            }
            completed.WaitOne(5000);
        }

        private void Run(PSDataCollection<PSObject> output)
        {
            Runspace.Execute(pipeline.ToString(), item => output.Add(item), message => Streams.Error.Add(new ErrorRecord(message)));
        }

        public void Dispose()
        {
            completed.Close();
        }

        private class AsyncResult : IAsyncResult
        {
            private ManualResetEvent done;

            public AsyncResult(ManualResetEvent done_)
            {
                done = done_;
            }

            public object AsyncState
            {
                get { return null; }
            }

            public WaitHandle AsyncWaitHandle
            {
                get { return done; }
            }

            public bool CompletedSynchronously
            {
                get { return false; }
            }

            public bool IsCompleted
            {
                get { return done.WaitOne(0); }
            }
        }
    }
}

namespace System.Management.Automation.Runspaces
{
    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace()
        {
            return new Runspace();
        }
    }

    /// <summary>One pwsh process; each pipeline is sent as one line of base64 text, and every output line
    /// comes back as ##PSO#JSON (an object) or ##PSE#text (an error), then a line ##PSEND#</summary>
    public class Runspace : IDisposable
    {
        /// <summary>
        /// Objects cross as JSON of depth 3, so deeper members arrive as strings, and values come
        /// back as dictionaries, arrays, numbers and strings, not as the live .NET objects the real
        /// API returns.
        /// </summary>
        private const string Loop =
            "$ErrorActionPreference = 'Continue'; " +
            "while ($true) { $line = [Console]::In.ReadLine(); if ($null -eq $line) { break }; " +
            "try { . ([scriptblock]::Create([Text.Encoding]::UTF8.GetString([Convert]::FromBase64String($line)))) 2>&1 | ForEach-Object { " +
            "if ($_ -is [System.Management.Automation.ErrorRecord]) { [Console]::Out.WriteLine('##PSE#' + ($_.ToString() -replace \"`r?`n\", ' ')) } " +
            "else { [Console]::Out.WriteLine('##PSO#' + (ConvertTo-Json -InputObject $_ -Depth 3 -Compress)) } } } " +
            "catch { [Console]::Out.WriteLine('##PSE#' + ($_.ToString() -replace \"`r?`n\", ' ')) }; " +
            "[Console]::Out.WriteLine('##PSEND#') }";

        private Process process;
        private object runLock = new object();

        public void Open()
        {
            string loop = Convert.ToBase64String(Encoding.Unicode.GetBytes(Loop));
            ProcessStartInfo start = new ProcessStartInfo("pwsh", "-NoLogo -NoProfile -NonInteractive -EncodedCommand " + loop);
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.StandardOutputEncoding = Encoding.UTF8;
            process = Process.Start(start);
            process.ErrorDataReceived += (sender, e) => { };
            process.BeginErrorReadLine();
        }

        internal void Kill()
        {
            try
            {
                process.Kill();
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>Runs a pipeline</summary>
        internal void Execute(string script, Action<PSObject> output, Action<string> error)
        {
            lock (runLock)
            {
                process.StandardInput.WriteLine(Convert.ToBase64String(Encoding.UTF8.GetBytes(script)));
                process.StandardInput.Flush();
                JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null && line != "##PSEND#")
                {
                    if (line.StartsWith("##PSO#"))
                    {
                        output(new PSObject(json.DeserializeObject(line.Substring(6))));
                    }
                    else if (line.StartsWith("##PSE#"))
                    {
                        error(line.Substring(6));
                    }
                }
                if (line == null)
                {
                    error("The PowerShell process has ended.");
                }
            }
        }

        public void Dispose()
        {
            if (process != null && !process.HasExited)
            {
                process.StandardInput.Close();
                process.WaitForExit(5000);
                Kill();
            }
        }
    }
}
