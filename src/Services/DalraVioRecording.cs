/*
 * Records outgoing video to files through a native recording library, one native handle per
 * DalraVioRecording instance. Start creates the handle under a unique file prefix, Submit forwards
 * packets to it, and Check polls for failures, then disposes the recorder and reports the error.
 * Dispose detaches the handle and finishes it on a background task. Static sets track live
 * recorders and those tasks so DrainForShutdown can stop everything and wait. Locks are always
 * taken as the instance lock first, then the static lock, never the reverse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DalraVio.Client.Wpf.Services
{
    internal sealed class DalraVioRecording : IDisposable
    {
        /// <summary>
        /// Native packet layout passed by reference to the library; field order and Pack = 8 must
        /// match the native side, and with 8-byte pointers the struct is 64 bytes, matching the
        /// Size value set in Submit.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        private struct Packet
        {
            public uint Size;
            public uint Abi;
            public uint Codec;
            public uint Display;
            public uint Width;
            public uint Height;
            public uint Flags;
            public uint Reserved;
            public long Pts;
            public IntPtr Data;
            public UIntPtr Length;
            public ulong Epoch;
        }

        [DllImport("dalravio.dll", CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Unicode)]
        private static extern int dalravio_recording_create(
            string prefix, uint length, out IntPtr handle);
        [DllImport("dalravio.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_recording_submit(
            IntPtr handle, ref Packet packet);
        [DllImport("dalravio.dll", CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Unicode)]
        private static extern int dalravio_recording_status(
            IntPtr handle, StringBuilder error, uint capacity);
        [DllImport("dalravio.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_recording_stop(IntPtr handle);
        [DllImport("dalravio.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_recording_destroy(IntPtr handle);

        private readonly object _sync = new object();
        /// <summary>
        /// Guards both ActiveRecorders and Pending; it is only ever taken alone or nested inside an
        /// instance's _sync.
        /// </summary>
        private static readonly object PendingSync = new object();
        private static readonly HashSet<DalraVioRecording> ActiveRecorders =
            new HashSet<DalraVioRecording>();
        /// <summary>
        /// Background shutdown tasks started by Dispose; completed ones are pruned on each new
        /// Dispose, and DrainForShutdown waits on whatever remains.
        /// </summary>
        private static readonly List<Task> Pending = new List<Task>();
        private IntPtr _handle;
        /// <summary>
        /// Set by Submit when a packet is rejected or the call throws; it blocks further submits
        /// and is turned into an error report by Check.
        /// </summary>
        private string _submitError;
        private Action<string> _onError;

        public bool Active { get { lock (_sync) { return _handle != IntPtr.Zero; } } }

        public void Start(string folder, Action<string> onError)
        {
            lock (_sync)
            {
                // Calling Start on an already active recorder does nothing, so it is safe to call
                // repeatedly.
                if (_handle != IntPtr.Zero)
                {
                    return;
                }
                if (string.IsNullOrWhiteSpace(folder) || !Path.IsPathRooted(folder))
                {
                    throw new IOException("Не задана абсолютная папка записи.");
                }
                // The local time to the millisecond plus a 32-hex-digit GUID keep prefixes from
                // colliding, even for recorders started in the same millisecond.
                string prefix = Path.Combine(folder,
                    "outgoing_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + "_" +
                    Guid.NewGuid().ToString("N"));
                if (dalravio_recording_create(prefix, (uint)prefix.Length, out _handle) != 0)
                {
                    throw new IOException("Не удалось создать C#-обработчик записи.");
                }
                // The callback and error state are reset only after the native handle exists, so a
                // failed create leaves the previous state untouched.
                _onError = onError;
                _submitError = null;
                lock (PendingSync) { ActiveRecorders.Add(this); }
            }
        }

        public void Submit(ref DalraVioSessionBridge.ExternalVideoPacketV1 input,
            uint width, uint height, ulong epoch)
        {
            lock (_sync)
            {
                // Packets are dropped while inactive, after a submit error, or when input flag bit
                // 0x4 is clear; only bit 0x01 of the flags is passed on.
                if (_handle == IntPtr.Zero || (input.Flags & 0x4u) == 0 || _submitError != null)
                {
                    return;
                }
                Packet packet = new Packet
                {
                    Size = 64, Abi = 1, Codec = input.Codec, Display = input.Display,
                    Width = width, Height = height,
                    Flags = input.Flags & 0x01u, Pts = input.Pts,
                    Data = input.Data, Length = input.Length, Epoch = epoch
                };
                // The native call runs inside _sync, so Dispose cannot clear and stop the handle
                // while a submit is in progress.
                try
                {
                    int result = dalravio_recording_submit(_handle, ref packet);
                    if (result != 0)
                    {
                        _submitError = "Запись остановлена: пакет не принят (" + result + ").";
                    }
                }
                catch (Exception exception)
                {
                    _submitError = "Запись остановлена: " + exception.Message;
                }
            }
        }

        public void Check()
        {
            string error = null;
            Action<string> callback = null;
            lock (_sync)
            {
                if (_handle == IntPtr.Zero)
                {
                    return;
                }
                StringBuilder detail = new StringBuilder(2048);
                // An error is raised when the native status returns 5 or a submit has failed;
                // native detail text takes precedence over the submit message.
                if (dalravio_recording_status(_handle, detail, 2048) == 5 || _submitError != null)
                {
                    error = detail.Length > 0 ? detail.ToString() : _submitError;
                    callback = _onError;
                    // Clearing _onError before Dispose means Dispose captures a null callback, so
                    // its background task cannot report a second time.
                    _onError = null;
                }
            }
            if (error != null)
            {
                // Dispose and Notify run outside _sync so the callback cannot deadlock against
                // this recorder's lock.
                Dispose();
                Notify(callback, error);
            }
        }

        public void Dispose()
        {
            IntPtr handle;
            Action<string> callback;
            lock (_sync)
            {
                // Swapping the handle to zero under the lock makes Dispose run its shutdown only
                // once; later calls see zero and return.
                handle = _handle;
                _handle = IntPtr.Zero;
                callback = _onError;
                lock (PendingSync) { ActiveRecorders.Remove(this); }
            }
            if (handle == IntPtr.Zero)
            {
                return;
            }
            dalravio_recording_stop(handle);
            // After stop, the task reads status and calls destroy, retrying every 25 ms while
            // destroy returns 6. A status of 5 captures detail text, which is reported through the
            // callback when the loop ends.
            Task task = Task.Run(delegate
            {
                string error = null;
                try
                {
                    while (true)
                    {
                        StringBuilder detail = new StringBuilder(2048);
                        if (dalravio_recording_status(handle, detail, 2048) == 5)
                        {
                            error = detail.ToString();
                        }
                        if (dalravio_recording_destroy(handle) != 6)
                        {
                            break;
                        }
                        Thread.Sleep(25);
                    }
                    if (!string.IsNullOrEmpty(error)) { Notify(callback, error); }
                }
                catch (Exception exception)
                {
                    Notify(callback, "Ошибка завершения записи: " + exception.Message);
                }
            });
            lock (PendingSync)
            {
                // Completed tasks are pruned here, so the list grows only with shutdowns still
                // running.
                Pending.RemoveAll(delegate(Task candidate) { return candidate.IsCompleted; });
                Pending.Add(task);
            }
        }

        public static bool DrainForShutdown()
        {
            DalraVioRecording[] active;
            Task[] tasks;
            lock (PendingSync)
            {
                // Recorders are copied under the static lock and disposed after releasing it,
                // because Dispose takes _sync and then PendingSync.
                active = new DalraVioRecording[ActiveRecorders.Count];
                ActiveRecorders.CopyTo(active);
            }
            foreach (DalraVioRecording recording in active) { recording.Dispose(); }
            lock (PendingSync) { tasks = Pending.ToArray(); }
            try
            {
                // Returns true only if every pending shutdown finishes within 10 seconds, and
                // false on timeout or when WaitAll throws an AggregateException.
                return Task.WaitAll(tasks, TimeSpan.FromSeconds(10));
            }
            catch (AggregateException)
            {
                return false;
            }
        }

        /// <summary>
        /// Exceptions thrown by the callback are logged by type name only and swallowed, so a
        /// failing handler cannot break Check or the shutdown task.
        /// </summary>
        private static void Notify(Action<string> callback, string message)
        {
            try
            {
                if (callback != null)
                {
                    callback(message);
                }
            }
            catch (Exception exception)
            {
                WpfClientLog.Info("Recording error notification failed: " +
                    exception.GetType().Name);
            }
        }
    }
}
