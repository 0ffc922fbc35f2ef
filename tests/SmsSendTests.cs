/*
 * End-to-end tests run sms-send.exe under mono in a fresh temporary folder and check its exit
 * code, console output, log and per-reference result files; one test calls G.getParameters
 * directly. Tests that need the gateway call StartPortal first, which sets port, so that Run
 * routes the program's HTTP traffic to that local process and Outbox reads what it recorded.
 * Dispose stops the process if it is still set and deletes the folder.
 */
using Library;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

public class SmsSendTests : IDisposable
{
    /// <summary>
    /// The GUID folder is the one kept, and its interface subfolder is created up front because
    /// Result reads from there.
    /// </summary>
    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "interface")).Parent.FullName;
    Process portal;
    int port;

    // Starts the portal's stand-in, stubs/portal.py, on a free port; Run then reaches it as the HTTP proxy.
    void StartPortal()
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "portal.py")))
            root = Path.GetDirectoryName(root);
        // Binding to port 0 makes the OS pick a free port, which is released at once so the script
        // can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        portal = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(root, "stubs", "portal.py") + "\" " + port + " \"" + Path.Combine(dir, "outbox.txt") + "\"") { UseShellExecute = false });
        // Polls every 100 ms until the script accepts a connection; once i reaches 100 the filter
        // stops matching and the SocketException fails the test.
        for (int i = 0; ; i++)
            try { new TcpClient("127.0.0.1", port).Close(); return; }
            catch (SocketException) when (i < 100) { System.Threading.Thread.Sleep(100); }
    }

    public void Dispose()
    {
        if (portal != null)
            portal.Kill();
        Directory.Delete(dir, true);
    }

    JObject[] Outbox()
    {
        return File.ReadAllLines(Path.Combine(dir, "outbox.txt")).Select(JObject.Parse).ToArray();
    }

    // Runs sms-send.exe as a user does: under mono, with MONO_IOMAP=all and path= a folder holding interface/.
    int Run(out string output, params string[] args)
    {
        // Every argument is quoted so a value with spaces, such as "to=(0400) 123-456", arrives as
        // one argument; path= always comes first.
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sms-send.exe") + "\" \"path=" + dir + "\" "
            + string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardOutput = true };
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        // The proxy is set only after StartPortal has chosen a port, so the other tests run
        // without one.
        if (port != 0)
            start.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:" + port;
        using (var run = Process.Start(start))
        {
            // Output is read to the end before waiting, so a full pipe cannot block the child
            // while the test waits for it to exit.
            output = run.StandardOutput.ReadToEnd();
            run.WaitForExit();
            return run.ExitCode;
        }
    }

    string Result(int reference)
    {
        // References are zero-padded to nine digits, so 192 gives in-sms-send-000000192.txt; runs
        // without ref= are read as reference 0.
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
        // Exit codes are compared modulo 256 because the process status keeps only the low byte:
        // 500 becomes 244.
        Assert.Equal(500 % 256, Run(out _, "to=0400123456"));
        Assert.Contains("|result=500|meaning=missing mandatory parameter id|", Result(0));
    }

    [Fact]
    public void MissingCommandFileGivesResult501AndLogHidesPassword()
    {
        Assert.Equal(501 % 256, Run(out _, "id=office", "password=s3cret", "command=" + Path.Combine(dir, "none.txt")));
        Assert.Contains("|result=501|", Result(0));
        // The log is sms-send.txt in the path folder; it must show the id but not the password
        // value.
        string log = File.ReadAllText(Path.Combine(dir, "sms-send.txt"));
        Assert.Contains("id=office", log);
        Assert.DoesNotContain("s3cret", log);
    }

    [Fact]
    public void ParametersKeepValueAfterFirstEqualsAndRejectUnknownNames()
    {
        var p = G.getParameters(new[] { "id=a", "message=Total=5", "colour=red" }, new[,] { { "id", "m", "", "" }, { "message", "o", "", "" } });
        Assert.Equal("Total=5", p["message"]);
        Assert.Contains("colour", p["error"]);
    }

    [Fact]
    public void SendsOneMessageThroughTheGateway()
    {
        StartPortal();
        Assert.Equal(1, Run(out _, "id=office", "to=(0400) 123-456", "message=Your booking is confirmed", "ref=192", "name=Smith", "site=3", "returnphone=0299990000", "returnemail=desk@example.org"));
        var sent = Outbox().Single();
        Assert.Equal("0400123456", (string)sent["toPhone"]);
        Assert.Equal("Your booking is confirmed", (string)sent["text"]);
        Assert.Equal(new[] { "192", "Smith", "3", "0299990000", "desk@example.org" }, new[] { "reference", "name", "site", "fromPhone", "email" }.Select(k => (string)sent[k]));
        Assert.Contains("|result=1|meaning=Success {1}|", Result(192));
    }

    [Fact]
    public void BackupTakesWhatTheGatewayRefuses()
    {
        StartPortal();
        Assert.Equal(1, Run(out _, "id=office", "to=04ab", "message=Hello", "ref=5"));
        var sent = Outbox().Single();
        // The gateway refuses 04ab, so the message goes to the backup with an sms: prefix.
        Assert.Equal(new[] { "sms:04ab", "Hello", "True" }, new[] { "message", "text", "backup" }.Select(k => (string)sent[k]));
        Assert.Contains("|result=1|meaning=Success {1}|", Result(5));

        Assert.Equal(1003 % 256, Run(out _, "id=office", "to=0400123456", "message=", "ref=6"));
        Assert.Contains("|result=1003|meaning=backup: no text to send|", Result(6));

        // With the portal gone both replies are empty: the backup is still tried, and its failure is recorded.
        portal.Kill();
        portal.WaitForExit();
        // Cleared so Dispose skips Kill on the process that has already exited.
        portal = null;
        Assert.Equal(1003 % 256, Run(out _, "id=office", "to=0400123456", "message=Hello", "ref=7"));
        Assert.Contains("|result=1003|", Result(7));
    }

    [Fact]
    public void BatchSendsEachRecordWhole()
    {
        StartPortal();
        string file = Path.Combine(dir, "batch.txt");
        File.WriteAllLines(file, new[] { "|ref=201|to=0400111222|message=Total=5 today|", "and more tomorrow", "|ref=202|to=0400333444|message=See you|" });
        Assert.Equal(1, Run(out _, "id=office", "command=" + file));
        // The second line carries no |name=value| fields, so it is expected to join the previous
        // record's message after a newline rather than be sent alone.
        Assert.Equal(new[] { "Total=5 today\nand more tomorrow", "See you" }, Outbox().Select(m => (string)m["text"]));
        Assert.Contains("|result=1|", Result(201));
        Assert.Contains("|result=1|", Result(202));
    }
}
