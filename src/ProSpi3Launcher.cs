/*
 * Prepares and starts a recompiled game from a user-chosen extracted game folder. ValidateGame
 * accepts the folder only if default.xex matches a fixed SHA-256. PrepareEnglish builds a
 * per-folder English copy under the local folder: ApplyArchivePatch rebuilds baseball.fbd from a
 * gzip patch, and every other file is hard-linked or copied. MakePlan turns Settings into a
 * LaunchPlan of executable, quoted arguments and environment variables, and StartGame checks the
 * C++ runtime before starting it. Long steps poll a cancel delegate, which throws
 * OperationCanceledException when it returns true, and report percentages through a progress
 * delegate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.IO.Compression;

namespace ProSpi3Launcher {
  /// <summary>
  /// Derives from IOException, so a handler that catches IOException also receives this when
  /// CheckRuntime finds a runtime library missing.
  /// </summary>
  public sealed class MissingRuntimeException : IOException {
    public MissingRuntimeException() : base("Install the Microsoft Visual C++ x64 Runtime, then try again. Use the runtime link below.") {
    }
  }

  /// <summary>
  /// The defaults are all values that MakePlan accepts; it rejects any language other than English
  /// or Japanese, any of the four resolution strings not listed there, and a scale outside 1 to 3.
  /// </summary>
  public sealed class Settings {
    public string GameFolder { get; set; }
    public string Language { get; set; }
    public string Resolution { get; set; }
    public int RenderScale { get; set; }

    public Settings() {
      GameFolder = "";
      Language = "English";
      Resolution = "720p";
      RenderScale = 1;
    }
  }

  /// <summary>
  /// Filled by MakePlan. StartGame reads only Executable, Arguments, WorkingDirectory and
  /// Environment.
  /// </summary>
  public sealed class LaunchPlan {
    public string Executable { get; set; }
    public string WorkingDirectory { get; set; }
    public string Arguments { get; set; }
    public string GameFolder { get; set; }
    public string UserDataFolder { get; set; }
    public Dictionary<string, string> Environment { get; set; }
  }

  public static class ReleaseFiles {
    /// <summary>
    /// Lowercase hex, the same form that HashFile returns, so a plain string comparison is enough.
    /// </summary>
    public const string ExpectedXex = "903e2e94188da3525c9ca39b9f8d9f27c3f6beee25b93a48c90921cda3d8cdc0";

    /// <summary>
    /// The trailing separator is trimmed so paths combine without doubling it; Local holds the log,
    /// the generated English folders, user data and cache.
    /// </summary>
    public static readonly string Root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
    public static readonly string Local = Path.Combine(Root, "local");
    public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    /// <summary>
    /// Returns false on failure, and PrepareEnglish then falls back to a full copy.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateHardLink", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateHardLink(string destination, string source, IntPtr security);

    /// <summary>
    /// Only IO and access errors are swallowed, so a failed log write cannot stop these operations;
    /// each line starts with a round-trip UTC timestamp.
    /// </summary>
    public static void Log(string message) {
      try {
        Directory.CreateDirectory(Local);
        File.AppendAllText(Path.Combine(Local, "launcher.log"), DateTime.UtcNow.ToString("o") + " " + message + System.Environment.NewLine);
      } catch (IOException) {
      } catch (UnauthorizedAccessException) {
      }
    }

    private static void CheckCancel(Func<bool> cancel) {
      if (cancel()) {
        throw new OperationCanceledException();
      }
    }

    /// <summary>
    /// BitConverter yields "AB-CD"; removing dashes and lowering gives "abcd", matching
    /// ExpectedXex's form.
    /// </summary>
    private static string Hex(byte[] value) {
      return BitConverter.ToString(value).Replace("-", "").ToLowerInvariant();
    }

    public static string HashFile(string path, Func<bool> cancel) {
      using (FileStream stream = File.OpenRead(path))
      using (SHA256 sha = SHA256.Create()) {
        byte[] buffer = new byte[1048576];
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) != 0) {
          // Cancellation is checked once per 1 MiB chunk. An empty file never enters the loop and
          // yields the hash of empty input.
          CheckCancel(cancel);
          sha.TransformBlock(buffer, 0, read, buffer, 0);
        }
        sha.TransformFinalBlock(new byte[0], 0, 0);
        return Hex(sha.Hash);
      }
    }

    /// <summary>
    /// ReadBytes returns fewer bytes at end of stream instead of throwing, so the length check
    /// turns a short read into InvalidDataException.
    /// </summary>
    private static byte[] Exact(BinaryReader reader, int length) {
      byte[] bytes = reader.ReadBytes(length);
      if (bytes.Length != length) {
        throw new InvalidDataException("The English patch is incomplete.");
      }
      return bytes;
    }

    private static uint BigWord(byte[] bytes, int offset) {
      // Big-endian: bytes 00 00 01 0C give 268.
      return (uint)bytes[offset] << 24 | (uint)bytes[offset + 1] << 16 | (uint)bytes[offset + 2] << 8 | bytes[offset + 3];
    }

    private static string Canonical(string path) {
      return Path.GetFullPath(path).TrimEnd('\\', '/');
    }

    private static bool Within(string path, string folder) {
      // Appending the separator stops "C:\Game2" from counting as inside "C:\Game"; comparison
      // ignores case.
      return path.Equals(folder, StringComparison.OrdinalIgnoreCase)
        || path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static void PlainDestination(string path) {
      // Walks from the file's parent folder up to the drive root; folders that do not exist yet
      // are skipped, and any existing ancestor that is a reparse point aborts the write.
      for (DirectoryInfo folder = new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(path))); folder != null; folder = folder.Parent) {
        if (folder.Exists && (folder.Attributes & FileAttributes.ReparsePoint) != 0) {
          throw new IOException("The preview output folder must not use a directory link.");
        }
      }
    }

    public static string ValidateGame(string folder, Func<bool> cancel) {
      string full = Path.GetFullPath(folder);
      string trimmed = full.TrimEnd('\\', '/');
      // For "D:\" the trimmed path "D:" equals the trimmed root, so a whole drive is refused
      // before anything is hashed.
      if (trimmed.Equals(Path.GetPathRoot(full).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)) {
        throw new IOException("Choose the game's own extracted folder, not an entire drive.");
      }
      string root = Canonical(full);
      string xex = Path.Combine(root, "default.xex");
      if (!File.Exists(xex) || !File.Exists(Path.Combine(root, "cdvdroot", "baseball.fbd"))) {
        throw new IOException("Choose the extracted game folder containing default.xex and cdvdroot/baseball.fbd.");
      }
      // The hash is only computed after both required files exist, and it can be cancelled midway.
      if (HashFile(xex, cancel) != ExpectedXex) {
        throw new InvalidDataException("This game version is not supported. Use the original Japanese Xbox 360 release.");
      }
      // The returned path is canonical, with no trailing separator.
      return root;
    }

    private static byte[] DecodeCmp(byte[] data, Func<bool> cancel) {
      // Data without the "CMP\0" signature is returned unchanged, so operation 1 also handles
      // uncompressed resources.
      if (data.Length < 4 || Encoding.ASCII.GetString(data, 0, 4) != "CMP\0") {
        return data;
      }
      // Header layout: bytes 0–7 fixed tag, 8–11 size little-endian, 12–13 "HS", 14–17 the same
      // size big-endian; compressed data starts at byte 18.
      if (data.Length < 18 || Encoding.ASCII.GetString(data, 0, 8) != "CMP\0L\0\0B" || data[12] != 'H' || data[13] != 'S') {
        throw new InvalidDataException("Unsupported compressed game resource.");
      }
      uint size = BitConverter.ToUInt32(data, 8);
      // Both size copies must agree, and the size must be between 1 byte and 64 MiB, which bounds
      // the output allocation.
      if (size == 0 || size > 64 * 1024 * 1024 || size != BigWord(data, 14)) {
        throw new InvalidDataException("Invalid compressed resource size.");
      }
      byte[] output = new byte[size];
      byte[] ring = new byte[4096];
      int written = 0;
      int cursor = 18;
      Func<byte> next = () => {
        if (cursor >= data.Length) {
          throw new InvalidDataException("Truncated game resource.");
        }
        return data[cursor++];
      };
      while (written < output.Length) {
        CheckCancel(cancel);
        // Each flag byte controls the next eight items, lowest bit first: a set bit is a two-byte
        // back reference, a clear bit one literal byte.
        int flags = next();
        for (int bit = 0; bit < 8 && written < output.Length; bit++) {
          int start = written;
          if ((flags & 1 << bit) != 0) {
            int low = next();
            int high = next();
            // Low byte plus the high nibble as bits 8–11 gives a 12-bit slot; the low nibble plus
            // 3 gives 3 to 18 bytes. Example: low 0x34, high 0x25 gives slot 0x234 = 564 and
            // length 8.
            int offset = low | (high & 0xF0) << 4;
            int length = (high & 0x0F) + 3;
            if (start + length > output.Length) {
              throw new InvalidDataException("Compressed resource exceeds its size.");
            }
            for (int i = 0; i < length; i++) {
              // Ring positions wrap at 4096, and output position p is stored in slot (p - 18) &
              // 4095. Output position 0 therefore lands in slot 4078. The offset names a slot.
              byte copied = ring[(offset + i) & 4095];
              // Each byte enters the ring as soon as it is copied, so a reference that reaches its
              // own output repeats recent bytes; slots never written yet read as zero.
              ring[(start - 18 + i) & 4095] = copied;
              output[written++] = copied;
            }
          } else {
            byte literal = next();
            ring[(start - 18) & 4095] = literal;
            output[written++] = literal;
          }
        }
      }
      return output;
    }

    /// <summary>
    /// Builds the patched archive in a uniquely named temporary file beside the destination,
    /// verifies its hash, then swaps it in, so a failure never leaves a partial destination. Patch
    /// stream order: tag, original length and hash, output length and hash, directory, member
    /// count, then per member a 25-byte record followed, for operation 1, by its XOR mask.
    /// </summary>
    public static void ApplyArchivePatch(string original, string destination, string patchPath, Action<int, string> progress, Func<bool> cancel) {
      original = Path.GetFullPath(original);
      destination = Path.GetFullPath(destination);
      if (original.Equals(destination, StringComparison.OrdinalIgnoreCase)) {
        throw new IOException("Original and English archives must be separate.");
      }
      PlainDestination(destination);
      Directory.CreateDirectory(Path.GetDirectoryName(destination));
      string temporary = destination + ".building-" + Guid.NewGuid().ToString("N");
      try {
        using (FileStream patchFile = File.OpenRead(patchPath))
        using (GZipStream gzip = new GZipStream(patchFile, CompressionMode.Decompress))
        using (BinaryReader reader = new BinaryReader(gzip)) {
          if (Encoding.ASCII.GetString(Exact(reader, 8)) != "P3ENG001") {
            throw new InvalidDataException("Unknown English patch format.");
          }
          // The checked casts make oversized 64-bit or 32-bit values throw OverflowException
          // instead of turning negative.
          long originalLength = checked((long)reader.ReadUInt64());
          string originalHash = Hex(Exact(reader, 32));
          long outputLength = checked((long)reader.ReadUInt64());
          string outputHash = Hex(Exact(reader, 32));
          int directoryLength = checked((int)reader.ReadUInt32());
          if (directoryLength < 16 || directoryLength > 32 * 1024 * 1024 || outputLength < directoryLength) {
            throw new InvalidDataException("Invalid patch directory.");
          }
          byte[] directory = Exact(reader, directoryLength);
          int count = checked((int)reader.ReadUInt32());
          // The directory has a 16-byte header with the member count at offset 12, then 268 bytes
          // per member; 3 members need at least 16 + 804 = 820 bytes.
          if (Encoding.ASCII.GetString(directory, 0, 4) != "BNDR" || count < 1 || count > 100000 || BigWord(directory, 12) != count || 16L + count * 268L > directoryLength) {
            throw new InvalidDataException("Invalid patch member table.");
          }
          progress(2, "Checking the original game archive...");
          // The source archive's length and hash are checked before the temporary file is created.
          if (new FileInfo(original).Length != originalLength || HashFile(original, cancel) != originalHash) {
            throw new InvalidDataException("The game archive differs from the supported original. English setup stopped without changing it.");
          }
          using (FileStream source = File.OpenRead(original))
          using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
            // Pre-sizing leaves padding between members as zeros; the directory goes at offset 0,
            // so the first member cannot start before directoryLength.
            output.SetLength(outputLength);
            output.Write(directory, 0, directory.Length);
            long end = directoryLength;
            byte[] buffer = new byte[1048576];
            for (int i = 0; i < count; i++) {
              CheckCancel(cancel);
              long sourceOffset = checked((long)reader.ReadUInt64());
              int sourceLength = checked((int)reader.ReadUInt32());
              long targetOffset = checked((long)reader.ReadUInt64());
              int targetLength = checked((int)reader.ReadUInt32());
              int operation = reader.ReadByte();
              // Rounds up to 2048-byte sectors: 5000 gives 6144, 0 gives 0.
              long padded = (targetLength + 2047L) / 2048L * 2048L;
              // Members must be sector-aligned, in ascending order without overlap, and fit in
              // both files; the bounds use subtraction so large offsets cannot overflow.
              if (sourceOffset < 0 || sourceLength < 0 || sourceOffset > originalLength - sourceLength || targetLength < 0
                || targetOffset < end || targetOffset % 2048 != 0 || targetOffset > outputLength - padded) {
                throw new InvalidDataException("Invalid patch member extent.");
              }
              int entry = 16 + i * 268;
              // Entry words at +256, +260 and +264 hold the sector index, length and padded
              // length; sector 10 must equal offset 20480.
              if (BigWord(directory, entry + 256) * 2048UL != (ulong)targetOffset || BigWord(directory, entry + 260) != targetLength || BigWord(directory, entry + 264) != padded) {
                throw new InvalidDataException("Patch member does not match its directory.");
              }
              source.Position = sourceOffset;
              output.Position = targetOffset;
              // Operation 0 copies the source bytes verbatim and requires equal sizes.
              if (operation == 0) {
                if (sourceLength != targetLength) {
                  throw new InvalidDataException("Invalid copied member size.");
                }
                int remaining = sourceLength;
                while (remaining > 0) {
                  CheckCancel(cancel);
                  int read = source.Read(buffer, 0, Math.Min(buffer.Length, remaining));
                  if (read == 0) {
                    throw new EndOfStreamException();
                  }
                  output.Write(buffer, 0, read);
                  remaining -= read;
                }
              } else if (operation == 1) {
                // Operation 1 decodes the source resource, then XORs it with a mask of
                // targetLength bytes read from the patch.
                if (sourceLength > 64 * 1024 * 1024 || targetLength > 64 * 1024 * 1024) {
                  throw new InvalidDataException("Patched resource is too large.");
                }
                byte[] resource;
                // leaveOpen is true so disposing this reader leaves the source stream open for
                // later members.
                using (BinaryReader sourceReader = new BinaryReader(source, Encoding.UTF8, true)) {
                  resource = DecodeCmp(Exact(sourceReader, sourceLength), cancel);
                }
                if (resource.Length != targetLength) {
                  throw new InvalidDataException("Decoded resource size differs.");
                }
                for (int done = 0; done < resource.Length; done += buffer.Length) {
                  CheckCancel(cancel);
                  int chunk = Math.Min(buffer.Length, resource.Length - done);
                  // The mask is read in chunks of at most 1 MiB straight after this member's
                  // record.
                  byte[] mask = Exact(reader, chunk);
                  for (int k = 0; k < chunk; k++) {
                    resource[done + k] ^= mask[k];
                  }
                }
                output.Write(resource, 0, resource.Length);
              } else {
                throw new InvalidDataException("Unknown patch operation.");
              }
              // The next member must start at or after this member's padded end.
              end = targetOffset + padded;
              if (i % 40 == 0) {
                // Maps members to 10–85 percent, every 40th member; with 400 members, member 200
                // reports 10 + 200*75/400 = 47.
                progress(10 + i * 75 / count, "Preparing English files... " + (i + 1) + " / " + count);
              }
            }
            // The last padded end must equal the output length, and no patch bytes may remain.
            if (end != outputLength || gzip.ReadByte() != -1) {
              throw new InvalidDataException("Unexpected patch extent.");
            }
            // Flushing to disk before hashing and swapping means the verified bytes are the ones
            // on disk.
            output.Flush(true);
          }
          progress(90, "Verifying the English archive...");
          if (HashFile(temporary, cancel) != outputHash) {
            throw new InvalidDataException("English verification failed. The original files are unchanged.");
          }
          CheckCancel(cancel);
          if (File.Exists(destination)) {
            // An existing archive is replaced atomically and kept under a unique ".previous-"
            // name.
            File.Replace(temporary, destination, destination + ".previous-" + Guid.NewGuid().ToString("N"));
          } else {
            File.Move(temporary, destination);
          }
        }
      } finally {
        // Runs on failure or cancellation; after a successful move or replace the temporary name
        // no longer exists.
        if (File.Exists(temporary)) {
          File.Delete(temporary);
        }
      }
    }

    public static string PrepareEnglish(string originalRoot, Action<int, string> progress, Func<bool> cancel) {
      string patch = Path.Combine(Root, "assets", "english-assets.p3patch");
      if (!File.Exists(patch)) {
        throw new FileNotFoundException("The English patch is missing. Extract the complete preview package.");
      }
      string key;
      using (SHA256 sha = SHA256.Create()) {
        // Canonical uppercased path, hashed, first 12 hex digits: the same folder with different
        // case or a trailing slash maps to the same output folder.
        key = Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(Canonical(originalRoot).ToUpperInvariant()))).Substring(0, 12);
      }
      string outputRoot = Path.Combine(Local, "english-disc-" + key);
      // Neither folder may contain the other; otherwise mirroring the original would also walk the
      // generated files.
      if (Within(Canonical(outputRoot), Canonical(originalRoot)) || Within(Canonical(originalRoot), Canonical(outputRoot))) {
        throw new IOException("Keep your original game folder separate from the preview's generated English folder.");
      }
      string originalArchive = Path.Combine(originalRoot, "cdvdroot", "baseball.fbd");
      string outputArchive = Path.Combine(outputRoot, "cdvdroot", "baseball.fbd");
      string manifest = Path.Combine(outputRoot, "installation.json");
      FileInfo archiveInfo = new FileInfo(originalArchive);
      // Patch hash plus the original archive's length and write time; any change forces a rebuild.
      string identity = HashFile(patch, cancel) + ":" + archiveInfo.Length + ":" + archiveInfo.LastWriteTimeUtc.Ticks;
      bool current = false;
      if (File.Exists(manifest) && File.Exists(outputArchive)) {
        try {
          // A missing, unreadable or malformed manifest, or a missing key, leaves current false,
          // so the archive is rebuilt.
          Dictionary<string, string> saved = Json.Deserialize<Dictionary<string, string>>(File.ReadAllText(manifest));
          FileInfo built = new FileInfo(outputArchive);
          current = saved["identity"] == identity && saved["output"] == built.Length + ":" + built.LastWriteTimeUtc.Ticks;
        } catch (Exception) {
        }
      }
      PlainDestination(outputArchive);
      if (!current) {
        ApplyArchivePatch(originalArchive, outputArchive, patch, progress, cancel);
      }
      // Mirrors every other file; targets that already exist are left as they are.
      foreach (string file in Directory.GetFiles(originalRoot, "*", SearchOption.AllDirectories)) {
        CheckCancel(cancel);
        if (file.Equals(originalArchive, StringComparison.OrdinalIgnoreCase)) {
          continue;
        }
        // Strips the canonical root and one separator to get the path relative to the original
        // folder.
        string relative = file.Substring(Canonical(originalRoot).Length + 1);
        string target = Path.Combine(outputRoot, relative);
        PlainDestination(target);
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        if (!File.Exists(target) && !CreateHardLink(target, file, IntPtr.Zero)) {
          File.Copy(file, target);
        }
      }
      FileInfo result = new FileInfo(outputArchive);
      // Written only after the archive and mirror are complete, recording the archive's length and
      // write time so the next run can skip the rebuild.
      File.WriteAllText(manifest, Json.Serialize(new Dictionary<string, string> {
        { "identity", identity },
        { "output", result.Length + ":" + result.LastWriteTimeUtc.Ticks }
      }));
      return outputRoot;
    }

    /// <summary>
    /// Windows argument quoting: backslashes before a quote are doubled plus one, trailing
    /// backslashes are doubled before the closing quote; C:\a\ becomes "C:\a\\" and a"b becomes
    /// "a\"b".
    /// </summary>
    public static string Quote(string value) {
      StringBuilder builder = new StringBuilder("\"");
      int backslashes = 0;
      foreach (char c in value) {
        if (c == '\\') {
          backslashes++;
        } else {
          builder.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
          builder.Append(c);
          backslashes = 0;
        }
      }
      return builder.Append('\\', backslashes * 2).Append('"').ToString();
    }

    public static LaunchPlan MakePlan(Settings settings, string gameFolder) {
      if (settings.Language != "English" && settings.Language != "Japanese") {
        throw new ArgumentException("Choose English or Japanese.");
      }
      if (Array.IndexOf(new[] { "720p", "1080p", "1440p", "2160p" }, settings.Resolution) < 0 || settings.RenderScale < 1 || settings.RenderScale > 3) {
        throw new ArgumentException("Choose a supported graphics setting.");
      }
      string executable = Path.Combine(Root, "bin", "prospi3.exe");
      if (!File.Exists(executable)) {
        // Falls back to the build-tree output when the packaged bin copy is absent.
        executable = Path.Combine(Root, "prospi3-recomp", "out", "build", "win-amd64-release", "prospi3.exe");
      }
      if (!File.Exists(executable)) {
        throw new FileNotFoundException("The game executable is missing. Extract the complete preview package.");
      }
      // User data and cache are split per language, so English and Japanese saves stay apart.
      string profile = settings.Language.ToLowerInvariant();
      string userData = Path.Combine(Local, "userdata", profile);
      string cache = Path.Combine(Local, "cache", profile);
      Directory.CreateDirectory(userData);
      Directory.CreateDirectory(cache);
      // Only folder arguments are quoted; resolution and scale come from the validated fixed
      // lists.
      return new LaunchPlan {
        Executable = executable,
        WorkingDirectory = Path.GetDirectoryName(executable),
        GameFolder = gameFolder,
        UserDataFolder = userData,
        Arguments = Quote("--game_data_root=" + gameFolder) + " " + Quote("--user_data_root=" + userData) + " " + Quote("--cache_root=" + cache)
          + " --gpu_backend=d3d12 --render_target_path_d3d12=rov --mnk_mode=true --resolution=" + settings.Resolution
          + " --resolution_scale=" + settings.RenderScale,
        Environment = new Dictionary<string, string> {
          { "PROSPI3_ENGLISH", settings.Language == "English" ? "1" : "0" },
          { "PROSPI3_PROFILE", "0" },
          { "PROSPI3_TRACE_TEXT", "0" },
          { "PROSPI3_RELOCATE_TEXT", "0" },
          { "PROSPI3_LATIN_FONT", "1" },
          { "PROSPI3_PROFILE_LABEL", profile }
        }
      };
    }

    public static Process StartGame(LaunchPlan plan) {
      // The runtime check uses the real file system, with the executable's folder as the first
      // place to look.
      CheckRuntime(plan.WorkingDirectory, File.Exists);
      // UseShellExecute must be false for EnvironmentVariables to reach the child process.
      ProcessStartInfo info = new ProcessStartInfo(plan.Executable, plan.Arguments) {
        WorkingDirectory = plan.WorkingDirectory,
        UseShellExecute = false,
        CreateNoWindow = true
      };
      foreach (KeyValuePair<string, string> variable in plan.Environment) {
        info.EnvironmentVariables[variable.Key] = variable.Value;
      }
      return Process.Start(info);
    }

    /// <summary>
    /// Each of the four libraries must exist either beside the executable or in the system
    /// directory; the exists delegate lets the check run without touching the disk.
    /// </summary>
    public static void CheckRuntime(string bin, Func<string, bool> exists) {
      foreach (string library in new[] { "MSVCP140.dll", "MSVCP140_ATOMIC_WAIT.dll", "VCRUNTIME140.dll", "VCRUNTIME140_1.dll" }) {
        if (!exists(Path.Combine(bin, library)) && !exists(Path.Combine(System.Environment.SystemDirectory, library))) {
          throw new MissingRuntimeException();
        }
      }
    }
  }
}
