using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;

namespace Jalteza.Core;

/// <summary>
/// Keeps the user's trusted image paths in memory and writes them to a JSON array of strings on
/// every change.
/// </summary>
public sealed class TrustedProcessStore
{
    private readonly string _filePath;
    private readonly ConcurrentDictionary<string, byte> _trustedPaths;
    private readonly object _saveLock = new();

    public TrustedProcessStore(string? filePath = null)
    {
        _filePath = filePath ?? DefaultFilePath();
        _trustedPaths = Load(_filePath);
    }

    public event EventHandler? Changed;

    /// <summary>
    /// Lookups are case-insensitive and ignore surrounding whitespace, because keys are trimmed and
    /// lowercased.
    /// </summary>
    public bool IsTrusted(string? imagePath) =>
        imagePath is not null && _trustedPaths.ContainsKey(Normalize(imagePath));

    /// <summary>
    /// Returns a snapshot copy, so callers can enumerate it while other threads trust or untrust
    /// programs.
    /// </summary>
    public IReadOnlyCollection<string> TrustedPaths => _trustedPaths.Keys.ToArray();

    public void Trust(string imagePath)
    {
        // Adding a path that is already trusted neither saves nor raises Changed.
        if (_trustedPaths.TryAdd(Normalize(imagePath), 0))
        {
            Save();
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public void Untrust(string imagePath)
    {
        if (_trustedPaths.TryRemove(Normalize(imagePath), out _))
        {
            Save();
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    private static string Normalize(string path) => path.Trim().ToLowerInvariant();

    private void Save()
    {
        try
        {
            var directory = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(directory))
            {
                // Creates the folder on the first save, so a fresh install needs no setup.
                Directory.CreateDirectory(directory);
            }

            // One save writes at a time, each taking the list as it stands once it holds the lock,
            // so an older snapshot never lands after a newer one.
            lock (_saveLock)
            {
                File.WriteAllText(_filePath, JsonSerializer.Serialize(_trustedPaths.Keys.ToArray()));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Persistence is best-effort: losing the in-memory trust list is worse than failing
            // silently, but crashing the monitor over a transient disk issue is worse still.
        }
    }

    private static ConcurrentDictionary<string, byte> Load(string filePath)
    {
        try
        {
            // A missing, unreadable or malformed file yields an empty list instead of failing
            // construction, and a JSON null becomes empty too.
            var paths = JsonSerializer.Deserialize<string[]>(File.ReadAllText(filePath)) ?? [];
            return new ConcurrentDictionary<string, byte>(paths.Select(p => new KeyValuePair<string, byte>(p, 0)));
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new ConcurrentDictionary<string, byte>();
        }
    }

    private static string DefaultFilePath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Jalteza",
        "trusted-processes.json");
}
