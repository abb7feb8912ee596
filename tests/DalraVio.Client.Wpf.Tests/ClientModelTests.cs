using System.Linq;
using System.Web.Script.Serialization;
using DalraVio.Client.Wpf.Infrastructure;
using DalraVio.Client.Wpf.Models;
using DalraVio.Client.Wpf.Services;
using DalraVio.Client.Wpf.ViewModels;
using Xunit;

namespace DalraVio.Client.Wpf.Tests;

public class ClientModelTests
{
    [Fact]
    public void Viewer_title_shows_the_peer_label_and_the_grouped_id()
    {
        var viewModel = new RemoteSessionViewModel("123456789");
        viewModel.UpdatePeerInfo(" bob ", "pc1");
        Assert.Equal("bob@pc1 (123 456 789) — Сеанс управления", viewModel.Title);
    }

    [Fact]
    public void Viewer_keeps_the_selected_monitor_across_a_refresh_and_falls_back_to_a_placeholder()
    {
        var viewModel = new RemoteSessionViewModel("1");
        viewModel.SetDisplays(new[] { new RemoteDisplayModel { DisplayIndex = 0 }, new RemoteDisplayModel { DisplayIndex = 1 } });
        viewModel.CurrentDisplayIndex = 1;
        viewModel.SetDisplays(new[] { new RemoteDisplayModel { DisplayIndex = 0 }, new RemoteDisplayModel { DisplayIndex = 1 } });
        Assert.Equal(new[] { false, true }, viewModel.Displays.Select(d => d.IsCurrent));

        viewModel.SetDisplays(null!);
        Assert.True(Assert.Single(viewModel.Displays).IsCurrent);
        Assert.Equal(0, viewModel.CurrentDisplayIndex);
    }

    [Fact]
    public void Json_reader_takes_top_level_fields_of_a_folder_listing_whatever_the_entries_hold()
    {
        string json = new JavaScriptSerializer().Serialize(new
        {
            entries = new object[]
            {
                new { id = 9, name = "a \"b\" {c}, <d>", entry_type = 0, size = 18446744073709551615UL },
                new { name = "e", entry_type = 4, size = 3 },
            },
            id = 0,
            path = "C:\\Users",
            is_local = true,
            authorized = "",
        });

        Assert.Equal(0, JsonValueReader.GetInt(json, "id", -1));
        Assert.Equal("C:\\Users", JsonValueReader.GetString(json, "path"));
        Assert.True(JsonValueReader.GetBool(json, "is_local"));
        Assert.False(JsonValueReader.GetBool(json, "authorized"));
        Assert.Equal(5, JsonValueReader.GetInt(json, "missing", 5));
        Assert.Equal(string.Empty, JsonValueReader.GetArray(json, "path"));

        var entries = JsonValueReader.EnumerateObjects(JsonValueReader.GetArray(json, "entries")).ToArray();
        Assert.Equal(2, entries.Length);
        Assert.Equal("a \"b\" {c}, <d>", JsonValueReader.GetString(entries[0], "name"));
        Assert.Equal(ulong.MaxValue, JsonValueReader.GetUInt64(entries[0], "size", 0));
        Assert.Equal(4, JsonValueReader.GetInt(entries[1], "entry_type", -1));
    }
}
