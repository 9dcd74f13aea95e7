/*
 * Keeps, per user, the set of guide IDs already shown, in a JSON file under local application data
 * that is loaded once at construction. Reads and updates share one lock, and any update that adds
 * a new ID rewrites the whole file.
 */
using System.Text.Json;
using RenriDex.Core.Contracts;

namespace RenriDex.Infrastructure.Auth;

public sealed class GuideSeenStore : IGuideSeenService
{
    private readonly string _storagePath;
    /// <summary>
    /// Keys are user IDs as strings, because JSON object keys must be strings.
    /// </summary>
    private readonly Dictionary<string, List<long>> _seenByUser;
    private readonly object _lock = new();

    public GuideSeenStore()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppIdentity.Manufacturer);
        _storagePath = Path.Combine(root, LocalFileNames.GuideSeenFileName);
        _seenByUser = Load(_storagePath);
    }

    public IReadOnlyCollection<long> GetSeenGuideIds(long userId)
    {
        lock (_lock)
        {
            // Returns a copy so callers never see the list change after the lock is released.
            return _seenByUser.TryGetValue(userId.ToString(), out var ids) ? ids.ToArray() : [];
        }
    }

    public void MarkGuidesSeen(long userId, IEnumerable<long> guideIds)
    {
        lock (_lock)
        {
            var key = userId.ToString();
            if (!_seenByUser.TryGetValue(key, out var ids))
            {
                ids = [];
                _seenByUser[key] = ids;
            }

            var changed = false;
            foreach (var guideId in guideIds)
            {
                if (ids.Contains(guideId))
                    continue;
                ids.Add(guideId);
                changed = true;
            }

            // The file is written only when at least one ID was new, so repeated calls with known
            // IDs cost no disk writes.
            if (changed)
                Save();
        }
    }

    private static Dictionary<string, List<long>> Load(string path)
    {
        try
        {
            if (!File.Exists(path))
                return [];

            var json = File.ReadAllText(path);
            // A file holding JSON null deserializes to null and becomes an empty map.
            return JsonSerializer.Deserialize<Dictionary<string, List<long>>>(json) ?? [];
        }
        catch (IOException)
        {
            return [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Runs inside the caller's lock, so concurrent writers cannot interleave; on an I/O failure
    /// the in-memory state is kept and written again on the next change.
    /// </summary>
    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_storagePath)!);
            File.WriteAllText(_storagePath, JsonSerializer.Serialize(_seenByUser));
        }
        catch (IOException)
        {
            // The launcher can still run without the local seen-state cache.
        }
    }
}
