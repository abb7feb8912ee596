/*
 * Turns local WPF key events into remote key messages, and supplies the session window's small
 * helpers for codec, view, quality and keyboard-mode menus, status text and mouse button masks.
 * Each key event goes through SendKey, which checks the session mode, keyboard permission and that
 * the key channel is still current. It then sends either a plain key code, for key-ups and keys
 * the channel already owns, or an encoded first press from SendEncodedKey. For Windows peers
 * SendEncodedKey tries a scan code, then a virtual-key code; otherwise it falls back to a key
 * name, and it tags each press with the local layout id.
 */
using System;
using System.Text;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Input;
using DalraVio.Client.Wpf.Services;

namespace DalraVio.Client.Wpf.Views
{
    public partial class RemoteSessionWindow : UserControl
    {
        /// <summary>
        /// Picks the next codec after the current one whose menu item is enabled, or an empty
        /// string when none is. The loop runs i from 1 to CodecCycle.Length, so the current codec
        /// itself is checked last. With five entries and the current one at index 3, the order
        /// checked is 4, 0, 1, 2, 3.
        /// </summary>
        private string GetNextAvailableCodec(string current)
        {
            var normalized = NormalizeCodecPreference(current);
            // If the normalized value is not in CodecCycle, index is -1, so the first candidate is
            // entry 0.
            var index = Array.IndexOf(CodecCycle, normalized);
            for (int i = 1; i <= CodecCycle.Length; i++)
            {
                var candidate = CodecCycle[(index + i + CodecCycle.Length) % CodecCycle.Length];
                if (IsCodecMenuItemEnabled(candidate))
                {
                    return candidate;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Unknown codec strings count as disabled, so GetNextAvailableCodec skips them.
        /// </summary>
        private bool IsCodecMenuItemEnabled(string codec)
        {
            return codec switch
            {
                "vp8" => CodecVp8MenuItem.IsEnabled,
                "vp9" => CodecVp9MenuItem.IsEnabled,
                "av1" => CodecAv1MenuItem.IsEnabled,
                "h264" => CodecH264MenuItem.IsEnabled,
                "h265" => CodecH265MenuItem.IsEnabled,
                _ => false,
            };
        }

        /// <summary>
        /// Anything unrecognised, including an empty string, is shown as the default H.265 label.
        /// </summary>
        private static string CodecDisplayName(string codec)
        {
            return codec switch
            {
                "h265" => "H.265",
                "h264" => "H.264",
                "vp9" => "VP9",
                "vp8" => "VP8",
                "av1" => "AV1",
                _ => "H.265",
            };
        }

        /// <summary>
        /// Only an exact lowercase "stretch" is kept; every other value, null included, becomes
        /// "shrink".
        /// </summary>
        private static string NormalizeViewStyle(string value)
        {
            return value == "stretch" ? value : "shrink";
        }

        private static string NormalizeImageQuality(string value)
        {
            return value == "best" || value == "low" ? value : "balanced";
        }

        /// <summary>
        /// Same as NormalizeActiveCodec, except an unrecognised or empty value falls back to "h265"
        /// rather than an empty string.
        /// </summary>
        private static string NormalizeCodecPreference(string value)
        {
            var activeCodec = NormalizeActiveCodec(value);
            return string.IsNullOrEmpty(activeCodec) ? "h265" : activeCodec;
        }

        /// <summary>
        /// Maps free-form codec labels to one of five lowercase ids, or an empty string. For
        /// example "H.265" becomes "h265", "VP9 (Beta)" becomes "vp9" once the suffix is removed
        /// and the text trimmed again, "HEVC" becomes "h265", and "AVC" becomes "h264".
        /// </summary>
        private static string NormalizeActiveCodec(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }
            // The second Trim removes the space left behind when "(beta)" is cut from the end of a
            // label.
            var normalized = value.Trim().ToLowerInvariant()
                .Replace("(beta)", string.Empty)
                .Replace("-", string.Empty)
                .Replace(".", string.Empty)
                .Trim();
            if (normalized == "vp8" || normalized == "vp9" || normalized == "av1" || normalized == "h264" || normalized == "h265")
            {
                return normalized;
            }
            return normalized == "hevc" ? "h265" : normalized == "avc" ? "h264" : string.Empty;
        }

        /// <summary>
        /// Case-sensitive, so "Map" or null fall to "legacy", just like any other unknown mode.
        /// </summary>
        private static string NormalizeKeyboardMode(string value)
        {
            return value == "map" || value == "translate" ? value : "legacy";
        }

        /// <summary>
        /// Any mode other than "map" or "translate" reads the legacy item, which matches how
        /// NormalizeKeyboardMode treats unknown values.
        /// </summary>
        private bool IsKeyboardModeEnabled(string mode)
        {
            return mode switch
            {
                "map" => KeyboardMapItem.IsEnabled,
                "translate" => KeyboardTranslateItem.IsEnabled,
                _ => KeyboardLegacyItem.IsEnabled,
            };
        }

        /// <summary>
        /// Maps known English status texts and message keys to Russian display strings. Whitespace
        /// or null input gives an empty string, and any text not listed comes back unchanged, so
        /// new messages still show up, only untranslated.
        /// </summary>
        private static string Translate(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            return value switch
            {
                "Connecting..." => OutgoingConnectWaitTitle,
                "Connection in progress. Please wait." => "Ожидание подтверждения на удалённом компьютере.",
                "Logging in..." => "Вход...",
                "Successful" => "Успешно",
                "Ready to go." => "Готово.",
                "Connection Error" => "Ошибка подключения",
                "Password Required" => "Требуется пароль",
                "Wrong Password" => "Неверный пароль.",
                "No Password Access" => "Для этого компьютера нужен пароль.",
                "Please enter your password" => "Введите пароль",
                "Do you want to enter again?" => "Ввести ещё раз?",
                "Login Error" => "Ошибка входа",
                "Error" => "Ошибка",
                "enter-2fa-title" => "Введите код подтверждения",
                "Please wait for confirmation of UAC..." => "Ожидание подтверждения UAC на удалённом компьютере.",
                "Elevation Error" => "Ошибка повышения прав",
                "Elevate successfully" => "Повышенные права получены.",
                "elevated_foreground_window_tip" => "Окно на удалённом компьютере запущено с повышенными правами.",
                _ => value,
            };
        }

        /// <summary>
        /// WPF reports Alt chords as Key.System and IME or dead-key input as placeholder keys; the
        /// real key is kept in the matching property, so this returns that key instead of the
        /// placeholder.
        /// </summary>
        private static Key GetEffectiveKey(KeyEventArgs e)
        {
            return e.Key switch
            {
                Key.System => e.SystemKey,
                Key.ImeProcessed => e.ImeProcessedKey,
                Key.DeadCharProcessed => e.DeadCharProcessedKey,
                _ => e.Key,
            };
        }

        /// <summary>
        /// The buffer holds the eight-character layout name plus its terminator; if the call fails
        /// the id is an empty string, and that empty id is still sent with each key.
        /// </summary>
        private static string GetLocalKeyboardLayoutId()
        {
            var buffer = new StringBuilder(9);
            return GetKeyboardLayoutName(buffer) ? buffer.ToString() : string.Empty;
        }

        /// <summary>
        /// Navigation and editing keys that share codes with the numeric keypad need the extended
        /// form, so they come from this fixed table with the 0xE0 prefix already in the high byte
        /// rather than from MapVirtualKey.
        /// </summary>
        private static bool TryGetExtendedWindowsScanCode(Key key, out uint scanCode)
        {
            switch (key)
            {
                case Key.Home:
                    scanCode = 0xE047;
                    return true;
                case Key.Up:
                    scanCode = 0xE048;
                    return true;
                case Key.Prior:
                    scanCode = 0xE049;
                    return true;
                case Key.Left:
                    scanCode = 0xE04B;
                    return true;
                case Key.Right:
                    scanCode = 0xE04D;
                    return true;
                case Key.End:
                    scanCode = 0xE04F;
                    return true;
                case Key.Down:
                    scanCode = 0xE050;
                    return true;
                case Key.Next:
                    scanCode = 0xE051;
                    return true;
                case Key.Insert:
                    scanCode = 0xE052;
                    return true;
                case Key.Delete:
                    scanCode = 0xE053;
                    return true;
                default:
                    scanCode = 0;
                    return false;
            }
        }

        /// <summary>
        /// Returns a scan code from the extended table first, then from the virtual-key mapping; a
        /// result of zero means there is no mapping and gives false.
        /// </summary>
        private static bool TryGetWindowsScanCode(Key key, out uint scanCode)
        {
            if (TryGetExtendedWindowsScanCode(key, out scanCode))
            {
                return true;
            }

            var virtualKey = KeyInterop.VirtualKeyFromKey(key);
            if (virtualKey <= 0)
            {
                scanCode = 0;
                return false;
            }

            const uint mapvkVkToVscEx = 4;
            const uint mapvkVkToVsc = 0;
            // The extended mapping is tried first so that any prefix it reports is kept; the plain
            // mapping is the fallback when it returns zero.
            scanCode = MapVirtualKey((uint)virtualKey, mapvkVkToVscEx);
            if (scanCode == 0)
            {
                scanCode = MapVirtualKey((uint)virtualKey, mapvkVkToVsc);
            }
            return scanCode != 0;
        }

        private void SendKey(KeyEventArgs e, bool down)
        {
            // Reads the key channel once, so the checks and the send below all use the same
            // instance even if the field is replaced meanwhile.
            var viewerKeys = Volatile.Read(ref _viewerKeys);
            if (!IsInteractiveSession || !_keyboardPermission || !IsCurrentViewerKeys(viewerKeys))
            {
                return;
            }

            var key = GetEffectiveKey(e);
            var keyCode = (int)key;
            // Modifier bits are Alt 1, Ctrl 2, Shift 4 and Win 8, with either the left or right
            // key counting. Ctrl+Shift, for example, gives 6.
            var modifiers = (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt) ? 1 : 0)
                | (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl) ? 2 : 0)
                | (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift) ? 4 : 0)
                | (Keyboard.IsKeyDown(Key.LWin) || Keyboard.IsKeyDown(Key.RWin) ? 8 : 0);

            // On a fresh Ctrl+V press, the local clipboard is pushed to the remote side first. If
            // that push fails, the key is marked handled and dropped, so no paste reaches the
            // remote side.
            if (down && !viewerKeys.Owns(keyCode)
                && key == Key.V
                && IsClipboardChordKey(key, modifiers)
                && !TryPushLocalClipboardForPaste())
            {
                e.Handled = true;
                return;
            }

            // Key-ups and keys the channel already owns go out as a plain code with no encoding;
            // only a first key-down is encoded.
            var sent = !down || viewerKeys.Owns(keyCode)
                ? viewerKeys.Send(keyCode, down, null, modifiers)
                : SendEncodedKey(viewerKeys, keyCode, key, modifiers);
            if (sent)
            {
                e.Handled = true;
                ScheduleMarkerClearAfterRemoteInput();
            }
            else if (IsCurrentViewerKeys(viewerKeys))
            {
                HandleRemoteInputSendFailure("keyboard");
            }
        }

        /// <summary>
        /// Tries three encodings in turn and stops at the first that sends: scan code (kind 1) and
        /// virtual key (kind 0) only for Windows peers, then a key name (kind 2) for any peer. The
        /// result is true if any of them was sent.
        /// </summary>
        private bool SendEncodedKey(
            ViewerKeyReceipts viewerKeys,
            int keyCode,
            Key key,
            int modifiers)
        {
            var localLayoutId = GetLocalKeyboardLayoutId();
            // Marks Alt, Ctrl, Shift and Win keys themselves so the flag travels with their
            // encoding.
            var isModifier = key == Key.LeftAlt || key == Key.RightAlt
                || key == Key.LeftCtrl || key == Key.RightCtrl
                || key == Key.LeftShift || key == Key.RightShift
                || key == Key.LWin || key == Key.RWin;
            var sent = false;
            if (IsRemoteWindows)
            {
                if (TryGetWindowsScanCode(key, out var scanCode))
                {
                    sent = viewerKeys.Send(
                        keyCode,
                        true,
                        new ViewerKeyReceipts.Encoding(1, scanCode, null, localLayoutId, isModifier),
                        modifiers);
                }
                var virtualKey = KeyInterop.VirtualKeyFromKey(key);
                if (!sent && virtualKey > 0)
                {
                    sent = viewerKeys.Send(
                        keyCode,
                        true,
                        new ViewerKeyReceipts.Encoding(0, (uint)virtualKey, null, localLayoutId, isModifier),
                        modifiers);
                }
            }
            if (!sent)
            {
                // Keys without a name get an empty string here, so for non-Windows peers they are
                // not sent at all.
                var keyName = ToDalraVioKeyName(key);
                if (!string.IsNullOrWhiteSpace(keyName))
                {
                    sent = viewerKeys.Send(
                        keyCode,
                        true,
                        new ViewerKeyReceipts.Encoding(2, 0, keyName, localLayoutId, isModifier),
                        modifiers);
                }
            }
            // Logs only when a sent key carries a layout id different from the last one, so the
            // log gets one entry per layout change.
            if (sent && !string.Equals(_lastSentKeyboardLayout, localLayoutId, StringComparison.Ordinal))
            {
                _lastSentKeyboardLayout = localLayoutId;
                WpfClientLog.Info("WPF remote keyboard layout synchronized: " + localLayoutId);
            }
            return sent;
        }

        /// <summary>
        /// True only for C, V or X with Ctrl held and Alt not held, so AltGr-style Ctrl+Alt chords
        /// are excluded.
        /// </summary>
        private static bool IsClipboardChordKey(Key key, int modifiers)
        {
            return (modifiers & 2) != 0 && (modifiers & 1) == 0
                && (key == Key.C || key == Key.V || key == Key.X);
        }

        /// <summary>
        /// Exact, case-sensitive comparison; every other mode, null included, counts as interactive
        /// and allows keyboard input.
        /// </summary>
        private bool IsInteractiveSession => _sessionMode != "view-camera";

        private bool HasVideoSurface => string.Equals(_sessionMode, "connect", StringComparison.OrdinalIgnoreCase)
            || string.Equals(_sessionMode, "view-camera", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Substring match, so any platform string that contains "windows" in any case counts.
        /// </summary>
        private bool IsRemoteWindows => !string.IsNullOrWhiteSpace(_peerPlatform)
            && _peerPlatform.IndexOf("windows", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Elevation needs a live session, keyboard control of a Windows peer, and none of the SAS,
        /// portable service or pending-request flags set.
        /// </summary>
        private bool CanRequestElevation => _session != null
            && IsInteractiveSession
            && _keyboardPermission
            && IsRemoteWindows
            && !_peerSasEnabled
            && !_portableServiceRunning
            && !_elevationRequestPending;

        /// <summary>
        /// Bits are left 1, right 2, middle 4; the X buttons are not read, so
        /// IsLocalMouseButtonPressed ignores them.
        /// </summary>
        private static int GetMouseButtonMask()
        {
            var mask = 0;
            if (System.Windows.Input.Mouse.LeftButton == MouseButtonState.Pressed) mask |= 1;
            if (System.Windows.Input.Mouse.RightButton == MouseButtonState.Pressed) mask |= 2;
            if (System.Windows.Input.Mouse.MiddleButton == MouseButtonState.Pressed) mask |= 4;
            return mask;
        }

        private static bool IsLocalMouseButtonPressed => GetMouseButtonMask() != 0;

        /// <summary>
        /// Gives the bit for the button that changed, using the same values as GetMouseButtonMask
        /// plus 8 and 16 for the X buttons.
        /// </summary>
        private static int GetChangedMouseButtonMask(MouseButton button)
        {
            return button switch
            {
                MouseButton.Left => 1,
                MouseButton.Right => 2,
                MouseButton.Middle => 4,
                MouseButton.XButton1 => 8,
                MouseButton.XButton2 => 16,
                _ => 0,
            };
        }

        /// <summary>
        /// Builds the VK_ name used for named-key encoding. For example A becomes "VK_A", D5
        /// becomes "VK_5", NumPad7 becomes "VK_7" (the same name as the top-row digit), and F5
        /// becomes "VK_F5". Any other key gives an empty string.
        /// </summary>
        private static string ToDalraVioKeyName(Key key)
        {
            if (key >= Key.A && key <= Key.Z) return $"VK_{key.ToString().ToUpperInvariant()}";
            if (key >= Key.D0 && key <= Key.D9) return $"VK_{key.ToString().Substring(1)}";
            if (key >= Key.NumPad0 && key <= Key.NumPad9) return $"VK_{key.ToString().Substring("NumPad".Length)}";
            return key switch
            {
                Key.Return => "VK_RETURN",
                Key.Back => "VK_BACK",
                Key.Tab => "VK_TAB",
                Key.Escape => "VK_ESCAPE",
                Key.Space => "VK_SPACE",
                Key.OemComma => "VK_COMMA",
                Key.OemPeriod => "VK_PERIOD",
                Key.Oem2 => "VK_SLASH",
                Key.Oem1 => "VK_SEMICOLON",
                Key.Oem7 => "VK_QUOTE",
                Key.Oem4 => "VK_LBRACKET",
                Key.Oem6 => "VK_RBRACKET",
                Key.Oem5 => "VK_BACKSLASH",
                Key.OemMinus => "VK_MINUS",
                Key.OemPlus => "VK_PLUS",
                Key.Oem3 => "VK_BACKQUOTE",
                Key.Divide => "VK_DIVIDE",
                Key.Multiply => "VK_MULTIPLY",
                Key.Subtract => "VK_SUBTRACT",
                Key.Add => "VK_ADD",
                Key.Decimal => "VK_DECIMAL",
                Key.Delete => "VK_DELETE",
                Key.Insert => "VK_INSERT",
                Key.Home => "VK_HOME",
                Key.End => "VK_END",
                Key.Prior => "VK_PRIOR",
                Key.Next => "VK_NEXT",
                Key.Left => "VK_LEFT",
                Key.Right => "VK_RIGHT",
                Key.Up => "VK_UP",
                Key.Down => "VK_DOWN",
                _ when key >= Key.F1 && key <= Key.F12 => $"VK_{key.ToString().ToUpperInvariant()}",
                _ => string.Empty,
            };
        }
    }
}
