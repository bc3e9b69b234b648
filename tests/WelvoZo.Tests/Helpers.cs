using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

// The tests share the registry, PATH and the stand-ins' data file: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Stubs
{
    public static readonly string Root = Up(AppDomain.CurrentDomain.BaseDirectory);

    /// <summary>
    /// Walks up from the build folder to the first one holding stubs/bin. Paths are split on '/',
    /// as on Unix.
    /// </summary>
    private static string Up(string dir) =>
        Directory.Exists(Path.Combine(dir, "stubs", "bin")) ? Path.Combine(dir, "stubs") : Up(Path.GetDirectoryName(dir.TrimEnd('/')));

    /// <summary>Puts stubs/bin, the Windows commands' stand-ins, on PATH.</summary>
    public static void OnPath()
    {
        string path = Environment.GetEnvironmentVariable("PATH");
        string bin = Path.Combine(Root, "bin");
        // Added only once, though each test calls this. The separator is ':', as on Unix.
        if (!path.Split(':').Contains(bin)) Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
    }
}

/// <summary>A folder of the test's own, under the test run's own temp folder, removed after.</summary>
sealed class Scratch : IDisposable
{
    public readonly string Dir;

    public Scratch()
    {
        // The fixes delete old files in Path.GetTempPath(): never the machine's own.
        Assert.True(Path.GetFullPath(Path.GetTempPath()).TrimEnd('/') != "/tmp", "Run the tests with TMPDIR set to a folder of their own (README).");
        Dir = Path.Combine(Path.GetTempPath(), "welvozo-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Dir);
    }

    /// <summary>A file at dir/relative (a '\' is a plain character here), last written days ago.</summary>
    public string File(string relative, double daysOld, int size = 100)
    {
        string path = Path.Combine(Dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        System.IO.File.WriteAllBytes(path, new byte[size]);
        // daysOld may be fractional, for example 0.5 is twelve hours ago.
        System.IO.File.SetLastWriteTime(path, DateTime.Now.AddDays(-daysOld));
        return path;
    }

    /// <summary>
    /// Removes the folder with everything in it.
    /// </summary>
    public void Dispose() => Directory.Delete(Dir, true);
}

/// <summary>The PC that the WMI and services stand-ins describe: a copy of stubs/windows.xml that the test changes.</summary>
sealed class Pc : IDisposable
{
    public readonly XDocument Data = XDocument.Load(Path.Combine(Stubs.Root, "windows.xml"));
    private readonly string file = Path.Combine(Path.GetTempPath(), "windows-" + Guid.NewGuid().ToString("N") + ".xml");

    public Pc() => Save();

    public XElement Class(string name) => Data.Descendants("class").First(c => (string)c.Attribute("name") == name);

    public XElement Instance(string className, int index = 0) => Class(className).Elements("instance").ElementAt(index);

    public Pc Set(string className, string property, object value) { Instance(className).SetAttributeValue(property, value); return Save(); }

    public Pc Add(string className, object attributes)
    {
        // Each property of the anonymous object becomes an attribute. For example, new { Name =
        // "X" } gives <instance Name="X"/>.
        Class(className).Add(new XElement("instance", attributes.GetType().GetProperties().Select(p => new XAttribute(p.Name, p.GetValue(attributes)))));
        return Save();
    }

    /// <summary>
    /// Only the instances go. The class element and its name stay, so Class still finds it.
    /// </summary>
    public Pc Clear(string className) { Class(className).RemoveNodes(); return Save(); }

    public Pc Save()
    {
        Data.Save(file);
        Environment.SetEnvironmentVariable("WELVOZO_WINDOWS_XML", file);
        return this;
    }

    /// <summary>The data as the stand-ins left it.</summary>
    public XDocument Now => XDocument.Load(file);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("WELVOZO_WINDOWS_XML", null);
        System.IO.File.Delete(file);
    }
}

/// <summary>Registry values and keys the test writes, removed after.</summary>
sealed class Reg : IDisposable
{
    /// <summary>
    /// An Item3 of null marks a whole key to delete, not a single value.
    /// </summary>
    private readonly List<Tuple<RegistryHive, string, string>> made = new List<Tuple<RegistryHive, string, string>>();

    public static RegistryKey Base(RegistryHive hive) => RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);

    public Reg Set(RegistryHive hive, string key, string name, object value, RegistryValueKind kind = RegistryValueKind.String)
    {
        // Only the value is recorded. Keys that CreateSubKey made on the way stay in place.
        using (RegistryKey k = Base(hive).CreateSubKey(key)) k.SetValue(name, value, kind);
        made.Add(Tuple.Create(hive, key, name));
        return this;
    }

    public Reg Settings(string name, string value) => Set(RegistryHive.LocalMachine, @"SOFTWARE\WelvoZo", name, value);

    /// <summary>A key the test makes whole: removed with all it holds.</summary>
    public Reg Key(RegistryHive hive, string key)
    {
        made.Add(Tuple.Create(hive, key, (string)null));
        return this;
    }

    public static object Get(RegistryHive hive, string key, string name)
    {
        using (RegistryKey k = Base(hive).OpenSubKey(key)) return k?.GetValue(name);
    }

    public void Dispose()
    {
        // Undone newest first. Passing false means a value or key that is already gone is not an
        // error.
        foreach (var m in Enumerable.Reverse(made))
        {
            if (m.Item3 == null) { Base(m.Item1).DeleteSubKeyTree(m.Item2, false); continue; }
            using (RegistryKey k = Base(m.Item1).OpenSubKey(m.Item2, true)) k?.DeleteValue(m.Item3, false);
        }
    }
}

/// <summary>The notifier, started through its Main as Windows starts it.</summary>
static class Notifier
{
    /// <summary>
    /// Main is non-public, so it is reached by reflection.
    /// </summary>
    private static readonly MethodInfo Main = Assembly.Load("WelvoZoNotify").GetType("WelvoZo.Notify.Program")
        .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);

    private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

    /// <summary>
    /// Runs Main; each window it opens is read, then closed with the button labelled click
    /// (or closed). Returns Main's exit code and the text of each window.
    /// </summary>
    public static Tuple<int, List<string>> Run(string[] args, string click = null)
    {
        int rc = -1;
        var shown = new List<string>();
        // Windows Forms needs a single-threaded apartment.
        var main = new Thread(() => rc = (int)Main.Invoke(null, new object[] { args }));
        main.SetApartmentState(ApartmentState.STA);
        main.Start();
        // One 60 s deadline covers the whole run and every window.
        DateTime until = DateTime.Now.AddSeconds(60);
        while (!main.Join(100) && DateTime.Now < until)
        {
            // Invoke needs a created handle. A form being disposed is skipped.
            Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.IsHandleCreated && !f.Disposing);
            if (form == null) continue;
            form.Invoke((Action)(() =>
            {
                shown.Add(string.Join("\n", All(form).Select(c => c.Text).Where(t => t.Length > 0)));
                Button button = All(form).OfType<Button>().FirstOrDefault(b => b.Text == click);
                // With no button labelled click, or no click given, the window is just closed.
                if (button != null) button.PerformClick(); else form.Close();
            }));
            while (form.Visible && DateTime.Now < until) Thread.Sleep(50);
        }
        // Fails if Main is still running a second after the deadline.
        Assert.True(main.Join(1000), "the notifier didn't finish");
        return Tuple.Create(rc, shown);
    }
}

/// <summary>The Messages API stand-in, started on a free port of 127.0.0.1 with the key it accepts.</summary>
sealed class Api : IDisposable
{
    public readonly string Url;
    private readonly Process server;

    public Api(string key, int port = 0)
    {
        if (port == 0)
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
        }
        Url = "http://127.0.0.1:" + port;
        server = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MessagesApi.exe") + "\" " + port + " " + key)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        });
        server.StandardOutput.ReadLine();   // "Listening on ..."
    }

    public int Port => new Uri(Url).Port;

    public void Dispose()
    {
        server.Kill();
        server.WaitForExit();
    }
}
