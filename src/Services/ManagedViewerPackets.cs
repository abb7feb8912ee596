/*
 * Parses base64-encoded protobuf input messages and accepts them only when their content fits
 * narrow value rules, returning null for anything else. Read enforces encoded and decoded size
 * limits and rejects messages that carry unknown fields. Each public method then checks one
 * message type: key and mouse events for modifier order and legal key values, misc messages for
 * chat text or marker values, terminal data for valid UTF-8, and screenshot requests for a
 * 32-character lowercase hex id. Text is the shared string check behind several of them.
 */
using System;
using System.Linq;
using Google.Protobuf;
using Hbb;

namespace DalraVio.Client.Wpf.Services;

/// <summary>Value-validates encoded input before native code can trust its shape.</summary>
internal static class ManagedViewerPackets
{
    private static T? Read<T>(string? encoded, int bound, MessageParser<T> parser)
        where T : class, IMessage<T>
    {
        // (bound + 2) / 3 * 4 is the base64 length of bound bytes: a bound of 256 allows 344
        // characters.
        if (encoded is null || encoded.Length > (bound + 2) / 3 * 4)
        {
            return null;
        }
        try
        {
            var bytes = Convert.FromBase64String(encoded);
            if (bytes.Length > bound)
            {
                return null;
            }
            var strict = parser.ParseFrom(bytes);
            // Protobuf message equality includes unknown fields, so the strict and tolerant parses
            // differ exactly when the input carries fields this schema does not know, and such
            // input is rejected.
            var tolerant = parser.WithDiscardUnknownFields(true).ParseFrom(bytes);
            return strict.Equals(tolerant) ? tolerant : null;
        }
        catch (FormatException)
        {
            return null;
        }
        catch (InvalidProtocolBufferException)
        {
            return null;
        }
    }

    /// <summary>
    /// A string passes only when it fits bound both in characters and in UTF-8 bytes, is non-empty
    /// unless empty allows it, has no NUL unless nul allows it, and encodes strictly, so lone
    /// surrogates fail.
    /// </summary>
    private static bool Text(string? value, int bound, bool empty, bool nul = false)
    {
        if (value is null || value.Length > bound || (!empty && value.Length == 0) ||
            (!nul && value.IndexOf('\0') >= 0))
        {
            return false;
        }
        try
        {
            return Utf8.GetByteCount(value) <= bound;
        }
        catch (System.Text.EncoderFallbackException)
        {
            return false;
        }
    }

    internal static KeyEvent? Key(string? encoded)
    {
        var message = Read(encoded, (1 << 20) + 1024, KeyEvent.Parser);
        if (message is null)
        {
            return null;
        }
        // A sequence event must be a bare legacy event: not down or press, with no modifiers, no
        // layout, and non-empty text of at most 1 MiB.
        if (message.UnionCase == KeyEvent.UnionOneofCase.Seq)
        {
            return message.Down || message.Press || message.Modifiers.Count != 0 ||
                message.Mode != KeyboardMode.Legacy || message.KeyboardLayout.Length != 0 ||
                !Text(message.Seq, 1 << 20, false) ? null : message;
        }
        if (!Text(message.KeyboardLayout, 256, true))
        {
            return null;
        }
        // Map and Translate character events allow up to four modifiers, each of them Shift, Alt,
        // Meta or Control, listed in strictly ascending order under either Order ranking.
        if (message.UnionCase == KeyEvent.UnionOneofCase.Chr &&
            (message.Mode == KeyboardMode.Map || message.Mode == KeyboardMode.Translate))
        {
            if (message.Press || message.Modifiers.Count > 4)
            {
                return null;
            }
            var direct = true;
            var swapped = true;
            var previousDirect = 0;
            var previousSwapped = 0;
            foreach (var modifier in message.Modifiers)
            {
                var order = Order(modifier, false);
                var swappedOrder = Order(modifier, true);
                if (order == 0 && swappedOrder == 0)
                {
                    return null;
                }
                // Example: Alt, Meta, Control ranks 1, 4, 3 directly, which fails, but 1, 3, 4
                // swapped, which passes.
                direct &= order > previousDirect;
                swapped &= swappedOrder > previousSwapped;
                previousDirect = order;
                previousSwapped = swappedOrder;
            }
            return direct || swapped ? message : null;
        }
        if (message.Mode != KeyboardMode.Legacy || message.Down && message.Press)
        {
            return null;
        }
        if (message.UnionCase == KeyEvent.UnionOneofCase.Chr)
        {
            // The character must be a Unicode scalar value: non-zero, at most 0x10FFFF, and
            // outside the surrogate range.
            if (message.Chr == 0 || message.Chr > 0x10FFFF || message.Chr >= 0xD800 &&
                message.Chr <= 0xDFFF)
            {
                return null;
            }
        }
        else if (message.UnionCase == KeyEvent.UnionOneofCase.ControlKey)
        {
            var key = message.ControlKey;
            if (!Enum.IsDefined(typeof(ControlKey), key) || new[]
            {
                ControlKey.Unknown, ControlKey.Option, ControlKey.Menu, ControlKey.NumLock,
                ControlKey.Equals, ControlKey.NumpadEnter, ControlKey.VolumeMute,
                ControlKey.VolumeUp, ControlKey.VolumeDown, ControlKey.Power
            }.Contains(key))
            {
                return null;
            }
        }
        else
        {
            return null;
        }
        // Legacy modifiers must rank strictly ascending in direct order, which also rejects
        // duplicates and any key ranked zero.
        var previous = 0;
        foreach (var modifier in message.Modifiers)
        {
            var order = Order(modifier, false);
            if (order <= previous)
            {
                return null;
            }
            previous = order;
            // Only Shift, Alt, Control or Meta reach this point, so the fallback pairs Meta with
            // RWin.
            var other = modifier == ControlKey.Shift ? ControlKey.RShift
                : modifier == ControlKey.Alt ? ControlKey.RAlt
                : modifier == ControlKey.Control ? ControlKey.RControl
                : ControlKey.RWin;
            // A control key event may not press the key it also lists as a modifier, nor that
            // modifier's right-hand variant.
            if (message.UnionCase == KeyEvent.UnionOneofCase.ControlKey &&
                (message.ControlKey == modifier || message.ControlKey == other))
            {
                return null;
            }
        }
        return message;
    }

    /// <summary>
    /// Ranks the modifiers Alt 1, Shift 2, Control 3, Meta 4; the swapped ranking exchanges Control
    /// and Meta, and every other key ranks 0.
    /// </summary>
    private static int Order(ControlKey value, bool swap)
    {
        return value == ControlKey.Shift ? 2 : value == ControlKey.Alt ? 1
            : value == ControlKey.Meta ? swap ? 3 : 4
            : value == ControlKey.Control ? swap ? 4 : 3 : 0;
    }

    internal static MouseEvent? Mouse(string? encoded)
    {
        var message = Read(encoded, 256, MouseEvent.Parser);
        if (message is null || message.Modifiers.Count > 4)
        {
            return null;
        }
        var direct = true;
        var swapped = true;
        var previousDirect = 0;
        var previousSwapped = 0;
        // A modifier ranked zero fails the strictly-greater test under both rankings, so unknown
        // modifiers reject the event.
        foreach (var modifier in message.Modifiers)
        {
            var order = Order(modifier, false);
            var swappedOrder = Order(modifier, true);
            direct &= order > previousDirect;
            swapped &= swappedOrder > previousSwapped;
            previousDirect = order;
            previousSwapped = swappedOrder;
        }
        return direct || swapped ? message : null;
    }

    internal static Misc? Misc(string? encoded)
    {
        var message = Read(encoded, (1 << 20) + 32, Hbb.Misc.Parser);
        if (message is null)
        {
            return null;
        }
        if (message.UnionCase == Hbb.Misc.UnionOneofCase.ClientRecordStatus)
        {
            return message;
        }
        // Chat text must be non-empty, at most 1 MiB, free of NUL, and have no leading or trailing
        // whitespace.
        if (message.ChatMessage is not null)
        {
            return Text(message.ChatMessage.Text, 1 << 20, false) &&
                message.ChatMessage.Text.Trim() == message.ChatMessage.Text ? message : null;
        }
        // Anything else must be a marker event with a defined action and finite X, Y and Width
        // values; a message with none of these is rejected.
        var marker = message.AeroMarkerEvent;
        return marker is null || !Enum.IsDefined(typeof(AeroMarkerAction), marker.Action) ||
               !Finite(marker.X) || !Finite(marker.Y) || !Finite(marker.Width) ? null : message;
    }

    private static bool Finite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    internal static TerminalAction? Terminal(string? encoded)
    {
        var message = Read(encoded, (1 << 20) + 32, TerminalAction.Parser);
        if (message is null)
        {
            return null;
        }
        if (message.Open is not null || message.Resize is not null || message.Close is not null)
        {
            return message;
        }
        // Data must be uncompressed, between 1 byte and 1 MiB long, and valid UTF-8, which the
        // throwing decoder checks.
        if (message.Data is null || message.Data.Compressed || message.Data.Data.Length == 0 ||
            message.Data.Data.Length > 1 << 20)
        {
            return null;
        }
        try
        {
            Utf8.GetString(message.Data.Data.ToByteArray());
            return message;
        }
        catch (System.Text.DecoderFallbackException)
        {
            return null;
        }
    }

    internal static ScreenshotRequest? Screenshot(string? encoded)
    {
        var message = Read(encoded, 256, ScreenshotRequest.Parser);
        // The display index must be non-negative and the session id exactly 32 characters of
        // lowercase hexadecimal.
        return message is null || message.Display < 0 || message.Sid.Length != 32 ||
               !message.Sid.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f') ? null : message;
    }

    /// <summary>
    /// Writes no byte-order mark and throws on invalid input instead of substituting characters,
    /// which is what makes Text and Terminal catch malformed strings and bytes.
    /// </summary>
    private static readonly System.Text.UTF8Encoding Utf8 = new(false, true);
}
