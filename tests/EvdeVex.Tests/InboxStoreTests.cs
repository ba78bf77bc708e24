/*
 * Tests InboxStore on a freshly reset home. Add puts new items on top and skips a repeated
 * notification id. Read merges duplicates found in the inbox file and saves the merged list.
 * ClearRead removes read items and returns how many it removed.
 */
using System.Text.Json;
using EvdeVex.Core;
using EvdeVex.Core.Comms;
using Xunit;

namespace EvdeVex.Tests;

public class InboxStoreTests
{
    /// <summary>
    /// Items differ only in the minute of their receive time, so the merge's pick of the earliest
    /// time can be checked.
    /// </summary>
    private static InboxItem Item(string id, string title = "t", bool read = false, int minute = 0) => new()
    {
        NotificationId = id, Title = title, Read = read,
        ReceivedAt = new DateTimeOffset(2026, 1, 1, 12, minute, 0, TimeSpan.Zero),
    };

    [Fact]
    public void Add_puts_new_items_on_top_and_drops_a_repeated_notification_id()
    {
        TestHome.Reset();
        InboxStore.Add(Item("n1", "first"));
        InboxStore.Add(Item("n2"));
        // The repeated "n1" is skipped and the first item stays with its title "first".
        InboxStore.Add(Item("n1", "again"));
        // Both empty ids are kept, so an empty id is never taken as a repeat.
        InboxStore.Add(Item(""));
        InboxStore.Add(Item(""));

        var items = InboxStore.Read();
        Assert.Equal(new[] { "", "", "n2", "n1" }, items.Select(i => i.NotificationId));
        Assert.Equal("first", items[3].Title);
    }

    [Fact]
    public void Read_collapses_duplicates_into_the_first_with_earliest_time_and_any_read_and_saves_it()
    {
        TestHome.Reset();
        // The file is written directly so duplicates reach Read. The first "a" keeps its title,
        // while the read flag and minute 1 come from the copy.
        var file = new[] { Item("a", "kept", minute: 5), Item("b"), Item("a", "copy", read: true, minute: 1) };
        File.WriteAllText(GenesisPaths.InboxPath, JsonSerializer.Serialize(file));

        var items = InboxStore.Read();

        Assert.Equal(new[] { "a", "b" }, items.Select(i => i.NotificationId));
        Assert.Equal("kept", items[0].Title);
        Assert.True(items[0].Read);
        Assert.Equal(1, items[0].ReceivedAt.Minute);
        Assert.Equal(2, JsonSerializer.Deserialize<List<InboxItem>>(File.ReadAllText(GenesisPaths.InboxPath))!.Count);
    }

    [Fact]
    public void MarkRead_then_ClearRead_removes_only_read_items()
    {
        TestHome.Reset();
        InboxStore.Add(Item("a"));
        InboxStore.Add(Item("b"));
        InboxStore.MarkRead("a");

        Assert.Equal(1, InboxStore.ClearRead());
        Assert.Equal("b", Assert.Single(InboxStore.Read()).NotificationId);
        Assert.Equal(0, InboxStore.ClearRead());
    }
}
