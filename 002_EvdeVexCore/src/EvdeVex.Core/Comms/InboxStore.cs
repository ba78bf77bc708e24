using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvdeVex.Core.Comms;

/// <summary>
/// A delivered notification stored locally so it can still be read after a restart
/// or reboot.
/// </summary>
public class InboxItem
{
    /// <summary>
    /// An empty id turns off deduplication for that item; such items are never merged or skipped.
    /// </summary>
    public string NotificationId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string Type { get; set; } = "";
    public string? Link { get; set; }
    public DateTimeOffset ReceivedAt { get; set; }
    public bool Read { get; set; }
}

/// <summary>
/// Persists the notification inbox to disk (JSON) so history survives restarts and
/// reboots. Every public method acquires a <see cref="CrossProcessFileLock"/> named
/// <c>InboxStore</c> before reading or writing, so concurrent callers (including other
/// processes) can't corrupt or lose updates to the inbox file.
/// </summary>
public static class InboxStore
{
    /// <summary>
    /// New items go in at index 0, so the oldest entries are dropped once the cap is exceeded.
    /// </summary>
    private const int MaxItems = 200;

    private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Reads the inbox snapshot, repairing any duplicate <c>notification_id</c> entries
    /// on the way (no-op when there are none).
    /// </summary>
    public static List<InboxItem> Read()
    {
        using var _ = CrossProcessFileLock.Acquire(nameof(InboxStore), LockTimeout);
        return ReadLocked();
    }

    private static List<InboxItem> ReadLocked()
    {
        if (!File.Exists(GenesisPaths.InboxPath))
            return new List<InboxItem>();
        List<InboxItem> items;
        try
        {
            // A file holding JSON null gives null, which is treated as an empty list.
            items = JsonSerializer.Deserialize<List<InboxItem>>(File.ReadAllText(GenesisPaths.InboxPath)) ?? new List<InboxItem>();
        }
        catch (Exception ex)
        {
            // An unparsable file reads as empty, and the next write replaces it, so its old
            // content is lost.
            FileLogger.Log($"InboxStore.Read: failed to parse inbox.json, treating as empty. {ex.Message}");
            return new List<InboxItem>();
        }

        return CollapseDuplicatesIfAny(items);
    }

    /// <summary>
    /// Collapses entries that share a <c>notification_id</c>: the first occurrence in list
    /// order is kept, with <c>ReceivedAt</c> set to the earliest in the group and
    /// <c>Read</c> OR'd across the group. Entries with a null/empty <c>notification_id</c>
    /// are never touched. When anything was collapsed, the repaired list is written back -
    /// the caller must already hold the lock (CrossProcessFileLock is not reentrant).
    /// </summary>
    private static List<InboxItem> CollapseDuplicatesIfAny(List<InboxItem> items)
    {
        var withKey = items.Where(i => !string.IsNullOrEmpty(i.NotificationId)).ToList();
        // For example, ids [a, b, a, ""] give {a}; empty ids are never counted.
        var duplicatedIds = withKey.GroupBy(i => i.NotificationId).Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet();
        if (duplicatedIds.Count == 0)
            return items;

        var collapsed = new List<InboxItem>();
        var emittedDuplicateIds = new HashSet<string>();
        foreach (var item in items)
        {
            if (string.IsNullOrEmpty(item.NotificationId) || !duplicatedIds.Contains(item.NotificationId))
            {
                collapsed.Add(item);
                continue;
            }
            if (!emittedDuplicateIds.Add(item.NotificationId))
                continue; // 2nd+ copy - already emitted via the first one above
            // The group includes this first occurrence itself.
            var group = withKey.Where(i => i.NotificationId == item.NotificationId).ToList();
            item.Read = group.Any(i => i.Read);
            // For example, copies received at 10:05 (read) and 10:01 (unread) merge into one entry
            // marked read and received at 10:01.
            item.ReceivedAt = group.Min(i => i.ReceivedAt);
            collapsed.Add(item);
        }
        // The repaired list is saved at once so every later read sees the collapsed form.
        WriteLocked(collapsed);
        return collapsed;
    }

    /// <summary>
    /// Adds a new inbox item at the top, capping total history at <see cref="MaxItems"/>.
    /// Deduplication is by <c>NotificationId</c>, since the same notification can arrive
    /// more than once or via more than one routing key. The whole read-modify-write runs
    /// under the lock; <see cref="WriteLocked"/> assumes the caller already holds it.
    /// </summary>
    public static void Add(InboxItem item)
    {
        using var _ = CrossProcessFileLock.Acquire(nameof(InboxStore), LockTimeout);
        var items = ReadLocked();
        // Items with an empty id are always inserted, even when identical entries already exist.
        if (!string.IsNullOrEmpty(item.NotificationId) && items.Any(i => i.NotificationId == item.NotificationId))
            return;
        items.Insert(0, item);
        // For example, 200 stored plus one new gives 201; the last, oldest one is dropped.
        if (items.Count > MaxItems)
            items = items.Take(MaxItems).ToList();
        WriteLocked(items);
    }

    public static void MarkRead(string notificationId)
    {
        using var _ = CrossProcessFileLock.Acquire(nameof(InboxStore), LockTimeout);
        var items = ReadLocked();
        // Every entry with this id is marked; an empty id matches every item that has no id.
        var matches = items.Where(i => i.NotificationId == notificationId).ToList();
        // Nothing is written when no entry would change.
        if (matches.Count == 0 || matches.All(i => i.Read))
            return;
        foreach (var item in matches)
            item.Read = true;
        WriteLocked(items);
    }

    /// <summary>
    /// Removes all items already marked <c>Read = true</c>, leaving unread items untouched.
    /// Returns the number of items cleared - 0 means there was nothing read to clear and
    /// nothing was written back to disk.
    /// </summary>
    public static int ClearRead()
    {
        using var _ = CrossProcessFileLock.Acquire(nameof(InboxStore), LockTimeout);
        var items = ReadLocked();
        var remaining = items.Where(i => !i.Read).ToList();
        var cleared = items.Count - remaining.Count;
        if (cleared > 0)
            WriteLocked(remaining);
        return cleared;
    }

    /// <summary>Writes without acquiring the lock - only safe to call while already holding it.</summary>
    private static void WriteLocked(List<InboxItem> items)
    {
        var json = JsonSerializer.Serialize(items, new JsonSerializerOptions { WriteIndented = true });
        AtomicFile.WriteAllText(GenesisPaths.InboxPath, json);
    }
}
