using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using NUnit.Framework;
using MeltaTec;

// Each test works in its own temp folder; the server tests drive stubs/powershell.exe.
public class Tests
{
    static readonly string Repo = Path.GetFullPath(Path.Combine(TestContext.CurrentContext.TestDirectory, "../../../.."));
    string dir;

    [SetUp] public void Make() { dir = Path.Combine(Path.GetTempPath(), "gxt" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); }
    [TearDown] public void Drop() { try { Run("stop"); } catch { } try { Directory.Delete(dir, true); } catch { } }

    static byte[] Payload(string name, byte[] data, string magic)
    {
        MemoryStream ms = new MemoryStream();
        BinaryWriter w = new BinaryWriter(ms);
        w.Write(new byte[40]);
        w.Write(1); w.Write(name); w.Write((long)data.Length); w.Write(data);
        w.Write(40L); w.Write(Encoding.ASCII.GetBytes(magic));
        return ms.ToArray();
    }

    string Extract(byte[] file)
    {
        string f = Path.Combine(dir, "s.exe"), o = Path.Combine(dir, "out");
        File.WriteAllBytes(f, file);
        Directory.CreateDirectory(o);
        try { GartelixSetup.Extract(f, o, delegate { }); return File.ReadAllText(Path.Combine(o, "a.txt")); }
        catch (Exception e) { return e.Message; }
    }

    [Test] public void ExtractReadsPayloadAndRejectsDamage()
    {
        byte[] good = Payload("a.txt", Encoding.ASCII.GetBytes("hello"), "CBTSFX01");
        Assert.AreEqual("hello", Extract(good));
        StringAssert.Contains("no installation data", Extract(Payload("a.txt", new byte[5], "CBTSFX02")));
        StringAssert.Contains("damaged", Extract(Payload("../a.txt", new byte[5], "CBTSFX01")));
        byte[] cut = Payload("a.txt", new byte[5000], "CBTSFX01");
        Array.Copy(cut, cut.Length - 16, cut, 100, 16);
        Array.Resize(ref cut, 116);
        Assert.That(Extract(cut), Does.Not.Contain("\0"));
    }

    [Test] public void NormalizeInstallDirAndQuote()
    {
        Assert.AreEqual(Path.Combine(dir, "UNICBTC"), GartelixSetup.NormalizeInstallDir(dir));
        Assert.AreEqual(Path.Combine(dir, "UNICBTC"), GartelixSetup.NormalizeInstallDir(" " + Path.Combine(dir, "unicbtc").Replace("unicbtc", "UNICBTC") + " "));
        Assert.AreEqual("plain", GartelixSetup.Quote("plain"));
        Assert.AreEqual("\"a b\"", GartelixSetup.Quote("a \"b"));
        Assert.AreEqual("\"\"", GartelixSetup.Quote(""));
    }

    int Run(string action)
    {
        App.ToolsDir = Path.Combine(dir, "tools");
        App.RootDir = dir;
        App.ServerScript = Path.Combine(App.ToolsDir, "GARTELIX-Server.ps1");
        return App.RunServerScript(action, 30000);
    }

    void Install(string port)
    {
        Directory.CreateDirectory(Path.Combine(dir, "tools"));
        File.WriteAllText(Path.Combine(dir, "tools", "GARTELIX-Server.ps1"), "");
        File.WriteAllText(Path.Combine(dir, "tools", "server.ini"), "=x\r\nhttp_port_preferred=" + port + "\r\nhttp_port = " + port + "\r\nhttp_port=1\r\n");
    }

    [Test] public void ServerStartsAnswersHealthAndStops()
    {
        Install("8871");
        Assert.AreEqual(0, Run("start"));
        Assert.AreEqual("8871", App.Port());
        Assert.AreEqual("http://127.0.0.1:8871/", App.BaseUrl());
        Assert.AreEqual(new[] { "Administration", "http://127.0.0.1:8871/gartelix/admin/" }, App.Addresses()[0]);
        StringAssert.DoesNotStartWith("state=", App.StatusText());
        try { new WebClient().DownloadString(App.BaseUrl() + "gartelix/student/"); } catch (WebException) { }
        Assert.AreEqual(1, App.ActiveCandidates());
        Assert.AreEqual(0, Run("restart"));
        Assert.AreEqual(0, Run("stop"));
        Assert.AreEqual(-1, App.ActiveCandidates());
        StringAssert.Contains("state=stopped", File.ReadAllText(Path.Combine(dir, "tools", "server-status.txt")));
    }

    [Test] public void PortFallsBackAndBusyPortFails()
    {
        Install("0");
        Run("status");
        Assert.AreEqual("8800", App.Port());
        Install("8872");
        Assert.AreEqual(0, Run("start"));
        string other = Path.Combine(dir, "b");
        Directory.CreateDirectory(Path.Combine(other, "tools"));
        File.WriteAllText(Path.Combine(other, "tools", "server.ini"), "http_port=8872\r\n");
        ProcessStartInfo si = new ProcessStartInfo("powershell.exe", "-File " + Path.Combine(other, "tools", "GARTELIX-Server.ps1") + " start -Quiet");
        si.UseShellExecute = false;
        si.WorkingDirectory = Path.Combine(other, "tools");
        Process p = Process.Start(si);
        p.WaitForExit();
        Assert.AreNotEqual(0, p.ExitCode);
    }

    [Test] public void SettingsSetReplacesKeyOrAppends()
    {
        var lines = new System.Collections.Generic.List<string> { "http_port_preferred=8800", "http_port=8800" };
        var set = typeof(SettingsForm).GetMethod("Set", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        set.Invoke(null, new object[] { lines, "http_port", "9000" });
        set.Invoke(null, new object[] { lines, "lan", "1" });
        Assert.AreEqual(new[] { "http_port_preferred=8800", "http_port=9000", "lan=1" }, lines.ToArray());
    }

    [Test] public void UninstallRunRemovesRootAndSavesData()
    {
        string exe = Path.Combine(Repo, "002_ElnoZa/bin/Release/net48/MeltaTec.exe");
        string root = Path.Combine(dir, "UNICBTC");
        Directory.CreateDirectory(Path.Combine(root, "data"));
        string copy = Path.Combine(dir, "u");
        Directory.CreateDirectory(copy);
        foreach (string f in Directory.GetFiles(Path.GetDirectoryName(exe), "M*"))
            File.Copy(f, Path.Combine(copy, Path.GetFileName(f)));
        File.WriteAllText(Path.Combine(copy, "Install-GARTELIX.ps1"), "");
        ProcessStartInfo si = new ProcessStartInfo("mono", "\"" + Path.Combine(copy, "MeltaTec.exe") + "\" uninstall-run \"" + root + "\"");
        si.UseShellExecute = false;
        si.EnvironmentVariables["GARTELIX_DESKTOP"] = Path.Combine(dir, "desk");
        Process p = Process.Start(si);
        for (int i = 0; i < 300 && Directory.Exists(root); i++) System.Threading.Thread.Sleep(100);
        try { p.Kill(); } catch { }
        Assert.IsFalse(Directory.Exists(root));
        Assert.IsTrue(Directory.Exists(Path.Combine(dir, "desk")));
    }

    static object Field(object o, string n) { return o.GetType().GetField(n, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(o); }
    static object Call(object o, string n, params object[] a) { return o.GetType().GetMethod(n, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(o, a); }

    [Test] public void SetupArgsAndScriptLines()
    {
        SetupForm f = new SetupForm(new[] { "--HttpPort", "80", "/httpsport", "9443", "-InstallDir", dir, "-NoAutoStart", "-x" });
        Assert.AreEqual(8800, Field(f, "port"));
        Assert.AreEqual(9443, Field(f, "securePort"));
        Assert.AreEqual(false, Field(f, "autoStart"));
        Assert.AreEqual(Path.Combine(dir, "UNICBTC"), Field(f, "installDir"));
        Call(f, "OnScriptLine", "@@RESULT|port=8811");
        Call(f, "OnScriptLine", "@@RESULT|port=8812");
        Call(f, "OnScriptLine", "@@RESULT|ip=");
        Call(f, "OnScriptLine", "@@FAIL|disk\\nfull");
        Assert.AreEqual("8811", Call(f, "First", "port", "0"));
        Assert.AreEqual("1.2.3.4", Call(f, "First", "ip", "1.2.3.4"));
        Assert.AreEqual("disk\r\nfull", Field(f, "failMessage"));
        f.Dispose();
    }
}
