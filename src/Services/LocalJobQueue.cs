using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DalraVio.Client.Wpf.Services;

/// <summary>
/// Runs file-manager work on the thread pool: the items of one job id one after another, different
/// jobs side by side. Cancel drops a job's waiting items and tells its running item through the
/// token; Reset does that for every job, and Close also refuses all later work.
/// </summary>
internal abstract class LocalJobQueue
{
    private readonly object sync = new object();
    private readonly Dictionary<int, Lane> lanes = new Dictionary<int, Lane>();
    private bool closed;

    private sealed class Lane
    {
        internal readonly CancellationTokenSource Cancellation = new CancellationTokenSource();
        internal Task Tail = Task.CompletedTask;
        internal int Pending;
    }

    /// <summary>False once closed or for job id 0; work that throws is logged.</summary>
    protected bool Enqueue(int jobId, Action<CancellationToken> work)
    {
        lock (sync)
        {
            if (closed || jobId == 0) return false;
            if (!lanes.TryGetValue(jobId, out Lane? lane)) lanes.Add(jobId, lane = new Lane());
            lane.Pending++;
            lane.Tail = lane.Tail.ContinueWith(_ => Run(jobId, lane, work), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
            return true;
        }
    }

    private void Run(int jobId, Lane lane, Action<CancellationToken> work)
    {
        try { if (!lane.Cancellation.IsCancellationRequested) work(lane.Cancellation.Token); }
        catch (Exception ex) { WpfClientLog.Error("WPF local file job " + jobId + " failed.", ex); }
        finally
        {
            // Work queued from inside a completion keeps the lane alive.
            lock (sync) if (--lane.Pending == 0 && lanes.TryGetValue(jobId, out Lane? current) && current == lane) lanes.Remove(jobId);
        }
    }

    internal void Cancel(int jobId)
    {
        lock (sync) if (lanes.TryGetValue(jobId, out Lane? lane)) { lanes.Remove(jobId); lane.Cancellation.Cancel(); }
    }

    internal void Reset()
    {
        lock (sync) { foreach (Lane lane in lanes.Values) lane.Cancellation.Cancel(); lanes.Clear(); }
    }

    internal void Close()
    {
        lock (sync) closed = true;
        Reset();
    }
}
