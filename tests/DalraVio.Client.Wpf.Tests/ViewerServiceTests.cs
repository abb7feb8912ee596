using System;
using System.Collections.Generic;
using System.Threading;
using DalraVio.Client.Wpf.Services;
using Xunit;

namespace DalraVio.Client.Wpf.Tests;

public class ViewerServiceTests
{
    [Fact]
    public void Clipboard_packets_apply_in_order_and_a_waiting_packet_yields_to_a_newer_one()
    {
        var inbox = new ClipboardInbox();
        var applied = new List<string>();
        var firstStarted = new ManualResetEventSlim();
        var releaseFirst = new ManualResetEventSlim();
        var done = new ManualResetEventSlim();
        int Apply(uint round, string packet)
        {
            lock (applied) applied.Add(round + ":" + packet);
            if (packet == "A") { firstStarted.Set(); releaseFirst.Wait(5000); }
            if (packet == "C") done.Set();
            return 1;
        }

        Assert.True(inbox.Submit("7:A", () => true, Apply, _ => { }));
        Assert.True(firstStarted.Wait(5000));
        Assert.True(inbox.Submit("7:B", () => true, Apply, _ => { }));
        Assert.True(inbox.Submit("8:C", () => true, Apply, _ => { }));
        releaseFirst.Set();

        Assert.True(done.Wait(5000));
        Assert.Equal(new[] { "7:A", "8:C" }, applied);
    }

    [Fact]
    public void Clipboard_inbox_rejects_oversized_reports_bad_packets_and_drops_stale_ones()
    {
        var inbox = new ClipboardInbox();
        var failures = new List<string>();
        var applied = 0;
        var done = new ManualResetEventSlim();
        Func<uint, string, int> apply = (_, _) => { Interlocked.Increment(ref applied); return -1; };

        Assert.False(inbox.Submit(new string('x', ClipboardInbox.MaximumPayloadChars + 1), () => true, apply, failures.Add));
        Assert.True(inbox.Submit("0:AAAA", () => true, apply, failures.Add));
        Assert.True(inbox.Submit("no-round", () => true, apply, failures.Add));
        Assert.Equal(2, failures.Count);

        var staleAsked = new ManualResetEventSlim();
        Assert.True(inbox.Submit("3:AAAA", () => { staleAsked.Set(); return false; }, apply, failures.Add));
        Assert.True(staleAsked.Wait(5000));
        Assert.True(inbox.Submit("4:AAAA", () => true, apply, reason => { lock (failures) failures.Add(reason); done.Set(); }));
        Assert.True(done.Wait(5000));
        Assert.Equal(1, applied);
        Assert.Equal("Clipboard update failed.", failures[2]);
    }

    private sealed class Entry : IDisposable
    {
        internal int Disposed;
        internal bool Throw;
        public void Dispose() { Disposed++; if (Throw) throw new InvalidOperationException("release"); }
    }

    [Fact]
    public void Cursor_cache_disposes_replaced_and_least_recently_used_entries()
    {
        var errors = new List<Exception>();
        var cache = new CursorResourceCache<Entry>(errors.Add);
        var entries = new List<Entry>();
        for (var i = 0; i < CursorResourceCache<Entry>.Capacity; i++)
        {
            entries.Add(new Entry());
            cache.Replace("c" + i, entries[i]);
        }
        Assert.True(cache.TryGetValue("c0", out _));
        cache.Replace("new", new Entry());

        Assert.Equal(0, entries[0].Disposed);
        Assert.Equal(1, entries[1].Disposed);
        Assert.False(cache.TryGetValue("c1", out _));

        var replacement = new Entry { Throw = true };
        cache.Replace("c2", replacement);
        Assert.Equal(1, entries[2].Disposed);
        cache.Clear();
        Assert.Equal(1, replacement.Disposed);
        Assert.Single(errors);
        Assert.False(cache.TryGetValue("c0", out _));
    }

    [Fact]
    public void Keyboard_modes_follow_peer_version_and_platform()
    {
        Assert.True(PeerCapabilities.Unknown.SupportsKeyboardMode("legacy"));
        Assert.False(PeerCapabilities.Unknown.SupportsKeyboardMode("map"));
        Assert.False(PeerCapabilities.Unknown.SupportsScreenshot);

        var android = new PeerCapabilities("1.2.0-beta", "Android");
        Assert.True(android.SupportsKeyboardMode("translate"));
        Assert.False(android.SupportsKeyboardMode("map"));
        Assert.False(android.SupportsScreenshot);

        var old = new PeerCapabilities("1.1.9", "Windows");
        Assert.False(old.SupportsKeyboardMode("translate"));
        Assert.True(old.SupportsScreenshot);
        Assert.True(new PeerCapabilities("1.3.1", "Windows").SupportsKeyboardMode("map"));
    }
}
