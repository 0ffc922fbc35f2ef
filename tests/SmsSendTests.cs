using Library;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class SmsSendTests
{
    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "interface")).Parent.FullName;

    // Runs sms-send.exe as a user does: under mono, with MONO_IOMAP=all and path= a folder holding interface/.
    int Run(out string output, params string[] args)
    {
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sms-send.exe") + "\" \"path=" + dir + "\" "
            + string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardOutput = true };
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        using (var run = Process.Start(start))
        {
            output = run.StandardOutput.ReadToEnd();
            run.WaitForExit();
            return run.ExitCode;
        }
    }

    string Result(int reference)
    {
        return File.ReadAllText(Path.Combine(dir, "interface", "in-sms-send-" + reference.ToString("000000000") + ".txt"));
    }

    [Fact]
    public void HelpPrintsParametersWithResult0()
    {
        Assert.Equal(0, Run(out string output, "help"));
        Assert.Contains("returnemail", output);
        Assert.Contains("|result=0|", Result(0));
    }

    [Fact]
    public void MissingIdGivesResult500NamingIt()
    {
        Assert.Equal(500 % 256, Run(out _, "to=0400123456"));
        Assert.Contains("|result=500|meaning=missing mandatory parameter id|", Result(0));
    }

    [Fact]
    public void MissingCommandFileGivesResult501AndLogHidesPassword()
    {
        Assert.Equal(501 % 256, Run(out _, "id=office", "password=s3cret", "command=" + Path.Combine(dir, "none.txt")));
        Assert.Contains("|result=501|", Result(0));
        string log = File.ReadAllText(Path.Combine(dir, "sms-send.txt"));
        Assert.Contains("id=office", log);
        Assert.DoesNotContain("s3cret", log);
    }

    [Fact]
    public void ParametersKeepValueAfterFirstEqualsAndRejectUnknownNames()
    {
        var p = G.getParameters(new[] { "id=a", "message=Total=5", "colour=red" }, new[,] { { "id", "m", "", "" }, { "message", "o", "", "" }, { "ref", "o", "0", "" } });
        Assert.Equal("Total=5", p["message"]);
        Assert.Equal("0", p["ref"]);
        Assert.Contains("colour", p["error"]);
    }
}
