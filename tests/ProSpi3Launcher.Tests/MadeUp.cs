using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Xunit;

// The tests share the launcher's folder, its local/ files and the patch in assets/.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProSpi3Launcher.Tests {
  /// <summary>
  /// A made-up original archive, the English archive its patch must build, and game folders that
  /// hold it. Members: a copied one (operation 0), a plain resource and a CMP resource whose last
  /// six bytes are a back-reference to ring slot 4078, output position 0 (both operation 1).
  /// </summary>
  static class MadeUp {
    static readonly string Area = Path.Combine(ReleaseFiles.Root, "made-up");
    public static readonly string PatchPath = Path.Combine(ReleaseFiles.Root, "assets", "english-assets.p3patch");
    static readonly byte[] Copied = Encoding.ASCII.GetBytes("copied member of the original archive");
    static readonly byte[] Plain = Encoding.ASCII.GetBytes("plain resource");
    static readonly byte[] Cmp = Bytes("CMP\0L\0\0B", new byte[] { 16, 0, 0, 0, (byte)'H', (byte)'S', 0, 0, 0, 16 }, new byte[] { 0 }, "ABCDEFGH", new byte[] { 4 }, "IJ", new byte[] { 0xEE, 0xF3 });
    public static readonly byte[] Original = Bytes(Copied, Plain, Cmp);
    public static readonly byte[] English = new byte[8192];

    static MadeUp() {
      // Folders left by an earlier run, some with large files, are removed first.
      if (System.IO.Directory.Exists(Area)) System.IO.Directory.Delete(Area, true);
      Array.Copy(Directory(0), English, 820);
      Array.Copy(Copied, 0, English, 2048, Copied.Length);
      Array.Copy(Masked(Plain), 0, English, 4096, Plain.Length);
      Array.Copy(Masked(Encoding.ASCII.GetBytes("ABCDEFGHIJABCDEF")), 0, English, 6144, 16);
    }

    static byte[] Bytes(params object[] parts) {
      var result = new MemoryStream();
      foreach (object part in parts) {
        byte[] bytes = part as byte[] ?? Encoding.ASCII.GetBytes((string)part);
        result.Write(bytes, 0, bytes.Length);
      }
      return result.ToArray();
    }

    static byte[] Mask(int length) {
      var mask = new byte[length];
      for (int k = 0; k < length; k++) mask[k] = (byte)(k + 1);
      return mask;
    }

    static byte[] Masked(byte[] data) {
      var result = Mask(data.Length);
      for (int k = 0; k < data.Length; k++) result[k] ^= data[k];
      return result;
    }

    static void Big(byte[] bytes, int at, int value) {
      for (int k = 0; k < 4; k++) bytes[at + k] = (byte)(value >> (24 - 8 * k));
    }

    /// <summary>The BNDR directory; skew changes the second member's recorded length.</summary>
    static byte[] Directory(int skew) {
      var directory = new byte[820];
      Encoding.ASCII.GetBytes("BNDR").CopyTo(directory, 0);
      Big(directory, 12, 3);
      int[] lengths = { Copied.Length, Plain.Length + skew, 16 };
      for (int i = 0; i < 3; i++) {
        Big(directory, 16 + i * 268 + 256, i + 1);
        Big(directory, 16 + i * 268 + 260, lengths[i]);
        Big(directory, 16 + i * 268 + 264, 2048);
      }
      return directory;
    }

    public static void WritePatch(string path, string magic = "P3ENG001", int skew = 0) {
      System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path));
      using (var sha = SHA256.Create())
      using (var writer = new BinaryWriter(new GZipStream(File.Create(path), CompressionMode.Compress))) {
        writer.Write(Encoding.ASCII.GetBytes(magic));
        writer.Write((ulong)Original.Length);
        writer.Write(sha.ComputeHash(Original));
        writer.Write((ulong)English.Length);
        writer.Write(sha.ComputeHash(English));
        writer.Write(820u);
        writer.Write(Directory(skew));
        writer.Write(3u);
        int[,] members = { { 0, Copied.Length, 2048, Copied.Length, 0 }, { Copied.Length, Plain.Length, 4096, Plain.Length, 1 }, { Copied.Length + Plain.Length, Cmp.Length, 6144, 16, 1 } };
        for (int i = 0; i < 3; i++) {
          writer.Write((ulong)members[i, 0]);
          writer.Write((uint)members[i, 1]);
          writer.Write((ulong)members[i, 2]);
          writer.Write((uint)members[i, 3]);
          writer.Write((byte)members[i, 4]);
          if (members[i, 4] == 1) writer.Write(Mask(members[i, 3]));
        }
      }
    }

    public static string Folder() {
      return System.IO.Directory.CreateDirectory(Path.Combine(Area, Guid.NewGuid().ToString("N"))).FullName;
    }

    /// <summary>A game folder whose default.xex is not the supported one.</summary>
    public static string Game(long xexLength = 16) {
      string game = Path.Combine(Folder(), "game folder");
      System.IO.Directory.CreateDirectory(Path.Combine(game, "cdvdroot"));
      System.IO.Directory.CreateDirectory(Path.Combine(game, "movie"));
      using (var xex = File.Create(Path.Combine(game, "default.xex"))) xex.SetLength(xexLength);
      File.WriteAllBytes(Path.Combine(game, "cdvdroot", "baseball.fbd"), Original);
      File.WriteAllText(Path.Combine(game, "movie", "オープニング.txt"), "opening");
      return game;
    }

    /// <summary>Runs the launcher as a user runs it, after removing the last error report.</summary>
    public static int Run(params string[] args) {
      File.Delete(Path.Combine(ReleaseFiles.Local, "launcher-check-error.txt"));
      var info = new ProcessStartInfo("mono", ReleaseFiles.Quote(Path.Combine(ReleaseFiles.Root, "ProSpi3Launcher.exe")) + " " + string.Join(" ", Array.ConvertAll(args, ReleaseFiles.Quote))) { UseShellExecute = false };
      using (var process = Process.Start(info)) {
        process.WaitForExit();
        return process.ExitCode;
      }
    }

    public static string Error() {
      return File.ReadAllText(Path.Combine(ReleaseFiles.Local, "launcher-check-error.txt"));
    }
  }
}
