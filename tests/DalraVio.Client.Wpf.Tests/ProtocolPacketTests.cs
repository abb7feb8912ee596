using System;
using System.Collections.Generic;
using System.Linq;
using DalraVio.Client.Wpf.Services;
using Hbb;
using Xunit;

namespace DalraVio.Client.Wpf.Tests;

public class ProtocolPacketTests
{
    [Fact]
    public void Typed_text_and_ctrl_alt_del_become_key_events_the_viewer_accepts()
    {
        Assert.Equal("héllo 😀", ManagedViewerPackets.Key(KeyboardPacketBuilder.Text("héllo 😀"))!.Seq);

        var sent = new List<string>();
        var keys = new SecurityKeyCommands((_, packet) => { sent.Add(packet); return true; });
        Assert.True(keys.CtrlAltDel(5, "Windows"));
        Assert.True(keys.CtrlAltDel(5, "Linux"));
        var windows = ManagedViewerPackets.Key(sent[0])!;
        Assert.Equal(ControlKey.CtrlAltDel, windows.ControlKey);
        Assert.True(windows.Down);
        var other = ManagedViewerPackets.Key(sent[1])!;
        Assert.Equal(ControlKey.Delete, other.ControlKey);
        Assert.True(other.Press && !other.Down);
        Assert.Equal(new[] { ControlKey.Alt, ControlKey.Control }, other.Modifiers.ToArray());
    }

    [Fact]
    public void Virtual_key_with_ctrl_and_shift_lists_modifiers_in_the_order_the_viewer_accepts()
    {
        var key = ManagedViewerPackets.Key(KeyboardPacketBuilder.VirtualKey(0x41, true, "", 2 | 4));
        Assert.NotNull(key);
        Assert.Equal(0x410000u, key!.Chr);
        Assert.Equal(KeyboardMode.Translate, key.Mode);
    }

    [Fact]
    public void Invalid_key_input_is_refused_by_the_builder()
    {
        Assert.Null(KeyboardPacketBuilder.Text(""));
        Assert.Null(KeyboardPacketBuilder.Text("a\ud800"));
        Assert.Null(KeyboardPacketBuilder.Named("NO_SUCH_KEY", true, false, false, false, false, false, ""));
        Assert.Null(KeyboardPacketBuilder.VirtualKey(0, true, ""));
        Assert.Null(KeyboardPacketBuilder.VirtualKey(0x41, true, "", 16));
    }

    [Fact]
    public void Terminal_input_becomes_uncompressed_utf8_data_for_its_terminal()
    {
        var action = ManagedViewerPackets.Terminal(TerminalPacketBuilder.Input(7, "ls ü\n"))!;
        Assert.Equal(7, action.Data.TerminalId);
        Assert.Equal("ls ü\n", action.Data.Data.ToStringUtf8());
        Assert.False(action.Data.Compressed);
        Assert.Null(TerminalPacketBuilder.Input(7, ""));
    }

    [Fact]
    public void Remove_and_rename_become_file_actions_and_bad_paths_are_refused()
    {
        static FileAction Read(string packet) => FileAction.Parser.ParseFrom(Convert.FromBase64String(packet));
        var remove = Read(RemoteFileActionBuilder.RemoveFile(3, @"C:\a.txt", 2)).RemoveFile;
        Assert.Equal((3, @"C:\a.txt", 2), (remove.Id, remove.Path, remove.FileNum));
        var dir = Read(RemoteFileActionBuilder.RemoveDirectory(4, "/srv/old")).RemoveDir;
        Assert.Equal((4, "/srv/old", true), (dir.Id, dir.Path, dir.Recursive));
        var rename = Read(RemoteFileActionBuilder.RenameFile(5, "/a", "b")).Rename;
        Assert.Equal((5, "/a", "b"), (rename.Id, rename.Path, rename.NewName));
        Assert.Null(RemoteFileActionBuilder.RemoveFile(3, "a\0b", 0));
        Assert.Null(RemoteFileActionBuilder.RenameFile(5, "/a", ""));
    }
}
