/*
 * Tests English setup by calling ReleaseFiles.PrepareEnglish and ApplyArchivePatch directly, past
 * the version check. Progress reports are ignored and the cancel check always answers false, so
 * each call runs to its end. One test builds the copy and then calls again to prove it is reused;
 * the other feeds broken patches and expects exact error messages with nothing written.
 */
using System;
using System.IO;
using Xunit;

namespace ProSpi3Launcher.Tests {
  /// <summary>English setup, tested behind the version check by calling what Prepare calls after it.</summary>
  public class EnglishSetupTests {
    [Fact]
    public void BuildsTheEnglishCopyOnceWithEveryMemberKind() {
      MadeUp.WritePatch(MadeUp.PatchPath);
      string game = MadeUp.Game();
      string english = ReleaseFiles.PrepareEnglish(game, delegate(int value, string text) { }, () => false);
      Assert.Equal(MadeUp.English, File.ReadAllBytes(Path.Combine(english, "cdvdroot", "baseball.fbd")));
      Assert.Equal("opening", File.ReadAllText(Path.Combine(english, "movie", "オープニング.txt")));
      Assert.True(File.Exists(Path.Combine(english, "default.xex")));
      Assert.True(File.Exists(Path.Combine(english, "installation.json")));
      bool rebuilt = false;
      // The second call must return the same folder without reporting any progress, showing the
      // finished copy is reused instead of rebuilt.
      Assert.Equal(english, ReleaseFiles.PrepareEnglish(game, delegate(int value, string text) { rebuilt = true; }, () => false));
      Assert.False(rebuilt);
    }

    [Fact]
    public void RefusesABadPatchAndWritesNothing() {
      string folder = MadeUp.Folder(), original = Path.Combine(folder, "original.fbd"), patch = Path.Combine(folder, "bad.p3patch");
      File.WriteAllBytes(original, MadeUp.Original);
      // Each tuple gives the text and number WritePatch puts into the bad patch, and the exact
      // message ApplyArchivePatch must throw for it.
      foreach (var bad in new[] { Tuple.Create("P3ENG000", 0, "Unknown English patch format."), Tuple.Create("P3ENG001", 1, "Patch member does not match its directory.") }) {
        MadeUp.WritePatch(patch, bad.Item1, bad.Item2);
        var refused = Assert.Throws<InvalidDataException>(() => ReleaseFiles.ApplyArchivePatch(original, Path.Combine(folder, "english.fbd"), patch, delegate(int value, string text) { }, () => false));
        Assert.Equal(bad.Item3, refused.Message);
        // After each refusal no file starting with english.fbd may remain.
        Assert.Empty(Directory.GetFiles(folder, "english.fbd*"));
      }
    }
  }
}
