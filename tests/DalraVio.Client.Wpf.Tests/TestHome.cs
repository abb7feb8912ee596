using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using DalraVio.Client.Wpf.Services;
using DalraVio.Hub;
using DalraVio.Settings;

namespace DalraVio.Client.Wpf.Tests;

/// <summary>A temporary settings root (XDG_DATA_HOME/XDG_CONFIG_HOME) and the hub stand-in on loopback; Dispose restores both.</summary>
internal sealed class TestHome : IDisposable
{
    private readonly string home = Path.Combine(Path.GetTempPath(), "dalravio-test-" + Guid.NewGuid().ToString("N"));
    private readonly string?[] saved = { Environment.GetEnvironmentVariable("XDG_DATA_HOME"), Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") };
    internal readonly HubServer Hub;

    internal TestHome()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
        Hub = HubServer.Start(IPAddress.Loopback, 0);
    }

    internal string Folder => home;

    /// <summary>Points the profile at the hub stand-in.</summary>
    internal async Task UseHubAsync(ManagedRuntimeProfile profile)
    {
        await profile.SetOptionAsync(SettingsSchema.Connection, "custom-rendezvous-server", "127.0.0.1:" + Hub.Port);
        await profile.SetOptionAsync(SettingsSchema.Connection, "key", Hub.PublicKey);
    }

    public void Dispose()
    {
        Hub.Dispose();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved[0]);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved[1]);
        Directory.Delete(home, true);
    }
}
