using System.IO;
using System.Text.Json.Nodes;
using WaveStudio.Core.IO;
using WaveStudio.Core.Model;

namespace WaveStudio.Core.Studio;

/// <summary>
/// Another running copy of the program holds the slot's lock, so this process may not write it.
/// </summary>
public sealed class RecoverySlotTaken(string message) : IOException(message);

/// <summary>
/// One process's crash-recovery slot: a project copy, a note of the document it stands for, and a
/// lock file the owning process keeps open. A copy whose lock nobody holds was left behind by a
/// process that ended without clearing it — an orphan the next start offers to restore.
/// </summary>
public sealed class RecoveryCopy : IDisposable
{
    private const string Prefix = "Recovery-";
    private const string ProjectExtension = ".wavestudio";
    private const string NoteExtension = ".json";
    private const string LockExtension = ".lock";

    private readonly object gate = new();
    private readonly string name;
    private string folder;
    private FileStream? held;
    private bool disposed;

    private RecoveryCopy(string folder, string name, FileStream? held)
    {
        this.folder = folder;
        this.name = name;
        this.held = held;
    }

    /// <summary>The project copy's file.</summary>
    public string Project => Path.Combine(folder, name + ProjectExtension);

    private string Note => Path.Combine(folder, name + NoteExtension);

    private string LockFile => Path.Combine(folder, name + LockExtension);

    /// <summary>The saved project the copy stands for, or null for an untitled session.</summary>
    public string? OriginalPath => ReadNote()?["original"]?.GetValue<string>();

    /// <summary>When the copy was written (UTC), or null when no copy is on disk.</summary>
    public DateTime? Date
    {
        get
        {
            if (ReadNote()?["date"]?.GetValue<string>() is { } text
                && DateTime.TryParse(text, null, System.Globalization.DateTimeStyles.RoundtripKind, out var date))
                return date;
            return File.Exists(Project) ? File.GetLastWriteTimeUtc(Project) : null;
        }
    }

    /// <summary>A fresh slot for this process in <paramref name="directory"/>, holding its lock; null when
    /// the folder is not given or cannot be made.</summary>
    public static RecoveryCopy? Create(string? directory)
    {
        if (string.IsNullOrWhiteSpace(directory)) return null;
        try
        {
            Directory.CreateDirectory(directory);
            string name = Prefix + Guid.NewGuid().ToString("N");
            return new RecoveryCopy(directory, name, OpenLock(Path.Combine(directory, name + LockExtension)));
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>Whether any of the folders holds a copy whose owner is gone.</summary>
    public static bool AnyOrphans(IEnumerable<string> folders)
        => Copies(folders).Any(copy => IsFree(copy.Folder, copy.Name));

    /// <summary>Takes the lock of every orphaned copy in the folders, newest first. Disposing a claimed copy
    /// leaves it on disk for a later start.</summary>
    public static IReadOnlyList<RecoveryCopy> ClaimOrphans(IEnumerable<string> folders)
    {
        var claimed = new List<RecoveryCopy>();
        foreach (var (folder, name) in Copies(folders))
        {
            try { claimed.Add(new RecoveryCopy(folder, name, OpenLock(Path.Combine(folder, name + LockExtension)))); }
            catch (IOException) { }                 // its owner still runs
            catch (UnauthorizedAccessException) { }
        }
        return [.. claimed.OrderByDescending(copy => copy.Date ?? DateTime.MinValue)];
    }

    /// <summary>Makes sure this process holds the slot; false once the slot is disposed.</summary>
    /// <exception cref="RecoverySlotTaken">Another process holds the slot's lock.</exception>
    public bool Claim()
    {
        lock (gate)
        {
            if (disposed) return false;
            if (held is not null) return true;
            try { held = OpenLock(LockFile); }
            catch (IOException) { throw new RecoverySlotTaken(Loc.L("Копию восстановления заняла другая копия Wave Studio.")); }
            return true;
        }
    }

    /// <summary>Writes <paramref name="session"/> as the copy, replacing the previous one only once the new
    /// file is complete.</summary>
    public void Write(Session session, string? original)
    {
        lock (gate)
        {
            if (!Claim()) return;
            string temporary = Project + ".tmp";
            try
            {
                ProjectIO.Save(session, temporary);
                File.Move(temporary, Project, true);
            }
            finally
            {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
            var note = new JsonObject
            {
                ["original"] = original,
                ["date"] = DateTime.UtcNow.ToString("O"),
            };
            File.WriteAllText(Note, note.ToJsonString());
        }
    }

    /// <summary>Removes the copy; the slot stays this process's for the next write.</summary>
    public void Delete()
    {
        lock (gate)
        {
            try
            {
                File.Delete(Project);
                File.Delete(Note);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Moves the copy into <paramref name="directory"/> and keeps holding it there.</summary>
    public RecoveryCopy MoveTo(string directory)
    {
        lock (gate)
        {
            if (Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar)
                == Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar)) return this;
            Directory.CreateDirectory(directory);
            var moved = OpenLock(Path.Combine(directory, name + LockExtension));
            string oldProject = Project, oldNote = Note, oldLock = LockFile;
            File.Move(oldProject, Path.Combine(directory, name + ProjectExtension), true);
            if (File.Exists(oldNote)) File.Move(oldNote, Path.Combine(directory, name + NoteExtension), true);
            held?.Dispose();
            TryDelete(oldLock);
            held = moved;
            folder = directory;
            return this;
        }
    }

    /// <summary>Lets go of the slot. A copy still on disk stays there as an orphan for the next start.</summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            held?.Dispose();
            held = null;
            if (!File.Exists(Project)) TryDelete(LockFile);
        }
    }

    private JsonNode? ReadNote()
    {
        try { return File.Exists(Note) ? JsonNode.Parse(File.ReadAllText(Note)) : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException) { return null; }
    }

    /// <summary>The lock is an open handle no other process can share; it goes when the process ends.</summary>
    private static FileStream OpenLock(string path)
        => new(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

    private static bool IsFree(string folder, string name)
    {
        string path = Path.Combine(folder, name + LockExtension);
        if (!File.Exists(path)) return true;
        try
        {
            using var probe = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return true;
        }
        catch (FileNotFoundException) { return true; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    private static IEnumerable<(string Folder, string Name)> Copies(IEnumerable<string> folders)
    {
        foreach (var folder in folders.Where(f => !string.IsNullOrWhiteSpace(f))
                     .DistinctBy(f => Path.GetFullPath(f).TrimEnd(Path.DirectorySeparatorChar)))
        {
            string[] files;
            try { files = Directory.Exists(folder) ? Directory.GetFiles(folder, Prefix + "*" + ProjectExtension) : []; }
            catch (IOException) { continue; }
            catch (UnauthorizedAccessException) { continue; }
            foreach (var file in files)
                yield return (folder, Path.GetFileNameWithoutExtension(file));
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
