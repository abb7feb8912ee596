using System;
using System.Collections.Generic;
using System.Text;
using DalraVio.Client.Wpf.Services;
using Xunit;
using ZstdSharp;

namespace DalraVio.Client.Wpf.Tests;

public class TerminalOutputTests
{
    private static string Data(byte[] bytes, bool compressed)
    {
        byte[] wire = compressed ? new Compressor().Wrap(bytes).ToArray() : bytes;
        return "{\"terminal_id\":7,\"type\":\"data\",\"compressed\":" + (compressed ? "true" : "false") + ",\"data\":\"" + Convert.ToBase64String(wire) + "\"}";
    }

    [Fact]
    public void Compressed_output_split_inside_a_character_reaches_the_terminal_whole()
    {
        var delivered = new List<(string Json, byte[]? Bytes)>();
        using var inbox = new TerminalEventInbox(7, 1, run => run(), (json, bytes, _) => delivered.Add((json, bytes)));
        byte[] text = Encoding.UTF8.GetBytes("dir ✓\r\n");
        int split = 5; // inside the three-byte check mark
        inbox.Submit(1, Data(text.AsSpan(0, split).ToArray(), compressed: true));
        inbox.Submit(1, Data(text.AsSpan(split).ToArray(), compressed: false));

        var decoder = new TerminalTextDecoder();
        var shown = new StringBuilder();
        foreach (var (json, bytes) in delivered)
        {
            Assert.Contains("\"type\":\"data\"", json);
            shown.Append(decoder.Decode(bytes!));
        }
        Assert.Equal("dir ✓\r\n", shown.ToString() + decoder.Finish());
    }

    [Fact]
    public void Inbox_marks_a_bad_payload_as_a_gap_and_faults_on_a_bad_envelope()
    {
        var delivered = new List<string>();
        using var inbox = new TerminalEventInbox(7, 1, run => run(), (json, _, _) => delivered.Add(json));
        inbox.Submit(2, Data(new byte[] { 65 }, compressed: false)); // other generation: dropped
        inbox.Submit(1, "{\"terminal_id\":8,\"type\":\"data\"}");   // other terminal: ignored
        inbox.Submit(1, "{\"terminal_id\":7,\"type\":\"data\",\"compressed\":true,\"data\":\"!!\"}");
        inbox.Submit(1, "not json");
        inbox.Submit(1, Data(new byte[] { 65 }, compressed: false)); // after the fault: dropped

        Assert.Equal(2, delivered.Count);
        Assert.Contains("\"output_gap\":true", delivered[0]);
        Assert.Equal("{\"terminal_id\":7,\"type\":\"inbox-fault\"}", delivered[1]);
    }

    [Fact]
    public void A_cursor_move_by_a_negative_count_stays_on_the_screen()
    {
        var screen = new VtScreen();
        screen.Resize(5, 20);
        screen.Write("\x1b[-9Aa");
        Assert.Equal("\n\n\n\na", screen.Render(false));
    }
}
