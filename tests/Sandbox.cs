using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

// One X server (Xvfb) for the whole run; the tests share it one at a time.
public sealed class Screen : IDisposable
{
    readonly Process xvfb;
    public static string Display;

    public Screen()
    {
        xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1024x768x24 -nolisten tcp")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        });
        Display = ":" + xvfb.StandardOutput.ReadLine().Trim();
    }

    public void Dispose()
    {
        xvfb.Kill();
        xvfb.WaitForExit();
    }
}

[CollectionDefinition("Uninstaller")]
public class UninstallerCollection : ICollectionFixture<Screen>
{
}

// A program folder with the built uninstall.exe beside the program's files, and a user of its
// own (HOME, TMPDIR and the Mono registry under one temporary folder) to run it as.
public sealed class Sandbox : IDisposable
{
    public readonly string Root = Directory.CreateTempSubdirectory("uninstall-test-").FullName;
    public string Prog => Path.Combine(Root, "prog");
    public string Home => Path.Combine(Root, "home");
    public string Log => Path.Combine(Root, "tmp", "BackupCare-disinstallazione.log");
    public string Lang = "en_US.UTF-8";
    Process run;

    static string Meta(string key) => typeof(Sandbox).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value;

    public Sandbox()
    {
        foreach (var file in new[] { "prog/backupcare.exe", "prog/backupcare.dll", "prog/data/cache.bin", "prog/dati/license.dat", "tmp/", "reg/" })
        {
            Write(file, "x");
        }
        File.Copy(Meta("Uninstaller"), Path.Combine(Prog, "uninstall.exe"));
    }

    public string At(string relative) => Path.Combine(Root, relative);

    // Writes a file below Root; a path ending in / makes only the folder.
    public void Write(string relative, string text)
    {
        string path = At(relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        if (!relative.EndsWith("/"))
        {
            File.WriteAllText(path, text);
        }
    }

    // A key of Mono's registry store, as Mono keeps it: one folder a key in lower case, values in values.xml.
    public string Key(string hive, string key) => Path.Combine(
        hive == "HKLM" ? At("reg/LocalMachine") : Path.Combine(Home, ".mono/registry/CurrentUser"),
        key.ToLowerInvariant().Replace('\\', '/'));

    public void SetValues(string hive, string key, params string[] names)
    {
        Directory.CreateDirectory(Key(hive, key));
        File.WriteAllText(Path.Combine(Key(hive, key), "values.xml"),
            "<values>" + string.Concat(names.Select(n => $"<value name=\"{n}\" type=\"string\">x</value>")) + "</values>");
    }

    public void Start(params string[] args)
    {
        var psi = new ProcessStartInfo("mono") { WorkingDirectory = Root };
        psi.ArgumentList.Add(Path.Combine(Prog, "uninstall.exe"));
        foreach (var a in args)
        {
            psi.ArgumentList.Add(a);
        }
        psi.Environment.Remove("LC_ALL");
        psi.Environment.Remove("LC_MESSAGES");
        psi.Environment["LANG"] = Lang;
        psi.Environment["HOME"] = Home;
        psi.Environment["TMPDIR"] = At("tmp");
        psi.Environment["MONO_REGISTRY_PATH"] = At("reg");
        psi.Environment["MONO_IOMAP"] = "all";
        psi.Environment["DISPLAY"] = Screen.Display;
        psi.Environment["NETSH_RULES"] = At("rules.txt");
        psi.Environment["PATH"] = Meta("Stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        run = Process.Start(psi);
    }

    public int Exit()
    {
        Assert.True(run.WaitForExit(60000), "the uninstaller did not exit");
        return run.ExitCode;
    }

    public int Run(params string[] args)
    {
        Start(args);
        return Exit();
    }

    // Ticks the box, does what is given with the dialog, confirms with Yes and closes the final message.
    public void DeleteAllFromDialog(Action whileTicked = null)
    {
        Start();
        Click("^Also delete the backups and data$");
        whileTicked?.Invoke();
        Click("^Uninstall$");
        Click("^Yes$");
        Click("^OK$");
        Assert.Equal(0, Exit());
    }

    static string Xdotool(params string[] args)
    {
        var psi = new ProcessStartInfo("timeout") { RedirectStandardOutput = true };
        psi.ArgumentList.Add("20");
        psi.ArgumentList.Add("xdotool");
        foreach (var a in args)
        {
            psi.ArgumentList.Add(a);
        }
        psi.Environment["DISPLAY"] = Screen.Display;
        using (var p = Process.Start(psi))
        {
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }
    }

    // The id of the shown window (a control, under Mono) whose text matches the pattern; waits for it.
    public static string Window(string pattern)
    {
        string id = Xdotool("search", "--sync", "--onlyvisible", "--name", pattern).Split('\n')[0];
        Assert.True(id != "", "no window " + pattern);
        return id;
    }

    // The text of that window, which Mono gives as its name.
    public static string Text(string pattern) => Xdotool("getwindowname", Window(pattern)).TrimEnd('\n');

    public static bool Shown(string pattern) => Xdotool("search", "--onlyvisible", "--name", pattern).Trim() != "";

    public static void Click(string pattern)
    {
        Xdotool("mousemove", "--window", Window(pattern), "5", "5", "click", "1");
        Thread.Sleep(300);
    }

    public static void Press(string pattern, string key)
    {
        Xdotool("windowfocus", "--sync", Window(pattern), "key", key);
    }

    // Waits up to the given seconds for the condition.
    public static bool Within(int seconds, Func<bool> condition)
    {
        for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(200))
        {
            if (condition())
            {
                return true;
            }
        }
        return condition();
    }

    public void Dispose()
    {
        if (run != null && !run.HasExited)
        {
            run.Kill();
        }
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
