/*
 * Keeps each user's chosen avatar id in a string dictionary keyed by the user id's decimal text.
 * The dictionary is read once from a JSON file under the local application data folder at
 * construction, and the whole file is rewritten after every change; one lock guards both reads and
 * writes.
 */
using System.IO;
using System.Text.Json;
using RenriDex.Core.Contracts;

namespace RenriDex.Infrastructure.Auth;

public sealed class AvatarPreferenceStore : IAvatarPreferenceService
{
    private readonly string _storagePath;
    private readonly Dictionary<string, string> _selections;
    private readonly object _lock = new();

    public AvatarPreferenceStore()
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EvmeVex");
        _storagePath = Path.Combine(root, "avatar_selections.json");
        _selections = Load(_storagePath);
    }

    public string? GetSelectedAvatarId(long userId)
    {
        lock (_lock)
        {
            // Returns null when the user has never chosen an avatar or the file could not be read.
            return _selections.TryGetValue(userId.ToString(), out var value) ? value : null;
        }
    }

    public void SetSelectedAvatarId(long userId, string avatarId)
    {
        lock (_lock)
        {
            _selections[userId.ToString()] = avatarId;
            // Saving inside the lock stops two setters from writing the file at the same time; if
            // the write fails, the new value is still kept in memory.
            Save();
        }
    }

    private static Dictionary<string, string> Load(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return new Dictionary<string, string>();
            }

            // A file holding JSON null gives an empty dictionary, as do missing, unreadable or
            // malformed files.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new();
        }
        catch (IOException)
        {
            return new Dictionary<string, string>();
        }
        catch (JsonException)
        {
            return new Dictionary<string, string>();
        }
    }

    private void Save()
    {
        try
        {
            // Creates the folder first, so the first save on a new machine does not fail.
            Directory.CreateDirectory(Path.GetDirectoryName(_storagePath)!);
            File.WriteAllText(_storagePath, JsonSerializer.Serialize(_selections));
        }
        catch (IOException)
        {
            // Preference persistence is non-critical — UI still works in-memory.
        }
    }
}
