using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Concentus;
using DalraVio.Client.Wpf.Services;
using Google.Protobuf;
using Hbb;
using Xunit;

namespace DalraVio.Client.Wpf.Tests;

/// <summary>Viewer jobs whose rules run without a peer: voice admission, the annotation pen, screenshots, copied files, the update route, the host's sound.</summary>
public class JobTests
{
    [Fact]
    public void Voice_audio_passes_only_for_the_accepted_call_after_its_format_and_while_fresh()
    {
        long now = 0;
        var gate = new ManagedVoiceGate(() => now);
        gate.Reset(3);
        ulong token = gate.Request();
        Assert.Equal(0, gate.Admit(3, token, 48000, 2, new byte[0], 0, out _)); // the peer has not accepted yet
        Assert.False(gate.Accept(2, token));
        Assert.True(gate.Accept(3, token));
        Assert.Equal(-2, gate.Admit(3, token, 0, 0, new byte[4], 4, out _)); // audio before its format
        Assert.Equal(-2, gate.Admit(3, token, 44100, 2, new byte[0], 0, out _));
        Assert.Equal(1, gate.Admit(3, token, 48000, 2, new byte[0], 0, out var format));
        Assert.Equal((48000u, 2u), (format.Message.Misc.AudioFormat.SampleRate, format.Message.Misc.AudioFormat.Channels));
        Assert.Equal(1, gate.Admit(3, token, 0, 0, new byte[] { 1, 2, 3, 4, 5 }, 4, out var frame));
        Assert.Equal(4, frame.Message.AudioFrame.Data.Length);

        now = 201;
        Assert.False(frame.Current());
        Assert.True(format.Current());
        Assert.False(gate.Stop(token + 1));
        gate.Request(); // a new request ends the call in progress
        Assert.False(format.Current());
        Assert.Equal(0, gate.Admit(3, token, 0, 0, new byte[4], 4, out _));
    }

    /// <summary>
    /// The host's sound as its session sends it (the loopback capture that feeds it needs Windows). ManagedDesktopMediaOwner.Receive
    /// needs WPF, so its checks are made here, and each frame is decoded as AudioPlaybackOwner decodes it.
    /// </summary>
    [Fact]
    public void Host_sound_goes_as_its_format_then_opus_frames_the_viewer_decodes_and_a_refused_send_stays_in_the_stream()
    {
        var sent = new List<Message>();
        bool permitted = false;
        using var stream = new HostAudioStream(message =>
        {
            if (!permitted) throw new UnauthorizedAccessException("Permission Audio is off.");
            sent.Add(message);
            return Task.CompletedTask;
        });
        // 50 ms reads of a 440 Hz tone in 48 kHz stereo, as the capture hands them over.
        float[] read = new float[2400 * 2];
        for (int i = 0; i < read.Length; i++) read[i] = 0.5f * (float)Math.Sin(2 * Math.PI * 440 * (i / 2) / 48000);
        stream.Write(read, read.Length);
        Assert.Empty(sent);
        permitted = true;
        for (int i = 0; i < 4; i++) stream.Write(read, read.Length);

        AudioFormat format = sent[0].Misc.AudioFormat;
        Assert.Contains(format.SampleRate, new uint[] { 8000, 12000, 16000, 24000, 48000 });
        Assert.Contains(format.Channels, new uint[] { 1, 2 });
        Assert.Equal(10, sent.Skip(1).Count(m => m.AudioFrame?.Data.Length is > 0 and <= 65536));
        using IOpusDecoder decoder = OpusCodecFactory.CreateDecoder((int)format.SampleRate, (int)format.Channels);
        float[] samples = new float[5760 * format.Channels];
        foreach (Message frame in sent.Skip(1))
            Assert.Equal(960, decoder.Decode(frame.AudioFrame.Data.ToByteArray(), samples, 5760, false));
        Assert.InRange(samples.Take(960 * 2).Max(), 0.3f, 0.7f);
    }

    [Fact]
    public void Pen_strokes_become_marker_packets_the_viewer_sends_and_broken_ones_are_refused()
    {
        AeroMarkerEvent pen = ManagedViewerPackets.Misc(SessionMessageBuilder.Marker(7, 0.25f, 0.5f, 0xFFFF0000, 3f, 1))!.AeroMarkerEvent;
        Assert.Equal((7ul, 0.25f, 0.5f, 0xFFFF0000u, 3f, (AeroMarkerAction)1), (pen.StrokeId, pen.X, pen.Y, pen.Argb, pen.Width, pen.Action));
        Assert.Null(SessionMessageBuilder.Marker(7, float.NaN, 0, 0, 1, 1));
        Assert.Null(SessionMessageBuilder.Marker(7, 0, 0, 0, 1, 4));
    }

    /// <summary>A screenshot answer in the keys ScreenshotOwner reads: sid, message, and the PNG as base64 data.</summary>
    private static string Event(ScreenshotResponse response) => new JavaScriptSerializer().Serialize(new
    {
        sid = response.Sid, message = response.Msg, data = response.Msg.Length == 0 ? Convert.ToBase64String(response.Data.ToByteArray()) : ""
    });

    [Fact]
    public void Screenshot_owner_gives_the_hosts_refusal_as_its_reason_saves_a_returned_png_and_refuses_a_stale_or_broken_one()
    {
        using var owner = new ScreenshotOwner(1);
        // The request as the session sends it; this host has no Windows desktop, so it refuses.
        ScreenshotResponse refusal = HostScreenshot.Build(ManagedViewerPackets.Screenshot(owner.Begin(0))!);
        Assert.True(owner.Accept(1, Event(refusal), out _, out string? reason));
        Assert.Equal(refusal.Msg, reason);
        Assert.Null(owner.Take());

        string sid = ManagedViewerPackets.Screenshot(owner.Begin(0))!.Sid;
        byte[] png = ScreenshotPng.EncodeBgra(new byte[16], 2, 2);
        Assert.False(owner.Accept(2, Event(new ScreenshotResponse { Sid = sid, Data = ByteString.CopyFrom(png) }), out _, out _));
        Assert.True(owner.Accept(1, Event(new ScreenshotResponse { Sid = sid, Data = ByteString.CopyFrom(png) }), out _, out string? error));
        Assert.Null(error);
        string path = Path.Combine(Path.GetTempPath(), "dalravio-shot-" + sid + ".png");
        ScreenshotOwner.SaveSnapshot(path, owner.Take());
        Assert.Equal(png, File.ReadAllBytes(path));
        File.Delete(path);

        sid = ManagedViewerPackets.Screenshot(owner.Begin(0))!.Sid;
        Assert.True(owner.Accept(1, Event(new ScreenshotResponse { Sid = sid, Data = ByteString.CopyFrom(png, 0, png.Length - 1) }), out _, out string? broken));
        Assert.NotNull(broken);
        Assert.Null(owner.Take());
    }

    [Fact]
    public void Copied_files_are_offered_to_the_peer_and_its_size_and_range_requests_are_answered_from_them()
    {
        string file = Path.Combine(Path.GetTempPath(), "dalravio-clip-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllText(file, "0123456789");
        try
        {
            var offered = new List<ManagedFileClipboard.StreamEntry>
            {
                new ManagedFileClipboard.StreamEntry { Path = Path.GetTempPath(), Name = "folder", Directory = true },
                new ManagedFileClipboard.StreamEntry { Path = file, Name = "folder/digits.txt", Size = 10 },
            };
            CliprdrFiles offer = ManagedFileClipboard.CreateFilesOffer(offered).Files;
            Assert.Equal(new[] { "folder\\", "folder\\digits.txt" }, offer.Files.Select(f => f.Name));

            CliprdrFileContentsResponse size = ManagedFileClipboard.AnswerContents(new CliprdrFileContentsRequest { StreamId = 5, ListIndex = 1, DwFlags = 1 }).FileContentsResponse;
            Assert.Equal((5, ManagedFileClipboard.ContentsOk, 10ul), (size.StreamId, size.MsgFlags, BitConverter.ToUInt64(size.RequestedData.ToByteArray(), 0)));
            CliprdrFileContentsResponse range = ManagedFileClipboard.AnswerContents(new CliprdrFileContentsRequest { ListIndex = 1, DwFlags = 2, NPositionLow = 7, CbRequested = 8 }).FileContentsResponse;
            Assert.Equal("789", range.RequestedData.ToStringUtf8());
            Assert.Equal(ManagedFileClipboard.ContentsFail, ManagedFileClipboard.AnswerContents(new CliprdrFileContentsRequest { ListIndex = 2, DwFlags = 2 }).FileContentsResponse.MsgFlags);
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void Only_the_apply_update_argument_starts_the_update_helper()
    {
        Assert.True(DalraVioUpdateService.IsApplyUpdateRoute(new[] { "--apply-update", "a.msi", "DalraVio.exe", "42", "r" }));
        Assert.False(DalraVioUpdateService.IsApplyUpdateRoute(new[] { "--connect", "123456789" }));
    }
}
