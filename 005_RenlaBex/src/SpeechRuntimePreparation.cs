/*
 * Prepares and guards a speech runtime directory on disk. Prepare copies the top-level files of a
 * source folder into a target, removes the VE folder and VocalizerTTS references from
 * SpeechConfig.json, and writes a ready marker. VoiceEnabled, SetVoiceEnabled and
 * RequireVoiceEnabled read and toggle the SpeechEnabled flag in that same config file. Paths are
 * passed through RequirePlainPath, which refuses any path running through a link, and config
 * writes go through a temp file that replaces the target in one move.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
namespace RenlaBex;

internal static class SpeechRuntimePreparation
{
    /// <summary>
    /// Raised with the full directory path after SetVoiceEnabled has saved.
    /// </summary>
    internal static event Action<string>? VoiceEnabledChanged;

    internal static bool VoiceEnabled(string directory)
    {
        try
        {
            var path = Path.Combine(directory, "SpeechConfig.json");
            RequirePlainPath(path);
            if (!File.Exists(path)) return true;
            // Voice counts as on when the file is missing, or when SpeechEnabled is absent or not
            // a boolean. Only an explicit false turns it off. Any failure, such as a link in the
            // path or unreadable or non-object JSON, also reads as off.
            return ReadConfig(path)["SpeechEnabled"] is not JsonValue value || !value.TryGetValue(out bool enabled) || enabled;
        }
        catch
        {
            return false;
        }
    }

    internal static void SetVoiceEnabled(string directory, bool enabled)
    {
        var path = Path.Combine(directory, "SpeechConfig.json");
        // SpeechConfig.json must already exist, or ReadConfig throws. The event fires only after a
        // successful write.
        var config = ReadConfig(path);
        config["SpeechEnabled"] = enabled;
        WriteConfig(path, config);
        VoiceEnabledChanged?.Invoke(Path.GetFullPath(directory));
    }

    internal static void RequireVoiceEnabled(string directory)
    {
        if (!VoiceEnabled(directory)) throw new InvalidOperationException("语音已关闭，请先在语音设置中开启。");
    }

    internal static string Prepare(string source, string target)
    {
        source = Path.GetFullPath(source);
        target = Path.GetFullPath(target);
        RequirePlainPath(source);
        RequirePlainPath(target);
        // A leftover settings program is deleted, but a directory with that name stops preparation
        // instead of being removed.
        var obsolete = Path.Combine(target, "SetSpeechConfig.exe");
        RequirePlainPath(obsolete);
        if (Directory.Exists(obsolete)) throw new IOException("Obsolete speech settings path is not a file");
        if (File.Exists(obsolete)) File.Delete(obsolete);
        var marker = Path.Combine(target, ".runtime-1.4-no-ve-ready");
        RequirePlainPath(marker);
        Directory.CreateDirectory(target);
        RemoveVocalizer(target);

        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.TopDirectoryOnly))
        {
            RequirePlainPath(file);
            var name = Path.GetFileName(file);
            var destination = Path.Combine(target, name);
            if (name.Equals("SetSpeechConfig.exe", StringComparison.OrdinalIgnoreCase)) continue;
            RequirePlainPath(destination);
            // Existing *Config.json files in the target keep their settings and are never
            // overwritten. Other files are copied only when their size or hash differs.
            if (name.EndsWith("Config.json", StringComparison.OrdinalIgnoreCase) && File.Exists(destination)) continue;
            if (SameContent(file, destination)) continue;
            // Each copy goes to a .prepare-part file, is verified by hash, and then is moved over
            // the destination, so a failed copy never leaves a half-written destination. The
            // finally clears the part file.
            var part = destination + ".prepare-part";
            RequirePlainPath(part);
            try
            {
                File.Copy(file, part, true);
                if (!SameContent(file, part)) throw new IOException("语音资源准备失败，请重试。");
                File.Move(part, destination, true);
            }
            finally
            {
                if (File.Exists(part)) File.Delete(part);
            }
        }

        var configPath = Path.Combine(target, "SpeechConfig.json");
        // SpeechConfig.json must exist here, either copied from the source or kept from before, or
        // ReadConfig throws. DefaultEngine must be absent, null or a string for GetValue to
        // succeed.
        var config = ReadConfig(configPath);
        var changed = false;
        // VocalizerTTS is matched case-insensitively, both as the default engine and as a TTSInfos
        // key. The config is rewritten only when something was actually removed.
        if (string.Equals(config["DefaultEngine"]?.GetValue<string>(), "VocalizerTTS", StringComparison.OrdinalIgnoreCase))
        {
            config["DefaultEngine"] = null;
            changed = true;
        }
        if (config["TTSInfos"] is JsonObject infos)
        {
            // Matching keys are copied into an array first, so removing them does not modify the
            // object while it is being enumerated.
            foreach (var key in infos.Select(p => p.Key).Where(k => k.Equals("VocalizerTTS", StringComparison.OrdinalIgnoreCase)).ToArray())
            {
                infos.Remove(key);
                changed = true;
            }
        }
        if (changed) WriteConfig(configPath, config);
        // The marker is written last, so it exists only after every earlier step succeeded.
        File.WriteAllText(marker, "1.4-no-ve", new UTF8Encoding(false));
        return target;
    }

    private static bool SameContent(string source, string target)
    {
        RequirePlainPath(source);
        RequirePlainPath(target);
        // A length difference decides quickly. Equal lengths fall back to comparing the SHA-256 of
        // both files.
        if (!File.Exists(target) || new FileInfo(source).Length != new FileInfo(target).Length) return false;
        using var sourceStream = File.OpenRead(source);
        using var targetStream = File.OpenRead(target);
        return SHA256.HashData(sourceStream).AsSpan().SequenceEqual(SHA256.HashData(targetStream));
    }

    internal static JsonObject ReadConfig(string path)
    {
        RequirePlainPath(path);
        return JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? throw new IOException("Invalid speech settings");
    }

    internal static void WriteConfig(string path, JsonObject config)
    {
        RequirePlainPath(path);
        // Same pattern as a safe replace: write a unique temp file, flush it to disk, move it over
        // the config, and delete the temp file if the move never happened.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var bytes = Encoding.UTF8.GetBytes(config.ToJsonString());
                stream.Write(bytes);
                stream.Flush(true);
            }
            File.Move(temp, path, true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    private static void RequirePlainPath(string path)
    {
        // Walks from the full path up through each ancestor until GetDirectoryName returns null at
        // the root. Any existing entry that is a reparse point, such as a symbolic link or
        // junction, throws. Parts that do not exist yet are skipped.
        for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Speech path contains a link");
        }
    }

    internal static void RemoveVocalizer(string speechDirectory)
    {
        var root = Path.GetFullPath(speechDirectory);
        var vocalizer = Path.GetFullPath(Path.Combine(root, "VE"));
        // VE must resolve directly under the root, otherwise cleanup stops before touching
        // anything.
        if (!string.Equals(Path.GetDirectoryName(vocalizer), root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            throw new IOException("Invalid speech cleanup path");
        RequirePlainPath(vocalizer);
        if (!Directory.Exists(vocalizer)) return;
        var directories = new List<string> { vocalizer };
        var files = new List<string>();
        // The walk is breadth-first: the list grows while it is read, so it ends holding every
        // subdirectory, each one after its parent.
        for (var i = 0; i < directories.Count; i++)
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(directories[i]))
            {
                RequirePlainPath(entry);
                if (Directory.Exists(entry)) directories.Add(entry);
                else files.Add(entry);
            }
        }
        foreach (var file in files)
        {
            RequirePlainPath(file);
            File.Delete(file);
        }
        // Reverse discovery order removes children before parents, so each non-recursive delete
        // finds its directory already empty. Each path is checked for links again right before
        // deletion.
        for (var i = directories.Count - 1; i >= 0; i--)
        {
            RequirePlainPath(directories[i]);
            Directory.Delete(directories[i], false);
        }
    }
}
