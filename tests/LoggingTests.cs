/*
 * Captures standard error and checks that lines from Context, Logger and LogTextWriter carry their
 * source name as a prefix, that braces in a message given no format arguments are printed as they
 * stand, and that a Trace line is left out at VERBOSE level.
 */
using System;
using System.IO;
using lanberex.Logging;
using Xunit;

public class LoggingTests
{
    [Fact]
    public void LinesGoToStandardErrorAndBracesWithoutArgumentsAreKept()
    {
        // Console.Error and Logger.Level are process-wide, so both are put back in finally.
        TextWriter savedError = Console.Error;
        Logger.LogLevel savedLevel = Logger.Level;
        StringWriter error = new StringWriter();
        try
        {
            Console.SetError(error);
            Logger.Level = Logger.LogLevel.VERBOSE;
            new Context("Test::Run").Fatal("script {exit 2001}");
            new Logger().Error("Test::Run", "code {0}", 7);
            new Logger().Trace("Test::Run", "not shown");
            using (LogTextWriter writer = new LogTextWriter("Errors", Logger.LogLevel.VERBOSE))
            {
                writer.Write("first line\r\nsecond");
            }
        }
        finally
        {
            Console.SetError(savedError);
            Logger.Level = savedLevel;
        }

        string log = error.ToString();
        Assert.Contains("Test::Run: script {exit 2001}", log);
        Assert.Contains("Test::Run: code 7", log);
        Assert.DoesNotContain("not shown", log);
        Assert.Contains("Errors: first line", log);
        Assert.Contains("Errors: second", log);
    }
}
