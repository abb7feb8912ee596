using System;
using System.IO;
using DalraVio.Client.Wpf.Services;
using Xunit;

namespace DalraVio.Client.Wpf.Tests;

public class ClientLogTests
{
    [Fact]
    public void Beta_participation_writes_held_startup_lines_and_leaving_it_stops_logging()
    {
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "wpf-client.log");
        WpfClientLog.Configure(new string[0]);
        WpfClientLog.Info("held before the decision");
        Assert.False(WpfClientLog.LoggingEnabled);

        WpfClientLog.ApplyBetaParticipation(true);
        WpfClientLog.Info("written while beta");
        WpfClientLog.Flush(5000);
        string text = File.ReadAllText(path);
        Assert.Contains("[INFO] held before the decision", text);
        Assert.Contains("[INFO] written while beta", text);

        WpfClientLog.ApplyBetaParticipation(false);
        WpfClientLog.Info("not written");
        WpfClientLog.Flush(5000);
        Assert.DoesNotContain("not written", File.ReadAllText(path));
    }
}
