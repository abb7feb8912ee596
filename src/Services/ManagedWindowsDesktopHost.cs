using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DalraVio.Session;
using Google.Protobuf;
using Hbb;
using Microsoft.Win32;

namespace DalraVio.Client.Wpf.Services
{
    /// <summary>
    /// What this Windows desktop offers incoming sessions: H.264 video of the monitor the viewer
    /// chose (or the camera), cursor, keyboard and mouse, input blocking, clipboard text both ways,
    /// files, terminal, the RDP tunnel, screenshots and the marker pen, each behind its permission.
    /// </summary>
    internal sealed class ManagedWindowsDesktopHost
    {
        private const int FramesPerSecond = 15;
        private static readonly bool OnWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        private readonly Func<IPAddress, bool> admitAddress;
        private readonly Func<HostTrustedDevice, CancellationToken, Task> saveTrustedDevice;
        private readonly Action<Exception> failure;
        private readonly ConcurrentDictionary<ManagedIncomingConnection, Served> served = new ConcurrentDictionary<ManagedIncomingConnection, Served>();

        internal ManagedWindowsDesktopHost(Func<IPAddress, bool> admitAddress, Func<HostTrustedDevice, CancellationToken, Task> saveTrustedDevice,
            Action<Exception> failure)
        {
            this.admitAddress = admitAddress ?? throw new ArgumentNullException(nameof(admitAddress));
            this.saveTrustedDevice = saveTrustedDevice ?? throw new ArgumentNullException(nameof(saveTrustedDevice));
            this.failure = failure ?? throw new ArgumentNullException(nameof(failure));
        }

        /// <summary>
        /// Loads the H.264 encoder in the background so the session taken over after elevation
        /// starts its video sooner.
        /// </summary>
        internal static void PrewarmEncoderFromReconnectGrant()
        {
            if (!OnWindows) return;
            Task.Run(() =>
            {
                try { new HostVideoEncoder(64, 64, FramesPerSecond).Dispose(); }
                catch (Exception error) { WpfClientLog.Info("H.264 encoder prewarm failed: " + error.Message); }
            });
        }

        internal ManagedHostRuntimeConfiguration CreateConfiguration() => new ManagedHostRuntimeConfiguration
        {
            AdmitAddress = admitAddress,
            ValidateLogin = (login, token) => Task.FromResult(IncomingPeerIdPolicy.Allows(login.MyId) ? "" : "Connection not allowed"),
            Activate = (login, token) => Task.FromResult(Describe()),
            SaveTrustedDevice = saveTrustedDevice,
            Receive = ReceiveAsync,
            AuthenticationChanged = AuthenticationChangedAsync,
            Failure = failure
        };

        private static PeerInfo Describe()
        {
            var info = new PeerInfo
            {
                Username = Environment.UserName, Hostname = Environment.MachineName, Platform = "Windows",
                Version = ClientProductInfo.Version, Encoding = new SupportedEncoding { H264 = true }
            };
            byte[] wallpaper = HostDesktopWallpaper.TryEncodeJpeg();
            if (wallpaper != null) info.PlatformAdditions = "{\"wallpaper_preview_jpeg\":\"" + Convert.ToBase64String(wallpaper) + "\"}";
            HostDisplay[] displays = HostDisplay.Enumerate();
            foreach (HostDisplay display in displays)
                info.Displays.Add(new DisplayInfo
                {
                    X = display.X, Y = display.Y, Width = display.Width, Height = display.Height, Name = display.Name, Online = true,
                    OriginalResolution = display.Registered(), Scale = 1
                });
            // Sessions start on the primary monitor (display 0); its sizes are the ones the viewer
            // offers first.
            if (displays.Length != 0) info.Resolutions = new SupportedResolutions { Resolutions = { displays[0].Modes() } };
            return info;
        }

        private async Task AuthenticationChangedAsync(ManagedIncomingConnection connection, HostAuthenticationResult result, LoginRequest login)
        {
            if (result.State != HostAuthenticationState.Authorized || served.ContainsKey(connection)) return;
            var session = new Served(connection);
            if (!served.TryAdd(connection, session)) { session.Dispose(); return; }
            connection.Lifetime.Register(() => { if (served.TryRemove(connection, out Served ended)) ended.Dispose(); });
            WpfClientLog.Info("Incoming session " + connection.Id + " admitted; gpu " + HostGpuInfo.Current);
            if (login.Option != null) session.Follow(login.Option);
            bool desktop = login.FileTransfer == null && login.PortForward == null && login.Terminal == null;
            if (OnWindows && desktop) _ = Task.Run(() => StreamAsync(connection, session, login.ViewCamera != null));
            if (OnWindows && desktop && login.ViewCamera == null)
            {
                _ = Task.Run(() => ShareClipboardAsync(connection, session));
                session.Audio = new HostAudioCapture(connection, login.Option?.DisableAudio == OptionMessage.Types.BoolOption.Yes);
            }
            // The controller holds a permission on until told otherwise, so the ones off at
            // admission are told now.
            foreach (HostPermission off in new[] { HostPermission.Keyboard, HostPermission.Clipboard, HostPermission.Audio, HostPermission.File, HostPermission.Recording, HostPermission.BlockInput })
                if ((connection.Permissions & off) == 0) await connection.SetPermissionAsync(off, false).ConfigureAwait(false);
            if (login.PortForward != null) await session.OpenTunnelAsync(login.PortForward).ConfigureAwait(false);
        }

        /// <summary>
        /// The port this machine's Remote Desktop listens on, as Windows keeps it (3389 unless
        /// changed there).
        /// </summary>
        internal static int RdpPort()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp"))
                return key?.GetValue("PortNumber") is int port && port > 0 && port < 65536 ? port : 3389;
        }

        private static bool Allowed(HostApplicationPacket packet, HostPermission permission)
        {
            try { packet.DemandCurrent(permission); return true; }
            catch (UnauthorizedAccessException) { return false; }
        }

        private async Task ReceiveAsync(ManagedIncomingConnection connection, HostApplicationPacket packet)
        {
            if (!served.TryGetValue(connection, out Served session)) return;
            Message message = packet.Message;
            CancellationToken token = connection.Lifetime;
            // An option may come with others (a closing viewer sends several), so each is followed
            // here, whatever else the message asks below.
            if (message.Misc?.Option != null) session.Follow(message.Misc.Option);
            switch (message.UnionCase)
            {
                case Message.UnionOneofCase.FileAction:
                case Message.UnionOneofCase.FileResponse:
                    if (Allowed(packet, HostPermission.File)) await session.Files.HandleAsync(message, token).ConfigureAwait(false);
                    else
                    {
                        // The refusal carries the packet's job id, so the controller ends that job;
                        // the host's side of it ends too.
                        int id = FileJobId(message);
                        await RefuseFileAsync(connection, id, token).ConfigureAwait(false);
                        await session.Files.HandleAsync(new Message { FileAction = new FileAction { Cancel = new FileTransferCancel { Id = id } } }, token)
                            .ConfigureAwait(false);
                    }
                    break;
                case Message.UnionOneofCase.MouseEvent:
                    if (Allowed(packet, HostPermission.Keyboard)) HostInput.Post(() => HostInput.Mouse(message.MouseEvent));
                    break;
                case Message.UnionOneofCase.KeyEvent:
                    if (Allowed(packet, HostPermission.Keyboard)) HostInput.Post(() => HostInput.Key(message.KeyEvent));
                    break;
                case Message.UnionOneofCase.Clipboard:
                case Message.UnionOneofCase.MultiClipboards:
                    // The viewer sends its clipboard as MultiClipboards; the text entry is applied.
                    Clipboard text = message.Clipboard ?? message.MultiClipboards.Clipboards.FirstOrDefault(item => item.Format == ClipboardFormat.Text);
                    if (Allowed(packet, HostPermission.Clipboard) && text?.Format == ClipboardFormat.Text)
                        HostInput.SetClipboardText(session.ClipboardText = text.Content.ToStringUtf8());
                    break;
                case Message.UnionOneofCase.TerminalAction:
                    if (Allowed(packet, HostPermission.Terminal)) await session.TerminalAsync(message.TerminalAction).ConfigureAwait(false);
                    break;
                case Message.UnionOneofCase.TunnelData:
                    if (Allowed(packet, HostPermission.Tunnel)) await session.WriteTunnelAsync(message.TunnelData, token).ConfigureAwait(false);
                    break;
                case Message.UnionOneofCase.ScreenshotRequest:
                    await connection.Host.SendAsync(new Message { ScreenshotResponse = HostScreenshot.Build(message.ScreenshotRequest) },
                        HostPermission.None, token).ConfigureAwait(false);
                    break;
                case Message.UnionOneofCase.Misc:
                    Misc misc = message.Misc;
                    // The viewer asks with RefreshVideoDisplay whenever the peer has more than one
                    // display, and on decoder errors.
                    if (misc.RefreshVideo || misc.UnionCase == Misc.UnionOneofCase.RefreshVideoDisplay) session.KeyFrameWanted = true;
                    else if (misc.AeroMarkerEvent != null && OnWindows) session.ApplyMarker(misc.AeroMarkerEvent);
                    else if (misc.RestartRemoteDevice && Allowed(packet, HostPermission.Restart) && OnWindows)
                        Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 0") { UseShellExecute = false, CreateNoWindow = true })?.Dispose();
                    else if (misc.ElevationRequest != null)
                    {
                        // The local user is asked first. A started elevated copy answers the viewer
                        // as it takes the host over
                        // (ManagedIncomingConnection.RequestLocalElevationAsync); any other outcome
                        // is answered here with its reason.
                        bool consent = OnWindows && await ManagedIncomingConnection.AskLocalUserForElevationAsync().ConfigureAwait(false);
                        if (!consent || !await connection.RequestLocalElevationAsync(false, token).ConfigureAwait(false))
                            await connection.Host.SendAsync(new Message
                            {
                                Misc = new Misc
                                {
                                    ElevationResponse = consent ? "Повышение прав не запущено: UAC отклонён или права уже повышены."
                                        : "Удалённый пользователь отклонил запрос."
                                }
                            }, HostPermission.None, token).ConfigureAwait(false);
                    }
                    else if (misc.SwitchDisplay != null) await session.ShowDisplayAsync(misc.SwitchDisplay.Display, token).ConfigureAwait(false);
                    else if (misc.ChangeResolution != null || misc.ChangeDisplayResolution?.Resolution != null)
                    {
                        int index = misc.ChangeDisplayResolution?.Display ?? session.Display;
                        Resolution size = misc.ChangeResolution ?? misc.ChangeDisplayResolution.Resolution;
                        HostDisplay target = HostDisplay.Enumerate().ElementAtOrDefault(index);
                        if (target != null && Allowed(packet, HostPermission.Keyboard))
                        {
                            if (target.TryResize(size.Width, size.Height)) session.Resized = true;
                            else WpfClientLog.Info("Display " + index + " refused " + size.Width + "x" + size.Height + ".");
                        }
                        await session.ShowDisplayAsync(index, token).ConfigureAwait(false);
                    }
                    else if (misc.Option != null && misc.Option.BlockInput != OptionMessage.Types.BoolOption.NotSet)
                    {
                        bool on = misc.Option.BlockInput == OptionMessage.Types.BoolOption.Yes;
                        bool done = Allowed(packet, HostPermission.BlockInput) && OnWindows && await HostInput.BlockAsync(on).ConfigureAwait(false);
                        if (done) session.InputBlocked = on;
                        await connection.Host.SendAsync(new Message
                        {
                            Misc = new Misc
                            {
                                BackNotification = new BackNotification
                                {
                                    BlockInputState = on ? (done ? BackNotification.Types.BlockInputState.BlkOnSucceeded : BackNotification.Types.BlockInputState.BlkOnFailed)
                                        : done ? BackNotification.Types.BlockInputState.BlkOffSucceeded : BackNotification.Types.BlockInputState.BlkOffFailed,
                                    Details = done ? "" : Allowed(packet, HostPermission.BlockInput) ? "Windows refused (the host may need elevation)." : "No permission of block input"
                                }
                            }
                        }, HostPermission.None, token).ConfigureAwait(false);
                    }
                    break;
            }
        }

        /// <summary>The job a file packet belongs to (0 for a plain directory read).</summary>
        private static int FileJobId(Message message)
        {
            FileAction action = message.FileAction;
            FileResponse response = message.FileResponse;
            return action?.Send?.Id ?? action?.Receive?.Id ?? action?.AllFiles?.Id ?? action?.RemoveFile?.Id ?? action?.RemoveDir?.Id
                ?? action?.Create?.Id ?? action?.Rename?.Id ?? action?.SendConfirm?.Id ?? action?.Cancel?.Id ?? response?.Dir?.Id
                ?? response?.Digest?.Id ?? response?.Block?.Id ?? response?.Done?.Id ?? response?.Error?.Id ?? 0;
        }

        private static Task RefuseFileAsync(ManagedIncomingConnection connection, int id, CancellationToken token)
            => connection.Host.SendAsync(new Message
            {
                FileResponse = new FileResponse { Error = new FileTransferError { Id = id, Error = "No permission of file transfer" } }
            }, HostPermission.None, token);

        /// <summary>
        /// Sends the host's clipboard text whenever another program changes it, while the Clipboard
        /// permission is on.
        /// </summary>
        private static async Task ShareClipboardAsync(ManagedIncomingConnection connection, Served session)
        {
            uint seen = HostInput.ClipboardSequence();
            try
            {
                while (true)
                {
                    await Task.Delay(500, connection.Lifetime).ConfigureAwait(false);
                    uint now = HostInput.ClipboardSequence();
                    if (now == seen || (connection.Permissions & HostPermission.Clipboard) == 0) continue;
                    seen = now;
                    string text = HostInput.ClipboardText();
                    // The viewer's own text, just applied here, is not sent back.
                    if (text == null || text == session.ClipboardText) continue;
                    session.ClipboardText = text;
                    MultiClipboards clipboards = ManagedClipboardReader.FromUnicodeText(text);
                    if (clipboards == null) continue;
                    try { await connection.Host.SendAsync(new Message { MultiClipboards = clipboards }, HostPermission.Clipboard, connection.Lifetime).ConfigureAwait(false); }
                    catch (UnauthorizedAccessException) { }
                }
            }
            catch (Exception error) when (error is OperationCanceledException || error is ObjectDisposedException || error is InvalidOperationException) { }
        }

        /// <summary>
        /// Captures, encodes and sends frames until the session ends; a deferred session sends
        /// none.
        /// </summary>
        private static async Task StreamAsync(ManagedIncomingConnection connection, Served session, bool camera)
        {
            CancellationToken token = connection.Lifetime;
            HostVideoEncoder encoder = null;
            ManagedWindowsCameraSource source = null;
            var clock = Stopwatch.StartNew();
            try
            {
                if (camera) source = ManagedWindowsCameraSource.OpenFirst();
                while (true)
                {
                    await Task.Delay(1000 / session.Fps, token).ConfigureAwait(false);
                    if (connection.DesktopVideoDeferred) continue;
                    byte[] pixels;
                    int width, height;
                    if (camera)
                    {
                        pixels = source.ReadFrame();
                        width = source.Width;
                        height = source.Height;
                    }
                    else
                    {
                        HostDisplay[] displays = HostDisplay.Enumerate();
                        HostDisplay display = displays.ElementAtOrDefault(session.Display) ?? displays.FirstOrDefault();
                        if (display == null || !HostDesktopStill.TryCopy(display, out pixels, out width, out height)) continue;
                        session.SetMarkerBounds(display.X, display.Y, width, height);
                        HostInput.CursorPosition(out int x, out int y);
                        session.Cursor.Observe(new HostCaptureObservation { PointerX = x, PointerY = y });
                    }
                    if (encoder == null || encoder.Width != (width & ~1) || encoder.Height != (height & ~1) || session.KeyFrameWanted)
                    {
                        session.KeyFrameWanted = false;
                        encoder?.Dispose();
                        encoder = new HostVideoEncoder(width & ~1, height & ~1, session.Fps, session.Bitrate(width & ~1, height & ~1));
                    }
                    EncodedVideoFrames frames = encoder.Encode(pixels, width * 4, clock.ElapsedMilliseconds);
                    if (frames.Frames.Count != 0)
                        await connection.Host.SendAsync(new Message { VideoFrame = new VideoFrame { H264S = frames, Display = camera ? 0 : session.Display } },
                            camera ? HostPermission.Camera : HostPermission.None, token).ConfigureAwait(false);
                }
            }
            catch (Exception error) when (error is OperationCanceledException || error is ObjectDisposedException) { }
            catch (Exception error) { WpfClientLog.Error("Incoming session video stopped.", error); }
            finally
            {
                encoder?.Dispose();
                source?.Dispose();
            }
        }

        /// <summary>
        /// The helpers one admitted session uses; disposed when the session ends.
        /// </summary>
        private sealed class Served : IDisposable
        {
            private readonly ManagedIncomingConnection connection;
            private readonly IncomingSessionWakeLockService wakeLock;
            private readonly ConcurrentDictionary<int, Process> terminals = new ConcurrentDictionary<int, Process>();

            internal Served(ManagedIncomingConnection connection)
            {
                this.connection = connection;
                Files = new HostIncomingFileOwner(async (message, token) =>
                {
                    // A send refused mid-job tells the controller which job ends; the file owner
                    // then drops it.
                    try { await connection.Host.SendAsync(message, HostPermission.File, token).ConfigureAwait(false); }
                    catch (UnauthorizedAccessException)
                    {
                        await RefuseFileAsync(connection, FileJobId(message), token).ConfigureAwait(false);
                        throw;
                    }
                });
                Cursor = new HostCursorPublisher(connection.Host, () => true);
                wakeLock = IncomingSessionWakeLockService.AcquireIfEnabled(connection.Runtime);
            }

            internal HostIncomingFileOwner Files { get; }
            internal HostCursorPublisher Cursor { get; }
            /// <summary>
            /// Typed object so that sessions without a desktop never load the overlay type.
            /// </summary>
            private object marker;
            private HostMarkerOverlay Pen => (HostMarkerOverlay)(marker ?? (marker = new HostMarkerOverlay()));
            internal void ApplyMarker(AeroMarkerEvent pen) => Pen.Apply(pen);
            internal void SetMarkerBounds(int x, int y, int width, int height) => Pen.SetCaptureBounds(x, y, width, height);
            internal HostAudioCapture Audio { get; set; }
            internal volatile bool KeyFrameWanted;
            /// <summary>
            /// The index in <see cref="HostDisplay.Enumerate"/> of the monitor shown; 0 (primary)
            /// until the viewer switches.
            /// </summary>
            internal volatile int Display;
            internal volatile bool InputBlocked, Resized;
            /// <summary>
            /// The viewer's image quality, its custom bitrate in kbit/s (0 for none) and its frame
            /// rate.
            /// </summary>
            internal volatile ImageQuality Quality;
            internal volatile int CustomQuality, Fps = FramesPerSecond;
            /// <summary>
            /// The clipboard text last sent or applied, so neither side's text comes back to it.
            /// </summary>
            internal volatile string ClipboardText;

            /// <summary>
            /// Shows the requested monitor and tells the viewer its geometry; a monitor the host
            /// lacks is answered with the number it has and sizes of -1, which the viewer reads as
            /// its catalog's length.
            /// </summary>
            internal Task ShowDisplayAsync(int requested, CancellationToken token)
            {
                HostDisplay[] displays = HostDisplay.Enumerate();
                var shown = new SwitchDisplay { Display = displays.Length, Width = -1, Height = -1 };
                if (requested >= 0 && requested < displays.Length)
                {
                    HostDisplay display = displays[requested];
                    shown = new SwitchDisplay
                    {
                        Display = requested, X = display.X, Y = display.Y, Width = display.Width, Height = display.Height,
                        OriginalResolution = display.Registered(), Resolutions = new SupportedResolutions { Resolutions = { display.Modes() } }
                    };
                    Display = requested;
                    KeyFrameWanted = true;
                }
                return connection.Host.SendAsync(new Message { Misc = new Misc { SwitchDisplay = shown } }, HostPermission.None, token);
            }

            /// <summary>
            /// Takes the viewer's sound switch, and the quality and frame rate it chose (a custom
            /// quality comes shifted left by 8 bits); the next frame starts a new encoder with them.
            /// </summary>
            internal void Follow(OptionMessage option)
            {
                if (option.DisableAudio != OptionMessage.Types.BoolOption.NotSet && Audio != null)
                    Audio.Muted = option.DisableAudio == OptionMessage.Types.BoolOption.Yes;
                if (option.ImageQuality == ImageQuality.NotSet && option.CustomImageQuality <= 0 && option.CustomFps <= 0) return;
                if (option.ImageQuality != ImageQuality.NotSet) { Quality = option.ImageQuality; CustomQuality = 0; }
                if (option.CustomImageQuality > 0) CustomQuality = option.CustomImageQuality >> 8;
                if (option.CustomFps > 0) Fps = option.CustomFps;
                KeyFrameWanted = true;
            }

            /// <summary>
            /// Bits a second: the custom kbit/s the viewer's dialog names, else 2 a pixel, doubled
            /// for Best and halved for Low.
            /// </summary>
            internal int Bitrate(int width, int height)
                => CustomQuality != 0 ? CustomQuality * 1000 : width * height * (Quality == ImageQuality.Best ? 4 : Quality == ImageQuality.Low ? 1 : 2);
            private TcpClient tunnel;

            /// <summary>
            /// A port-forward session reaches this machine's RDP port on loopback; the link closes
            /// with the socket.
            /// </summary>
            internal async Task OpenTunnelAsync(PortForward forward)
            {
                try
                {
                    if (!string.Equals(forward.Host, "RDP", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Only RDP is forwarded.");
                    tunnel = new TcpClient { NoDelay = true };
                    await tunnel.ConnectAsync(IPAddress.Loopback, RdpPort()).ConfigureAwait(false);
                }
                catch (Exception error) when (error is SocketException || error is InvalidOperationException)
                {
                    WpfClientLog.Info("Incoming tunnel refused: " + error.Message);
                    connection.Close();
                    return;
                }
                _ = Task.Run(async () =>
                {
                    byte[] buffer = new byte[65536];
                    try
                    {
                        int read;
                        while ((read = await tunnel.GetStream().ReadAsync(buffer, 0, buffer.Length, connection.Lifetime).ConfigureAwait(false)) > 0)
                            await connection.Host.SendAsync(new Message { TunnelData = ByteString.CopyFrom(buffer, 0, read) }, HostPermission.Tunnel,
                                connection.Lifetime).ConfigureAwait(false);
                    }
                    catch (Exception error) when (error is IOException || error is ObjectDisposedException || error is OperationCanceledException
                        || error is UnauthorizedAccessException || error is InvalidOperationException) { }
                    connection.Close();
                });
            }

            internal Task WriteTunnelAsync(ByteString data, CancellationToken token)
                => tunnel?.Connected == true ? tunnel.GetStream().WriteAsync(data.ToByteArray(), 0, data.Length, token) : Task.CompletedTask;

            /// <summary>
            /// A terminal is the platform's command interpreter with redirected streams.
            /// </summary>
            internal async Task TerminalAsync(TerminalAction action)
            {
                switch (action.UnionCase)
                {
                    case TerminalAction.UnionOneofCase.Open:
                        int id = action.Open.TerminalId;
                        var opened = new TerminalOpened { TerminalId = id };
                        try
                        {
                            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("ComSpec") ?? (OnWindows ? "cmd.exe" : "/bin/sh"))
                            {
                                // Code page 65001 makes the console read and write UTF-8, which the
                                // viewer sends and decodes.
                                Arguments = OnWindows ? "/K chcp 65001 >nul" : "",
                                UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true,
                                RedirectStandardOutput = true, RedirectStandardError = true,
                                WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                            };
                            Process process = Process.Start(start);
                            terminals[id] = process;
                            opened.Success = true;
                            opened.Pid = (uint)process.Id;
                            await SendTerminalAsync(new TerminalResponse { Opened = opened }).ConfigureAwait(false);
                            Task output = PumpAsync(id, process.StandardOutput.BaseStream), errors = PumpAsync(id, process.StandardError.BaseStream);
                            _ = Task.Run(async () =>
                            {
                                await Task.WhenAll(output, errors).ConfigureAwait(false);
                                process.WaitForExit();
                                if (terminals.TryRemove(id, out _))
                                    await SendTerminalAsync(new TerminalResponse { Closed = new TerminalClosed { TerminalId = id, ExitCode = process.ExitCode } }).ConfigureAwait(false);
                                process.Dispose();
                            });
                        }
                        catch (Exception error) when (error is System.ComponentModel.Win32Exception || error is InvalidOperationException)
                        {
                            opened.Message = error.Message;
                            await SendTerminalAsync(new TerminalResponse { Opened = opened }).ConfigureAwait(false);
                        }
                        break;
                    case TerminalAction.UnionOneofCase.Data:
                        if (terminals.TryGetValue(action.Data.TerminalId, out Process input))
                        {
                            Stream stdin = input.StandardInput.BaseStream;
                            action.Data.Data.WriteTo(stdin);
                            await stdin.FlushAsync().ConfigureAwait(false);
                        }
                        break;
                    case TerminalAction.UnionOneofCase.Close:
                        if (terminals.TryGetValue(action.Close.TerminalId, out Process closing)) Stop(closing);
                        break;
                }
            }

            private async Task PumpAsync(int id, Stream stream)
            {
                byte[] buffer = new byte[16384];
                try
                {
                    int read;
                    while ((read = await stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                        await SendTerminalAsync(new TerminalResponse
                        {
                            Data = new TerminalData { TerminalId = id, Data = ByteString.CopyFrom(buffer, 0, read) }
                        }).ConfigureAwait(false);
                }
                catch (Exception error) when (error is IOException || error is ObjectDisposedException || error is OperationCanceledException
                    || error is UnauthorizedAccessException || error is InvalidOperationException) { }
            }

            private Task SendTerminalAsync(TerminalResponse response)
                => connection.Host.SendAsync(new Message { TerminalResponse = response }, HostPermission.Terminal, connection.Lifetime);

            private static void Stop(Process process)
            {
                try { if (!process.HasExited) process.Kill(); }
                catch (Exception error) when (error is InvalidOperationException || error is System.ComponentModel.Win32Exception) { }
            }

            public void Dispose()
            {
                foreach (Process process in terminals.Values) Stop(process);
                if (InputBlocked) HostInput.BlockAsync(false);
                if (Resized) HostDisplay.RestoreSizes();
                tunnel?.Dispose();
                Files.Dispose();
                (marker as IDisposable)?.Dispose();
                wakeLock.Dispose();
            }
        }
    }
}
