using System;
using System.Diagnostics;

namespace DalraVio.Session
{
    /// <summary>
    /// Writes the stages of one connection step, with their durations, to a log sink.
    /// </summary>
    internal sealed class SessionStageTrace
    {
        private readonly string name;
        private readonly Action<string> sink;
        private readonly Stopwatch total = Stopwatch.StartNew();
        private readonly object gate = new object();
        private string stage;
        private long stageStart;

        internal SessionStageTrace(string name, Action<string> sink)
        {
            this.name = name;
            this.sink = sink;
        }

        internal void Begin(string value)
        {
            lock (gate) { stage = value; stageStart = total.ElapsedMilliseconds; }
        }

        internal void Complete()
        {
            lock (gate)
            {
                if (stage == null) return;
                Write("stage=" + stage + " ms=" + (total.ElapsedMilliseconds - stageStart));
                stage = null;
            }
        }

        internal void Mark(string value)
        {
            lock (gate) Write("mark=" + value);
        }

        internal void Fail(Exception error, string detail = null)
        {
            lock (gate)
            {
                Write("failed stage=" + (stage ?? "-") + " error=" + (error == null ? "-" : error.GetType().Name + ": " + error.Message) +
                    (detail == null ? string.Empty : " detail=" + detail));
                stage = null;
            }
        }

        private void Write(string text) => sink(name + " " + text + " total_ms=" + total.ElapsedMilliseconds);
    }
}
