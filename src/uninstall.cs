/*
 * Removes the installed program for the current user: it closes the running app, deletes its Run
 * value, shortcuts, program files and uninstall entries, and deletes the data folders only when
 * asked. Main either runs silently, or shows AskForm, then runs Run behind BusyForm and reports
 * what is left. DataTargets builds the list of data folders both for the dialog and for deletion.
 * Along the way it sets the shared untouchedFolder, which Main reads at the end. Steps that need
 * admin rights are batched into one RunAdmin call. This executable and its folder are removed by a
 * cmd started at process exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

// Disinstallatore di BackupCare+ (uninstall.exe, nella cartella del programma).
// Funziona a titolo utente, senza permessi da amministratore: solo le regole del
// firewall e la voce di sistema, se ci sono, sono di sistema (e lui chiede).
//
// Toglie: il programma con i suoi file, i collegamenti (Start e Desktop), le
// regole del firewall e il registro (Installazione applicazioni e avvio
// automatico); chiude BackupCare+ se e' aperto.
//
// I dati si cancellano solo se l'utente spunta la casella e conferma. La cartella
// dei backup scelta nelle impostazioni si cancella solo se il suo nome contiene
// "BackupCare"; altrimenti non si tocca e la si indica alla fine.
static class Uninstall
{
    const string AppName = "BackupCare+";
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BackupCare+";
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    // La cartella dei backup scelta nelle impostazioni, se non e' riconoscibile come
    // nostra: non si tocca e la si riporta in chiaro alla fine.
    static string untouchedFolder;

    /// <summary>
    /// The uninstaller runs from the program folder, so every install path is derived from its own
    /// location.
    /// </summary>
    static string dir = Path.GetDirectoryName(Application.ExecutablePath);
    /// <summary>
    /// This path is the text searched for in the firewall rules, and the program filter of the
    /// netsh delete command.
    /// </summary>
    static string exe = Path.Combine(dir, "backupcare.exe");
    static string dati = Path.Combine(dir, "dati");
    /// <summary>
    /// The log goes to the temp folder, so it survives the removal of the program folder.
    /// </summary>
    static string log = Path.Combine(Path.GetTempPath(), "BackupCare-disinstallazione.log");

    /// <summary>
    /// Set once in Main from Language(), so it always holds one of the langs entries.
    /// </summary>
    static string lang = "it";
    static readonly string[] langs = { "it", "en", "de", "es", "fr", "pt" };

    // Le scritte, una per lingua nell'ordine di langs. Questo programma e' piccolo e
    // autonomo: non legge il catalogo delle scritte del programma.
    static readonly Dictionary<string, string[]> T = new Dictionary<string, string[]>
    {
        { "title",     new[] { "Disinstalla BackupCare+",
                               "Uninstall BackupCare+",
                               "BackupCare+ deinstallieren",
                               "Desinstalar BackupCare+",
                               "Désinstaller BackupCare+",
                               "Desinstalar BackupCare+" } },
        { "question",  new[] { "Vuoi togliere BackupCare+ da questo PC?",
                               "Do you want to remove BackupCare+ from this PC?",
                               "Möchtest du BackupCare+ von diesem PC entfernen?",
                               "¿Quieres quitar BackupCare+ de este PC?",
                               "Voulez-vous supprimer BackupCare+ de ce PC ?",
                               "Queres remover o BackupCare+ deste PC?" } },
        { "keep",      new[] { "I backup dei telefoni, la licenza e l'abbinamento restano sul PC: se reinstalli BackupCare+ li ritrovi.",
                               "Phone backups, the license and the pairing stay on the PC: if you reinstall BackupCare+ you will find them again.",
                               "Die Handy-Backups, die Lizenz und die Kopplung bleiben auf dem PC: Wenn du BackupCare+ neu installierst, findest du sie wieder.",
                               "Las copias de los teléfonos, la licencia y la vinculación se quedan en el PC: si reinstalas BackupCare+ las encontrarás.",
                               "Les sauvegardes des téléphones, la licence et l'association restent sur le PC : si vous réinstallez BackupCare+, vous les retrouverez.",
                               "As cópias dos telemóveis, a licença e o emparelhamento ficam no PC: se reinstalares o BackupCare+ voltas a encontrá-los." } },
        { "box",       new[] { "Elimina anche i backup e i dati",
                               "Also delete the backups and data",
                               "Auch die Backups und Daten löschen",
                               "Eliminar también las copias y los datos",
                               "Supprimer aussi les sauvegardes et les données",
                               "Eliminar também as cópias e os dados" } },
        { "warn",      new[] { "Attenzione: verranno cancellati per sempre i backup dei telefoni, la licenza e l'abbinamento. Non si potranno recuperare.",
                               "Warning: the phone backups, the license and the pairing will be deleted forever. They cannot be recovered.",
                               "Achtung: Die Handy-Backups, die Lizenz und die Kopplung werden für immer gelöscht. Sie können nicht wiederhergestellt werden.",
                               "Atención: se borrarán para siempre las copias de los teléfonos, la licencia y la vinculación. No se podrán recuperar.",
                               "Attention : les sauvegardes des téléphones, la licence et l'association seront supprimées définitivement. Impossible de les récupérer.",
                               "Atenção: as cópias dos telemóveis, a licença e o emparelhamento serão apagados para sempre. Não será possível recuperá-los." } },
        { "uninstall", new[] { "Disinstalla", "Uninstall", "Deinstallieren", "Desinstalar", "Désinstaller", "Desinstalar" } },
        { "cancel",    new[] { "Annulla", "Cancel", "Abbrechen", "Cancelar", "Annuler", "Cancelar" } },
        { "sure",      new[] { "Sei sicuro? I backup dei telefoni verranno cancellati per sempre:\n\n{0}",
                               "Are you sure? The phone backups will be deleted forever:\n\n{0}",
                               "Bist du sicher? Die Handy-Backups werden für immer gelöscht:\n\n{0}",
                               "¿Seguro? Las copias de los teléfonos se borrarán para siempre:\n\n{0}",
                               "Êtes-vous sûr ? Les sauvegardes des téléphones seront supprimées définitivement :\n\n{0}",
                               "Tens a certeza? As cópias dos telemóveis serão apagadas para sempre:\n\n{0}" } },
        { "working",   new[] { "Disinstallazione in corso…", "Uninstalling…", "Deinstallation läuft…", "Desinstalando…", "Désinstallation en cours…", "A desinstalar…" } },
        { "done",      new[] { "BackupCare+ è stato disinstallato.", "BackupCare+ has been uninstalled.", "BackupCare+ wurde deinstalliert.", "BackupCare+ se ha desinstalado.", "BackupCare+ a été désinstallé.", "O BackupCare+ foi desinstalado." } },
        { "kept",      new[] { "I backup e i dati sono rimasti qui:\n{0}", "The backups and data are still here:\n{0}", "Die Backups und Daten sind noch hier:\n{0}", "Las copias y los datos siguen aquí:\n{0}", "Les sauvegardes et les données sont toujours ici :\n{0}", "As cópias e os dados continuam aqui:\n{0}" } },
        { "untouched", new[] { "La cartella dei backup che avevi scelto non è stata toccata (se vuoi, cancellala tu):\n{0}",
                               "The backup folder you had chosen was not touched (delete it yourself if you want):\n{0}",
                               "Der von dir gewählte Backup-Ordner wurde nicht verändert (lösche ihn selbst, wenn du willst):\n{0}",
                               "La carpeta de copias que habías elegido no se ha tocado (bórrala tú si quieres):\n{0}",
                               "Le dossier de sauvegarde que vous aviez choisi n'a pas été touché (supprimez-le vous-même si vous le souhaitez) :\n{0}",
                               "A pasta de cópias que tinhas escolhido não foi tocada (apaga-a tu, se quiseres):\n{0}" } },
        { "leftover",  new[] { "Alcuni file non si sono potuti togliere. Riavvia il PC e cancella la cartella {0}",
                               "Some files could not be removed. Restart the PC and delete the folder {0}",
                               "Einige Dateien konnten nicht entfernt werden. Starte den PC neu und lösche den Ordner {0}",
                               "Algunos archivos no se han podido quitar. Reinicia el PC y borra la carpeta {0}",
                               "Certains fichiers n'ont pas pu être supprimés. Redémarrez le PC et supprimez le dossier {0}",
                               "Alguns ficheiros não puderam ser removidos. Reinicia o PC e apaga a pasta {0}" } }
    };

    // La scritta nella lingua scelta.
    static string S(string key, params object[] args)
    {
        // lang always comes from Language(), which returns only langs members, so i is never -1;
        // for example "de" gives index 2, the German text.
        int i = Array.IndexOf(langs, lang);
        // Texts without {0} ignore any extra args, so S("done") and S("kept", list) share one
        // path.
        return string.Format(T[key][i], args);
    }

    static void Log(string t)
    {
        // Any write failure is swallowed, so a locked or unwritable log never stops the uninstall.
        try
        {
            File.AppendAllText(log, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + t + Environment.NewLine, Encoding.UTF8);
        }
        catch
        {
        }
    }

    /// <summary>
    /// One data folder to remove; Show marks the folders listed to the user in the dialog and the
    /// final message.
    /// </summary>
    class Target
    {
        public string Path;
        public bool Show;
    }

    [STAThread]
    static int Main(string[] args)
    {
        // The whole argument must match, case-insensitively, so "/S", "-silent" and "/q" switch to
        // silent mode, but "/silently" does not.
        bool silent = args.Any(a => Regex.IsMatch(a, @"^[/-](s|silent|quiet|q)$", RegexOptions.IgnoreCase));
        lang = Language();
        Log("--- Disinstallazione da " + dir + (silent ? " (silenziosa)" : "") + " ---");

        // Silent mode never deletes data and never prompts for elevation, because interactive is
        // false.
        if (silent)
        {
            // Exit codes: 0 when all is removed, 1 when files remain, and 2 (below) when the
            // dialog is cancelled.
            return Run(false, false) ? 1 : 0;  // 1: qualcosa non si e' potuto togliere
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // Built before the dialog so the dialog can list the folders, and so untouchedFolder is
        // already set when the final message is written.
        var targets = DataTargets();

        var ask = new AskForm(targets);
        // The dialog returns OK only through the Uninstall button's handler; Cancel, Escape and
        // the close box all give a different result and abort.
        DialogResult answer = ask.ShowDialog();
        // Disposed at once: Mono crashes on exit when it finalizes the confirmation box this
        // dialog owns.
        ask.Dispose();
        if (answer != DialogResult.OK)
        {
            Log("Annullata");
            return 2;
        }
        bool backupsToo = ask.DeleteData;

        bool left;
        // Run blocks the UI thread, so DoEvents paints the busy window once before the work
        // starts.
        using (var busy = new BusyForm())
        {
            busy.Show();
            Application.DoEvents();
            left = Run(backupsToo, true);
            busy.Close();
        }

        string text = S("done");
        if (left)
        {
            text += "\n\n" + S("leftover", dir);
        }
        // When data is kept, only the shown folders that still exist are listed, so a backup
        // folder that was never created is not reported.
        if (!backupsToo)
        {
            // Dove sono rimasti i dati, per ritrovarli.
            var kept = targets.Where(t => t.Show && Directory.Exists(t.Path)).Select(t => t.Path).ToList();
            // Only the shown folders that still exist are counted; with none of them present,
            // nothing is added.
            if (kept.Count > 0)
            {
                text += "\n\n" + S("kept", string.Join("\n", kept));
            }
        }
        else if (untouchedFolder != null)
        {
            // La cartella dei backup scelta non e' stata toccata perche' non
            // riconoscibile come nostra: si segnala quale cartella e'.
            text += "\n\n" + S("untouched", untouchedFolder);
        }
        MessageBox.Show(text, AppName, MessageBoxButtons.OK,
            left ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        return left ? 1 : 0;
    }

    // La lingua scelta nel programma (dati\language.txt), altrimenti quella di Windows;
    // se non e' tra quelle note, l'inglese.
    static string Language()
    {
        string found = null;
        // A missing or unreadable file is swallowed, which leaves found null and falls through to
        // the Windows language.
        try { found = File.ReadAllText(Path.Combine(dati, "language.txt")).Trim(); } catch { }
        if (string.IsNullOrEmpty(found))
        {
            found = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;
        }
        // The match is case-sensitive: "it" is kept, but "IT" or a culture such as "ja" falls back
        // to "en".
        return langs.Contains(found) ? found : "en";
    }

    // Tutto quello che il programma tiene sul PC: la cartella dei dati, quella dei
    // backup (quella di default o quella scelta nelle impostazioni) e le due cartelle
    // in AppData. Solo le prime due si mostrano all'utente.
    static List<Target> DataTargets()
    {
        var targets = new List<Target>
        {
            new Target { Path = dati, Show = true }
        };

        // This is the default backup folder in the user profile, used when settings.json is
        // missing or has no backupFolder value.
        string backups = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), AppName);
        // La cartella dei backup vera sta in settings.json. Si prende solo se il nome
        // contiene "BackupCare" (come sono le sue cartelle); altrimenti non si tocca e
        // la si dice in chiaro alla fine.
        try
        {
            string cfg = File.ReadAllText(Path.Combine(dati, "settings.json"));
            // The pattern captures a JSON string value, allowing escaped characters such as \\ or
            // \" inside it, so a path like "C:\\Phones" is matched whole.
            var m = Regex.Match(cfg, "\"backupFolder\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            if (m.Success)
            {
                // Unescape turns the doubled backslashes into single ones. The trailing backslash
                // is trimmed so that GetFileName sees the last folder: "D:\Phones\" becomes
                // "D:\Phones" and gives "Phones", where the untrimmed path would give an empty
                // name.
                string custom = Regex.Unescape(m.Groups[1].Value).TrimEnd('\\');
                // Only the last path segment is checked, case-insensitively; a parent folder with
                // the marker word does not count.
                if (Path.GetFileName(custom).IndexOf("BackupCare", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    backups = custom;
                }
                else
                {
                    // The default folder stays in the list; the custom one is only remembered for
                    // the final message.
                    untouchedFolder = custom;
                }
            }
        }
        catch
        {
        }
        // Exactly one backup folder is added: the custom one if it passed the name check,
        // otherwise the default.
        targets.Add(new Target { Path = backups, Show = true });

        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        targets.Add(new Target { Path = Path.Combine(appData, @"backupc.it\BackupCare+"), Show = false });
        targets.Add(new Target { Path = Path.Combine(appData, @"it.backupcare\backupcare"), Show = false });

        return targets;
    }

    // La disinstallazione vera. Torna true se qualche file del programma e' rimasto.
    static bool Run(bool deleteData, bool interactive)
    {
        // The app is closed first so its files are not locked when they are deleted.
        CloseApp();

        try
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey, true))
            {
                if (key != null && key.GetValue(AppName) != null)
                {
                    // Passing false makes a missing value a no-op rather than an exception; the
                    // GetValue check before it only controls the log line.
                    key.DeleteValue(AppName, false);
                    Log("Avvio automatico tolto");
                }
            }
        }
        catch (Exception e)
        {
            Log("Avvio automatico: " + e.Message);
        }

        // I collegamenti nello Start e sul Desktop, dell'utente e di tutti.
        var folders = new[]
        {
            Environment.SpecialFolder.Programs,
            Environment.SpecialFolder.DesktopDirectory,
            Environment.SpecialFolder.CommonPrograms,
            Environment.SpecialFolder.CommonDesktopDirectory
        };
        // The all-users folders usually need admin rights; a failure there is logged, and the
        // remaining shortcuts are still tried.
        foreach (var folder in folders)
        {
            string lnk = Path.Combine(Environment.GetFolderPath(folder), "BackupCare+.lnk");
            try
            {
                if (File.Exists(lnk))
                {
                    File.Delete(lnk);
                    Log("Tolto " + lnk);
                }
            }
            catch (Exception e)
            {
                Log("Collegamento " + lnk + ": " + e.Message);
            }
        }

        // I file del programma, tranne questo (che si toglie alla fine).
        bool left = false;
        // Only top-level .exe and .dll files are deleted here; the running uninstaller is skipped
        // because it cannot delete itself while running.
        if (Directory.Exists(dir))
        {
            string self = Application.ExecutablePath;
            foreach (var file in Directory.GetFiles(dir).Where(p =>
                p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                p.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)))
            {
                if (!string.Equals(file, self, StringComparison.OrdinalIgnoreCase) && !Delete(file))
                {
                    left = true;
                }
            }
            // Delete handles a file or a folder, and it returns true when the path does not exist,
            // so a missing "data" entry does not set left.
            if (!Delete(Path.Combine(dir, "data")))
            {
                left = true;
            }
            Log(left ? "Alcuni file del programma sono rimasti" : "File del programma tolti");
        }

        // Le cose di sistema, in un solo comando da amministratore.
        var commands = new List<string>();
        // The firewall check runs netsh without elevation, so an admin command is queued only when
        // a rule mentioning the program path exists.
        if (FirewallHasRules())
        {
            commands.Add("netsh advfirewall firewall delete rule name=all program=\"" + exe + "\"");
        }
        // The machine-wide key is opened read-only, only to learn whether it exists; deleting it
        // is left to the elevated command.
        using (var key = Registry.LocalMachine.OpenSubKey(UninstallKey))
        {
            if (key != null)
            {
                commands.Add("reg delete \"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\BackupCare+\" /f");
            }
        }
        if (commands.Count > 0)
        {
            // Joined with " & ", so both commands run in one cmd and one elevation prompt; the
            // second runs even if the first fails.
            RunAdmin(string.Join(" & ", commands), interactive);
        }

        try
        {
            // The false argument means a missing per-user entry does not throw.
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            Log("Voce di disinstallazione tolta");
        }
        catch (Exception e)
        {
            Log("Voce di disinstallazione: " + e.Message);
        }

        if (deleteData)
        {
            // DataTargets is rebuilt here, so the silent path gets the same set of folders;
            // untouchedFolder is set again to the same value.
            foreach (var t in DataTargets())
            {
                if (Directory.Exists(t.Path))
                {
                    Log((Delete(t.Path) ? "Cancellato " : "Non riesco a cancellare ") + t.Path);
                }
            }
            foreach (var name in new[] { "backupc.it", "it.backupcare" })
            {
                // The per-vendor parent folders in AppData are removed only if the deletions above
                // left them empty.
                TryRemoveEmpty(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), name));
            }
        }
        else
        {
            Log("Dati conservati");
        }

        // Questo programma e la sua cartella (se vuota) si tolgono dopo la sua uscita.
        // Started only as this process exits, however long the final message stays open.
        AppDomain.CurrentDomain.ProcessExit += delegate
        {
            try
            {
                // The three pings wait about two seconds so this process has exited and released
                // its file before del runs; rmdir without /s removes the program folder only if it
                // is empty by then.
                string cmd = "/c ping -n 3 127.0.0.1 >nul & del /f /q \"" + Application.ExecutablePath + "\" & rmdir \"" + dir + "\"";
                Process.Start(new ProcessStartInfo("cmd.exe", cmd)
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetTempPath()
                });
            }
            catch (Exception e)
            {
                Log("Pulizia finale: " + e.Message);
            }
        };
        Log("Fatto");
        // left reflects only the program files and the "data" entry; shortcut, registry, firewall
        // and data-folder failures are only logged.
        return left;
    }

    static void CloseApp()
    {
        // Up to 30 rounds, 500 ms apart, so about 15 seconds; each round kills every process with
        // that name, then checks again.
        for (int i = 0; i < 30; i++)
        {
            var running = Process.GetProcessesByName("backupcare");
            if (running.Length == 0)
            {
                return;
            }
            foreach (var p in running)
            {
                try { p.Kill(); } catch { }
            }
            Thread.Sleep(500);
        }
        // Reached only if the process is still there after all rounds; the uninstall then goes on
        // anyway.
        Log("ATTENZIONE: BackupCare+ non si chiude");
    }

    // Toglie un file o una cartella, riprovando se e' ancora in uso.
    static bool Delete(string path)
    {
        // Up to 10 attempts, 700 ms apart (about 7 seconds), for files still held by a process
        // that is shutting down.
        for (int i = 0; i < 10; i++)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
                else if (File.Exists(path))
                {
                    File.Delete(path);
                }
                // A path that exists as neither a folder nor a file also gets here and counts as
                // removed.
                return true;
            }
            catch
            {
                Thread.Sleep(700);
            }
        }
        Log("Non riesco a togliere " + path);
        // After all attempts fail, success is judged by whether the path is gone anyway.
        return !Directory.Exists(path) && !File.Exists(path);
    }

    static void TryRemoveEmpty(string path)
    {
        try
        {
            // Only an empty folder is removed; anything left inside, or an error, leaves it in
            // place.
            if (Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any())
            {
                Directory.Delete(path);
            }
        }
        catch
        {
        }
    }

    static bool FirewallHasRules()
    {
        try
        {
            var psi = new ProcessStartInfo("netsh", "advfirewall firewall show rule name=all verbose")
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var p = Process.Start(psi))
            {
                // The output is read to the end before WaitForExit so a full output buffer cannot
                // block netsh.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // The test is a case-insensitive search for the program path anywhere in the
                // listing of all rules.
                return output.IndexOf(exe, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }
        catch (Exception e)
        {
            Log("Firewall: " + e.Message);
            // If the query fails, no firewall command is queued.
            return false;
        }
    }

    // Lancia i comandi di sistema: direttamente se si e' gia' amministratori,
    // altrimenti chiedendo a Windows (solo se c'e' qualcuno davanti al PC).
    static void RunAdmin(string commands, bool interactive)
    {
        bool admin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        // Without admin rights and with nobody to answer a prompt, nothing is run at all.
        if (!admin && !interactive)
        {
            Log("Regole del firewall lasciate: serve l'amministratore");
            return;
        }
        try
        {
            var psi = new ProcessStartInfo("cmd.exe", "/c " + commands)
            {
                WindowStyle = ProcessWindowStyle.Hidden
            };
            // An admin runs cmd directly; otherwise the shell "runas" verb raises the elevation
            // prompt, and a refusal throws and lands in the catch below.
            if (admin)
            {
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
            }
            else
            {
                psi.UseShellExecute = true;
                psi.Verb = "runas";
            }
            using (var p = Process.Start(psi))
            {
                // The wait keeps the system steps finished before Run moves on to the registry and
                // the data.
                p.WaitForExit();
            }
            Log("Regole del firewall tolte");
        }
        catch (Exception e)
        {
            Log("Regole del firewall lasciate: " + e.Message);
        }
    }

    sealed class AskForm : Form
    {
        /// <summary>
        /// The only state callers read back, through DeleteData.
        /// </summary>
        readonly CheckBox box;

        public bool DeleteData { get { return box.Checked; } }

        public AskForm(List<Target> targets)
        {
            Text = S("title");
            Font = SystemFonts.MessageBoxFont;
            AutoScaleMode = AutoScaleMode.Font;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var panel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true,
                Padding = new Padding(16),
                WrapContents = false
            };
            // Le scritte vanno a capo dentro la larghezza della finestra.
            Func<string, Label> label = text => new Label
            {
                Text = text,
                AutoSize = true,
                MaximumSize = new Size(440, 0),
                Margin = new Padding(0, 0, 0, 12)
            };

            var question = label(S("question"));
            question.Font = new Font(Font.FontFamily, Font.Size * 1.25f, FontStyle.Bold);
            panel.Controls.Add(question);
            panel.Controls.Add(label(S("keep")));

            box = new CheckBox { Text = S("box"), AutoSize = true, Checked = false, Margin = new Padding(0, 4, 0, 4) };
            panel.Controls.Add(box);

            // Only the Show folders are listed, in the red warning and in the second confirmation.
            string shown = string.Join("\n", targets.Where(t => t.Show).Select(t => t.Path));
            var warn = label(S("warn") + "\n" + shown);
            warn.ForeColor = Color.Firebrick;
            // The warning stays hidden until the box is ticked, and hides again when it is
            // cleared.
            warn.Visible = false;
            panel.Controls.Add(warn);
            box.CheckedChanged += delegate { warn.Visible = box.Checked; };

            // Right-to-left with a 440 minimum width puts the buttons at the right edge; cancel is
            // added first, so it ends up rightmost.
            var row = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                MinimumSize = new Size(440, 0),
                Margin = new Padding(0, 8, 0, 0)
            };
            var cancel = new Button { Text = S("cancel"), DialogResult = DialogResult.Cancel, AutoSize = true, MinimumSize = new Size(100, 30) };
            // This button has no DialogResult of its own, so the form closes only when its Click
            // handler sets one.
            var ok = new Button { Text = S("uninstall"), AutoSize = true, MinimumSize = new Size(100, 30) };
            ok.Click += delegate
            {
                // With deletion ticked, a second Yes/No box is shown with No as the default; any
                // answer but Yes leaves the dialog open.
                if (box.Checked &&
                    MessageBox.Show(S("sure", shown), AppName, MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    return;
                }
                DialogResult = DialogResult.OK;
            };
            row.Controls.Add(cancel);
            row.Controls.Add(ok);
            panel.Controls.Add(row);

            Controls.Add(panel);
            AcceptButton = ok;
            CancelButton = cancel;
            // Focus starts on Cancel, the button that changes nothing.
            ActiveControl = cancel;
        }
    }

    /// <summary>
    /// A status window shown only while Run works; Main closes it through Close and the using
    /// block.
    /// </summary>
    sealed class BusyForm : Form
    {
        public BusyForm()
        {
            Text = AppName;
            Font = SystemFonts.MessageBoxFont;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // Without a control box the user cannot close the window while the uninstall runs.
            ControlBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Controls.Add(new Label
            {
                Text = S("working"),
                AutoSize = true,
                Padding = new Padding(32, 24, 32, 24)
            });
        }
    }
}
