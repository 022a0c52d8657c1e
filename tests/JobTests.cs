/*
 * Runs the copied uninstall.exe under Mono in a fresh Sandbox, either silently through Run with a
 * switch or through its dialog by clicking controls found by their text on the shared Xvfb
 * display. Afterwards each test checks the files, the Mono registry folders, the firewall rules
 * file and the log left behind. Any setup must come before Start, because Start hands the
 * sandbox's paths and language to the uninstaller in its environment at launch. A finished
 * uninstall is expected to exit with 0, one with leftovers with 1, and a cancel with 2.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// One test a job of the uninstaller, run as its users run it: uninstall.exe in the program folder,
// started with Mono, its dialogs under Xvfb.
[Collection("Uninstaller")]
public class JobTests
{
    /// <summary>
    /// Key lowers these paths and turns backslashes into slashes, so in HKCU this one becomes the
    /// folder home/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run.
    /// </summary>
    public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BackupCare+";

    [Fact]
    public void SilentUninstallRemovesTheProgramKeepsTheDataAndLogs()
    {
        using (var box = new Sandbox())
        {
            // The Run key gets the program's value and a foreign one, so the checks below can tell
            // that only the program's value is removed.
            box.SetValues("HKCU", RunKey, "BackupCare+", "Other");
            box.SetValues("HKCU", UninstallKey, "DisplayName");
            // The shortcut must go, while the backup in the home folder and the unknown file in
            // prog must stay.
            box.Write("home/Desktop/BackupCare+.lnk", "x");
            box.Write("home/BackupCare+/phone.bak", "x");
            box.Write("prog/notes.txt", "x");

            // Run waits for the exit itself, since no dialog needs a click with the silent switch.
            Assert.Equal(0, box.Run("/s"));

            Assert.False(File.Exists(box.At("prog/backupcare.exe")));
            Assert.False(File.Exists(box.At("prog/backupcare.dll")));
            Assert.False(Directory.Exists(box.At("prog/data")));
            Assert.False(File.Exists(box.At("home/Desktop/BackupCare+.lnk")));
            Assert.True(File.Exists(box.At("prog/notes.txt")));
            Assert.True(File.Exists(box.At("prog/dati/license.dat")));
            Assert.True(File.Exists(box.At("home/BackupCare+/phone.bak")));
            // values.xml is read as plain text, so these checks only look for the value names in
            // it.
            string run = File.ReadAllText(Path.Combine(box.Key("HKCU", RunKey), "values.xml"));
            Assert.DoesNotContain("BackupCare+", run);
            Assert.Contains("Other", run);
            Assert.False(Directory.Exists(box.Key("HKCU", UninstallKey)));
            string log = File.ReadAllText(box.Log);
            Assert.Contains("(silenziosa)", log);
            Assert.Contains("File del programma tolti", log);
            Assert.Contains("Dati conservati", log);
            // The uninstaller goes a little after it exits; the folder, still holding the data, stays.
            Assert.True(Sandbox.Within(10, () => !File.Exists(box.At("prog/uninstall.exe"))));
            Assert.True(Directory.Exists(box.Prog));
        }
    }

    [Fact]
    public void DialogUninstallKeepsTheData()
    {
        using (var box = new Sandbox())
        {
            // Start does not wait; Window blocks until the question shows, so the Shown checks
            // below run against an open dialog.
            box.Start();
            Sandbox.Window(@"^Do you want to remove BackupCare\+ from this PC\?$");
            Assert.True(Sandbox.Shown("^Phone backups, the license and the pairing stay on the PC"));
            // Without the data box ticked no warning is shown.
            Assert.False(Sandbox.Shown("^Warning: "));
            Sandbox.Click("^Uninstall$");
            // With the data kept there is no Yes/No confirmation, only the final message.
            Sandbox.Click("^OK$");

            Assert.Equal(0, box.Exit());
            Assert.False(File.Exists(box.At("prog/backupcare.exe")));
            Assert.True(File.Exists(box.At("prog/dati/license.dat")));
        }
    }

    [Fact]
    public void DialogUninstallDeletesTheDataAfterConfirmation()
    {
        using (var box = new Sandbox())
        {
            box.Write("home/BackupCare+/phone.bak", "x");
            // Two vendor folders under .config: the first also holds a folder of another program,
            // the second holds only this program's.
            box.Write("home/.config/backupc.it/BackupCare+/pairing.json", "x");
            box.Write("home/.config/backupc.it/Other/keep.txt", "x");
            box.Write("home/.config/it.backupcare/backupcare/prefs.xml", "x");
            // The action runs after DeleteAllFromDialog has ticked the box and before it clicks
            // Uninstall.
            box.DeleteAllFromDialog(() =>
            {
                string warning = Sandbox.Text("^Warning: ");
                Assert.Contains(box.At("prog/dati"), warning);
                Assert.Contains(box.At("home/BackupCare+"), warning);
                Assert.DoesNotContain(".config", warning);
                // This click unticks the box, so the warning must disappear; the next click ticks
                // it again so the deletion goes ahead.
                Sandbox.Click("^Also delete the backups and data$");
                Assert.True(Sandbox.Within(5, () => !Sandbox.Shown("^Warning: ")));
                Sandbox.Click("^Also delete the backups and data$");
            });

            Assert.False(File.Exists(box.At("prog/backupcare.exe")));
            Assert.False(Directory.Exists(box.At("prog/dati")));
            Assert.False(Directory.Exists(box.At("home/BackupCare+")));
            Assert.False(Directory.Exists(box.At("home/.config/backupc.it/BackupCare+")));
            // A vendor folder goes only when nothing else is left in it.
            Assert.True(File.Exists(box.At("home/.config/backupc.it/Other/keep.txt")));
            // The second vendor folder held nothing but the program's folder, so it goes whole.
            Assert.False(Directory.Exists(box.At("home/.config/it.backupcare")));
        }
    }

    [Fact]
    public void CancelTouchesNothing()
    {
        using (var box = new Sandbox())
        {
            box.SetValues("HKCU", RunKey, "BackupCare+");
            box.Start();
            // Cancel on the first dialog must leave everything as the constructor and SetValues
            // made it.
            Sandbox.Click("^Cancel$");

            Assert.Equal(2, box.Exit());
            Assert.True(File.Exists(box.At("prog/backupcare.exe")));
            Assert.True(File.Exists(box.At("prog/data/cache.bin")));
            Assert.Contains("BackupCare+", File.ReadAllText(Path.Combine(box.Key("HKCU", RunKey), "values.xml")));
            // A log is written even when nothing is removed.
            Assert.Contains("Annullata", File.ReadAllText(box.Log));
        }
    }

    [Fact]
    public void TextsComeInTheChosenLanguage()
    {
        // LANG says French, but language.txt says German and wins, so the cancel button is looked
        // up by its German text.
        using (var box = new Sandbox { Lang = "fr_FR.UTF-8" })
        {
            // The trailing newline must not stop the file from being read as German.
            box.Write("prog/dati/language.txt", "de\n");
            box.Start();
            Sandbox.Click("^Abbrechen$");
            Assert.Equal(2, box.Exit());
        }
    }

    [Fact]
    public void TheBackupFolderFromTheSettingsIsDeleted()
    {
        using (var box = new Sandbox())
        {
            // The JSON escapes are undone and the trailing backslash is trimmed: Phones/MyBACKUPCARE.
            box.Write("prog/dati/settings.json", "{ \"backupFolder\": \"" + box.At("Phones") + "/My\\u0042ACKUPCARE\\\\\" }");
            box.Write("Phones/MyBACKUPCARE/phone.bak", "x");
            box.Write("home/BackupCare+/phone.bak", "x");
            box.DeleteAllFromDialog();

            Assert.False(Directory.Exists(box.At("Phones/MyBACKUPCARE")));
            // Only the named folder goes; its parent stays.
            Assert.True(Directory.Exists(box.At("Phones")));
            Assert.True(File.Exists(box.At("home/BackupCare+/phone.bak")));
        }
    }

    [Fact]
    public void TheRunningProgramIsClosed()
    {
        using (var box = new Sandbox())
        {
            // A path ending in / makes only the folder.
            box.Write("bin/", "");
            // A copy of sleep under the program's name stands in for the running program; with 60
            // it would run a minute unless stopped.
            File.Copy("/bin/sleep", box.At("bin/backupcare"));
            using (var app = Process.Start(box.At("bin/backupcare"), "60"))
            {
                int code = box.Run("/s");
                // It gets one second to end; otherwise it is killed so nothing keeps running after
                // the asserts.
                bool closed = app.WaitForExit(1000);
                if (!closed)
                {
                    app.Kill();
                }
                Assert.Equal(0, code);
                Assert.True(closed, "backupcare is still running");
            }
        }
    }

    [Fact]
    public void FirewallRulesAndTheMachineEntryGoWhenRunAsAdministrator()
    {
        using (var box = new Sandbox())
        {
            // Start passes this file's path in NETSH_RULES; the first rule names the program in a
            // different letter case than prog/backupcare.exe and is still expected to go.
            box.Write("rules.txt",
                "Rule Name:   BackupCare+\nEnabled:     Yes\nProgram:     " + box.At("prog/BackupCare.exe") + "\n\n" +
                "Rule Name:   Other\nEnabled:     Yes\nProgram:     " + box.At("other/other.exe") + "\n");
            box.SetValues("HKLM", UninstallKey, "DisplayName");

            Assert.Equal(0, box.Run("/s"));

            string rules = File.ReadAllText(box.At("rules.txt"));
            Assert.DoesNotContain("BackupCare", rules);
            Assert.Contains(box.At("other/other.exe"), rules);
            Assert.False(Directory.Exists(box.Key("HKLM", UninstallKey)));
            // Only the program's own key folder goes; its parent key stays.
            Assert.True(Directory.Exists(Path.GetDirectoryName(box.Key("HKLM", UninstallKey))));
        }
    }

    [Fact]
    public void TheUninstallerRemovesItselfAndItsEmptiedFolder()
    {
        using (var box = new Sandbox())
        {
            // With prog/dati gone nothing kept is left in prog, so the whole folder can go.
            Directory.Delete(box.At("prog/dati"), true);

            Assert.Equal(0, box.Run("/s"));

            // Right after the exit uninstall.exe is still there; it and the folder go within 10
            // seconds.
            Assert.True(File.Exists(box.At("prog/uninstall.exe")));
            Assert.True(Sandbox.Within(10, () => !Directory.Exists(box.Prog)));
        }
        using (var box = new Sandbox())
        {
            // From the dialog it waits for the exit too, however long the final message stays open.
            Directory.Delete(box.At("prog/dati"), true);
            box.Start();
            Sandbox.Click("^Uninstall$");
            Sandbox.Window("^OK$");
            // The 4-second wait with the final message open shows that the removal does not start
            // before the exit.
            Thread.Sleep(4000);
            Assert.True(File.Exists(box.At("prog/uninstall.exe")));
            Sandbox.Click("^OK$");

            Assert.Equal(0, box.Exit());
            Assert.True(Sandbox.Within(10, () => !Directory.Exists(box.Prog)));
        }
    }

    [Fact]
    public void AFileThatCannotBeRemovedIsALeftover()
    {
        using (var box = new Sandbox())
        {
            string locked = box.At("prog/backupcare.dll");
            // The immutable flag makes the file impossible to delete, which makes it a leftover.
            Process.Start("chattr", new[] { "+i", locked }).WaitForExit();
            try
            {
                // Exit code 1 marks leftovers, while the other files are still removed.
                Assert.Equal(1, box.Run("/s"));
                Assert.True(File.Exists(locked));
                Assert.False(File.Exists(box.At("prog/backupcare.exe")));
                Assert.Contains("Alcuni file del programma sono rimasti", File.ReadAllText(box.Log));
            }
            finally
            {
                // Clearing the flag in finally lets Dispose delete the sandbox even when an assert
                // fails.
                Process.Start("chattr", new[] { "-i", locked }).WaitForExit();
            }
        }
    }
}
