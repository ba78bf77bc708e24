using EvdeVex.Core.Releases;
using Xunit;

namespace EvdeVex.Tests;

public class UpdateResultStoreTests
{
    [Fact]
    public void Set_stores_an_invalid_result_as_unknown_and_truncates_a_long_error()
    {
        var store = new UpdateResultStore(Path.Combine(TestHome.Reset(), "app-update-results.json"));
        store.Set("Till", " waiting_window ");
        store.Set("Office", "exploded", new string('e', 600));

        var read = store.Read();
        Assert.Equal("waiting_window", read["TILL"].Result);
        Assert.Null(read["TILL"].Error);
        Assert.Equal("unknown", read["office"].Result);
        Assert.Equal(500, read["office"].Error!.Length);
        Assert.NotNull(read["office"].At);
    }
}
