/*
 * Drives LauncherForm through Windows Forms, reading its private controls by reflection and
 * clicking its buttons in code. Open writes a saved settings file just for the constructor to read
 * and deletes it afterwards. Play shows the form, sets the game folder, clicks Play and pumps
 * window messages until the background worker stops, then returns the status label text. The
 * static constructor starts System.Drawing before any window is made.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ProSpi3Launcher.Tests {
  public class WindowTests {
    static WindowTests() {
      // System.Drawing opens and closes an X connection as it starts, and Xvfb may drop a connection
      // that follows a close too closely, so it starts first and the window connects a moment later.
      new System.Drawing.Bitmap(1, 1).Dispose();
      System.Threading.Thread.Sleep(500);
    }

    /// <summary>
    /// Reads a private instance field by name; if a control is renamed, GetField returns null and
    /// the call throws NullReferenceException.
    /// </summary>
    static T Field<T>(LauncherForm form, string name) {
      return (T)typeof(LauncherForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    static LauncherForm Open(string savedSettings) {
      string path = Path.Combine(ReleaseFiles.Local, "launcher-settings.json");
      Directory.CreateDirectory(ReleaseFiles.Local);
      File.WriteAllText(path, savedSettings);
      try {
        return new LauncherForm();
      } finally {
        File.Delete(path);
      }
    }

    /// <summary>Shows the form, selects Play, and pumps events until the setup worker ends.</summary>
    static string Play(LauncherForm form, string folder, Action whilePreparing = null) {
      form.Show();
      Field<TextBox>(form, "gameFolder").Text = folder;
      Field<Button>(form, "play").PerformClick();
      if (whilePreparing != null) whilePreparing();
      while (Field<BackgroundWorker>(form, "worker").IsBusy) Application.DoEvents();
      return Field<Label>(form, "status").Text;
    }

    [Fact]
    public void OpensWithTheSavedSettingsAndFallsBackFromUnknownOnes() {
      // Japanese must select language index 1 and a RenderScale of 3 scale index 2.
      using (var form = Open("{\"GameFolder\":\"/games/pro\",\"Language\":\"Japanese\",\"Resolution\":\"1440p\",\"RenderScale\":3}")) {
        Assert.Equal("/games/pro", Field<TextBox>(form, "gameFolder").Text);
        Assert.Equal(1, Field<ComboBox>(form, "language").SelectedIndex);
        Assert.Equal("1440p", Field<ComboBox>(form, "resolution").SelectedItem);
        Assert.Equal(2, Field<ComboBox>(form, "scale").SelectedIndex);
      }
      // An unknown resolution falls back to the first entry, and RenderScale 5 falls back to scale
      // index 2, the same as a saved 3.
      using (var form = Open("{\"Resolution\":\"999p\",\"RenderScale\":5}")) {
        Assert.Equal(0, Field<ComboBox>(form, "resolution").SelectedIndex);
        Assert.Equal(2, Field<ComboBox>(form, "scale").SelectedIndex);
      }
    }

    [Fact]
    public void PlayRefusesWhatItChecks() {
      string noArchive = MadeUp.Game();
      File.Delete(Path.Combine(noArchive, "cdvdroot", "baseball.fbd"));
      using (var form = new LauncherForm()) {
        // The three refusals run in order on one form, so each Play must also leave the form ready
        // for the next: an empty folder, a folder without the archive, then an unsupported game.
        Assert.Equal("Choose your extracted game folder first.", Play(form, ""));
        Assert.Equal("Choose the extracted game folder containing default.xex and cdvdroot/baseball.fbd.", Play(form, noArchive));
        Assert.StartsWith("This game version is not supported.", Play(form, MadeUp.Game()));
      }
    }

    [Fact]
    public void CancelSetupStopsTheVersionCheck() {
      // 64L << 20 is 67,108,864, passed to MadeUp.Game; the cancel click is made right after Play,
      // while the worker is still busy.
      string game = MadeUp.Game(64L << 20);
      using (var form = new LauncherForm()) {
        Assert.Equal("Setup cancelled. Original files are unchanged.", Play(form, game, () => Field<Button>(form, "cancel").PerformClick()));
      }
    }
  }
}
