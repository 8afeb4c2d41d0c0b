using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

// Runs the built on-demand scanner as its users start it: stubs/run MailServers.OnDemand.exe ARGS
static class OnDemandProgram
{
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));

    public static int Run(IDictionary<string, string> environment, string input, out string output, params string[] args)
    {
        ProcessStartInfo start = new ProcessStartInfo(Path.Combine(Root, "stubs", "run"), Path.Combine(Root, "002_lanberex", "bin", "Debug", "net48", "MailServers.OnDemand.exe") + " " + string.Join(" ", args));
        start.UseShellExecute = false;
        start.RedirectStandardOutput = true;
        start.RedirectStandardInput = true;
        start.WorkingDirectory = Root;
        foreach (KeyValuePair<string, string> setting in environment)
        {
            start.EnvironmentVariables[setting.Key] = setting.Value;
        }
        using (Process process = Process.Start(start))
        {
            process.StandardInput.Write(input ?? "");
            process.StandardInput.Close();
            output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
