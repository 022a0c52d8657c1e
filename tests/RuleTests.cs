/*
 * Checks the finer rules of the uninstaller in the same sandbox as the job tests. These cover
 * which command-line switches count as silent, how the language of the texts is chosen, which
 * backup folder from the settings is deleted, and how the confirmation and the first dialog react
 * to No, Escape and Enter.
 */
using System.IO;
using Xunit;

// The rules that the jobs rest on.
[Collection("Uninstaller")]
public class RuleTests
{
    [Fact]
    public void OnlyAWholeSwitchInAnyCaseRunsSilently()
    {
        using (var box = new Sandbox())
        {
            // A dash instead of a slash and upper case still count as a silent switch.
            Assert.Equal(0, box.Run("-QUIET"));
            Assert.False(File.Exists(box.At("prog/backupcare.exe")));
        }
        using (var box = new Sandbox())
        {
            // "/silently" is no whole switch, so the dialog opens and Cancel can be clicked.
            box.Start("/silently");
            Sandbox.Click("^Cancel$");
            Assert.Equal(2, box.Exit());
            Assert.True(File.Exists(box.At("prog/backupcare.exe")));
        }
    }

    /// <summary>
    /// The Cancel button's text shows which language was chosen; each row gives the content of
    /// language.txt (or null for none), LANG and that text.
    /// </summary>
    [Theory]
    [InlineData("xx", "de_DE.UTF-8", "Cancel")]   // an unknown language.txt: English, not the UI language
    [InlineData(null, "fr_FR.UTF-8", "Annuler")]  // no language.txt: the UI language
    [InlineData(null, "ja_JP.UTF-8", "Cancel")]   // a UI language with no texts: English
    public void TheLanguageFallsBackToEnglish(string file, string lang, string cancel)
    {
        using (var box = new Sandbox { Lang = lang })
        {
            if (file != null)
            {
                box.Write("prog/dati/language.txt", file);
            }
            box.Start();
            // Click waits for the button through Window, so a button in any other language fails
            // there.
            Sandbox.Click("^" + cancel + "$");
            Assert.Equal(2, box.Exit());
        }
    }

    [Fact]
    public void ABackupFolderWithoutTheNameIsLeftAndTheDefaultOneGoes()
    {
        using (var box = new Sandbox())
        {
            // Only the last folder name counts.
            box.Write("prog/dati/settings.json", "{\"backupFolder\":\"" + box.At("BackupCare/Photos") + "\"}");
            box.Write("BackupCare/Photos/phone.bak", "x");
            box.Write("home/BackupCare+/phone.bak", "x");
            box.DeleteAllFromDialog();

            Assert.True(File.Exists(box.At("BackupCare/Photos/phone.bak")));
            // With the named folder left, the default folder in home is deleted.
            Assert.False(Directory.Exists(box.At("home/BackupCare+")));
        }
    }

    [Fact]
    public void NoOnTheConfirmationLeavesTheDialogOpenAndNothingTouched()
    {
        using (var box = new Sandbox())
        {
            box.Start();
            Sandbox.Click("^Also delete the backups and data$");
            Sandbox.Click("^Uninstall$");
            // No on the confirmation returns to the dialog with the box still ticked and its
            // warning shown.
            Sandbox.Click("^No$");
            Assert.True(Sandbox.Shown("^Warning: "));
            // Escape with the focus on Cancel closes the dialog as a cancel, exit code 2.
            Sandbox.Press("^Cancel$", "Escape");

            Assert.Equal(2, box.Exit());
            Assert.True(File.Exists(box.At("prog/backupcare.exe")));
            Assert.True(File.Exists(box.At("prog/dati/license.dat")));
        }
    }

    [Fact]
    public void EnterOnTheNewDialogCancels()
    {
        using (var box = new Sandbox())
        {
            box.Start();
            // Return is pressed with the focus on the main window found by its title; Cancel is
            // expected to act as the default button.
            Sandbox.Press(@"^Uninstall BackupCare\+$", "Return");
            Assert.Equal(2, box.Exit());
        }
    }
}
