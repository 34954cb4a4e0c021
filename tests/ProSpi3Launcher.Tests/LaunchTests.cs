/*
 * Tests launch planning and start-up through ReleaseFiles.MakePlan, StartGame, CheckRuntime and
 * ValidateGame. For each language it starts the game from a plan, waits for the process to exit,
 * then reads launch.txt from the plan's user data folder and compares its lines with the expected
 * arguments and PROSPI3 variables. The other tests expect refusals for a missing runtime library,
 * a missing default.xex and values outside the allowed resolution and scale.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ProSpi3Launcher.Tests {
  /// <summary>Launch, tested behind the version check by calling what Prepare and Finished call after it.</summary>
  public class LaunchTests {
    [Fact]
    public void StartsTheGameInEitherLanguage() {
      string game = MadeUp.Game();
      foreach (string language in new[] { "English", "Japanese" }) {
        LaunchPlan plan = ReleaseFiles.MakePlan(new Settings { Language = language, Resolution = "1080p", RenderScale = 2 }, game);
        string printed = Path.Combine(plan.UserDataFolder, "launch.txt");
        // The previous launch.txt is deleted first so the lines read below come from this run and
        // not the other language's.
        File.Delete(printed);
        using (var process = ReleaseFiles.StartGame(plan)) {
          // Waiting for exit before reading means the file is complete when it is opened.
          process.WaitForExit();
          Assert.Equal(0, process.ExitCode);
        }
        string[] lines = File.ReadAllLines(printed);
        // Only the first eight lines are compared, in order; the PROSPI3 lines checked after can
        // appear anywhere in the file.
        Assert.Equal(new[] {
          "--game_data_root=" + game, "--user_data_root=" + plan.UserDataFolder, "--cache_root=" + Path.Combine(ReleaseFiles.Local, "cache", language.ToLowerInvariant()),
          "--gpu_backend=d3d12", "--render_target_path_d3d12=rov", "--mnk_mode=true", "--resolution=1080p", "--resolution_scale=2"
        }, lines.Take(8));
        Assert.Contains("PROSPI3_ENGLISH=" + (language == "English" ? "1" : "0"), lines);
        Assert.Contains("PROSPI3_PROFILE_LABEL=" + language.ToLowerInvariant(), lines);
      }
    }

    [Fact]
    public void RefusesAMissingRuntimeLibrary() {
      string bin = MadeUp.Folder();
      // Only these three libraries exist, as empty files, and the test expects CheckRuntime to
      // find another one it needs missing.
      foreach (string library in new[] { "MSVCP140.dll", "MSVCP140_ATOMIC_WAIT.dll", "VCRUNTIME140.dll" }) File.WriteAllText(Path.Combine(bin, library), "");
      Assert.Throws<MissingRuntimeException>(() => ReleaseFiles.CheckRuntime(bin, File.Exists));
    }

    [Fact]
    public void RefusesWhatTheGameCannotRun() {
      string game = MadeUp.Game();
      File.Delete(Path.Combine(game, "default.xex"));
      Assert.Throws<IOException>(() => ReleaseFiles.ValidateGame(game, () => false));
      // A resolution of 480p and a render scale of 4 must both be refused with ArgumentException
      // while the plan is made.
      Assert.Throws<ArgumentException>(() => ReleaseFiles.MakePlan(new Settings { Resolution = "480p" }, game));
      Assert.Throws<ArgumentException>(() => ReleaseFiles.MakePlan(new Settings { RenderScale = 4 }, game));
    }
  }
}
