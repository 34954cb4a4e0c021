/*
 * Runs the launcher executable in each command-line mode and checks its exit code, the JSON result
 * file it writes and any other output. Every test works in a folder from MadeUp.Folder, and the
 * patch tests write the patch to MadeUp.PatchPath before running. Result reads a result file back
 * so single entries can be compared. The tests expect 0 for success, 1 for a refusal whose reason
 * MadeUp.Error returns, and 2 when the result path is left out.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace ProSpi3Launcher.Tests {
  /// <summary>The command-line modes, run as the exe.</summary>
  public class CommandLineTests {
    /// <summary>
    /// Parses a mode's result file into a dictionary keyed by the JSON names, so tests can look up
    /// entries such as output_sha256.
    /// </summary>
    static Dictionary<string, object> Result(string path) {
      return ReleaseFiles.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
    }

    [Fact]
    public void SelfTestPassesEveryCheck() {
      string result = Path.Combine(MadeUp.Folder(), "result.json");
      Assert.Equal(0, MadeUp.Run("--self-test", result));
      var checks = Result(result);
      Assert.Equal(false, checks["game_launched"]);
      // Exactly seven entries must be the boolean true; because true.Equals compares with a boxed
      // bool, a check stored as the string "true" would not be counted.
      Assert.Equal(7, checks.Count(check => true.Equals(check.Value)));
    }

    [Fact]
    public void VerifyPatchBuildsTheEnglishArchiveFromTheSupportedOriginalOnly() {
      MadeUp.WritePatch(MadeUp.PatchPath);
      string folder = MadeUp.Folder(), original = Path.Combine(folder, "original.fbd"), output = Path.Combine(folder, "english.fbd"), result = Path.Combine(folder, "result.json");
      File.WriteAllBytes(original, MadeUp.Original);
      Assert.Equal(0, MadeUp.Run("--verify-patch", original, output, result));
      Assert.Equal(MadeUp.English, File.ReadAllBytes(output));
      // The expected hash is built as lowercase hex, two characters per byte, to match the text
      // form stored in output_sha256.
      using (var sha = SHA256.Create())
        Assert.Equal(string.Concat(sha.ComputeHash(MadeUp.English).Select(b => b.ToString("x2"))), Result(result)["output_sha256"]);

      // Clone gives a separate array, so flipping a bit leaves the shared MadeUp.Original intact
      // for the later runs and tests.
      byte[] other = (byte[])MadeUp.Original.Clone();
      // Flipping the low bit of the first byte makes the archive differ by one bit, showing that
      // even the smallest change is refused.
      other[0] ^= 1;
      File.WriteAllBytes(original, other);
      // A new output name keeps the english.fbd from the first run from hiding whether this
      // refused run wrote anything.
      Assert.Equal(1, MadeUp.Run("--verify-patch", original, output + "2", result));
      Assert.Contains("The game archive differs from the supported original.", MadeUp.Error());
      Assert.False(File.Exists(output + "2"));
      // Leaving out the result path gives exit code 2, kept apart from the refusal code 1.
      Assert.Equal(2, MadeUp.Run("--verify-patch", original, output));
    }

    [Fact]
    public void TestCancelLeavesNoOutput() {
      MadeUp.WritePatch(MadeUp.PatchPath);
      string folder = MadeUp.Folder(), original = Path.Combine(folder, "original.fbd");
      File.WriteAllBytes(original, MadeUp.Original);
      Assert.Equal(0, MadeUp.Run("--test-cancel", original, Path.Combine(folder, "english.fbd"), Path.Combine(folder, "result.json")));
      // The english.fbd* pattern also matches any file that starts with that name, so partial or
      // side files left by the cancelled run would fail the test.
      Assert.Empty(Directory.GetFiles(folder, "english.fbd*"));
    }

    [Fact]
    public void CheckInstallRefusesAnUnsupportedGame() {
      // The folder from MadeUp.Game() fails the version check, so check-install exits 1 before
      // anything else.
      Assert.Equal(1, MadeUp.Run("--check-install", MadeUp.Game(), Path.Combine(MadeUp.Folder(), "result.json")));
      Assert.Contains("This game version is not supported.", MadeUp.Error());
    }

    [Fact]
    public void PreviewWritesTheImageAndLayout() {
      string image = Path.Combine(MadeUp.Folder(), "shot.png");
      Assert.Equal(0, MadeUp.Run("--preview", image));
      Assert.True(new FileInfo(image).Length > 0);
      // The layout is matched as exact JSON text, so key order and spacing in the written layout
      // file matter.
      Assert.Contains("\"type\":\"Button\",\"text\":\"▶  PLAY\"", File.ReadAllText(image + ".layout.json"));
    }
  }
}
