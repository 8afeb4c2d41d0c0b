/*
 * Helpers that start the built MailServers.OnDemand.exe through the stubs/run script with chosen
 * environment settings and standard input, and that make throwaway copies of the example
 * organization file and a Mono registry folder for tests to point those settings at.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

// Runs the built on-demand scanner as its users start it: stubs/run MailServers.OnDemand.exe ARGS
static class OnDemandProgram
{
    /// <summary>
    /// Four parents up from the test's output folder is taken as the repository root, which holds
    /// examples, stubs and the scanner's build output.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));

    /// <summary>A copy of the example organization file, for a test to change</summary>
    public static string CopyOfOrganization()
    {
        string copy = Path.Combine(Path.GetTempPath(), "organization-" + Guid.NewGuid().ToString("N") + ".json");
        File.Copy(Path.Combine(Root, "examples", "OnDemand", "organization.json"), copy);
        return copy;
    }

    /// <summary>A Mono registry that holds an Exchange install of the key given (e.g. exchangeserver/v14) at stubs/exchange</summary>
    public static string Registry(string versionKey)
    {
        string registry = Path.Combine(Path.GetTempPath(), "registry-" + Guid.NewGuid().ToString("N"));
        string setup = Path.Combine(registry, "LocalMachine", "software", "microsoft", versionKey, "setup");
        Directory.CreateDirectory(setup);
        // In Mono's file-based registry this values.xml holds the setup key's values, so
        // MsiInstallPath points at stubs/exchange.
        File.WriteAllText(Path.Combine(setup, "values.xml"), "<values>\n<value name=\"MsiInstallPath\"\ntype=\"string\">" + Path.Combine(Root, "stubs", "exchange") + "</value>\n</values>\n");
        return registry;
    }

    public static int Run(IDictionary<string, string> environment, string input, out string output, params string[] args)
    {
        // Arguments are joined with single spaces and not quoted, so one that holds a space
        // reaches the program as two.
        ProcessStartInfo start = new ProcessStartInfo(Path.Combine(Root, "stubs", "run"), Path.Combine(Root, "MailServers.OnDemand", "bin", "Debug", "net48", "MailServers.OnDemand.exe") + " " + string.Join(" ", args));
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
            // Output is read to its end before WaitForExit, since a child blocked on a full output
            // pipe would never exit.
            output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
