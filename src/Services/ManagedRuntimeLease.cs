/*
 * Reference-counts one process-wide ManagedRuntimeProfile: the first AcquireAsync opens it, later
 * ones reuse it, and the ReleaseAsync that brings the count to zero stops it. A static single-slot
 * semaphore serializes every change to the shared profile and the count. A lease releases at most
 * once, because it clears its own profile first, and ReleaseSharedForElevatedTakeover can stop the
 * shared profile and reset the count while leases are still held.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DalraVio.Client.Wpf.Services
{
    internal sealed class ManagedRuntimeLease : IDisposable
    {
        private static readonly SemaphoreSlim Mutation =
            new SemaphoreSlim(1, 1);
        private static ManagedRuntimeProfile shared;
        private static int references;
        private ManagedRuntimeProfile profile;

        private ManagedRuntimeLease(ManagedRuntimeProfile value)
        {
            profile = value;
        }

        internal ManagedRuntimeProfile Profile
        {
            get
            {
                return profile ?? throw new ObjectDisposedException(
                    "ManagedRuntimeLease");
            }
        }

        internal static async Task<ManagedRuntimeLease> AcquireAsync()
        {
            DalraVio.Session.SessionStageTrace trace =
                ConnectionStageJournal.Create("runtime-lease");
            trace.Begin("lease-lock");
            await Mutation.WaitAsync().ConfigureAwait(false);
            trace.Complete();
            try
            {
                if (shared == null)
                {
                    trace.Begin("profile-open");
                    shared = await ManagedRuntimeProfile.OpenAsync()
                        .ConfigureAwait(false);
                    trace.Complete();
                }
                // Refuses rather than let the count wrap past int.MaxValue.
                if (references == int.MaxValue)
                {
                    throw new InvalidOperationException(
                        "Managed runtime lease count exhausted.");
                }
                references++;
                return new ManagedRuntimeLease(shared);
            }
            catch (Exception ex)
            {
                trace.Fail(ex);
                // If nothing holds a lease yet, a profile opened during this failed call is
                // stopped and cleared so no unowned profile keeps running.
                if (references == 0 && shared != null)
                {
                    await shared.StopAsync().ConfigureAwait(false);
                    shared = null;
                }
                throw;
            }
            finally
            {
                Mutation.Release();
            }
        }

        internal async Task ReleaseAsync()
        {
            ManagedRuntimeProfile value = profile;
            if (value == null)
            {
                return;
            }
            profile = null;
            await Mutation.WaitAsync().ConfigureAwait(false);
            try
            {
                // A lease taken before a forced takeover points at a profile that is no longer
                // shared, so its release leaves the count and the current profile alone.
                if (shared == null || references <= 0
                    || !object.ReferenceEquals(value, shared))
                {
                    return;
                }
                references--;
                if (references == 0)
                {
                    // Cleared before stopping so the next acquire opens a fresh profile even if
                    // stopping throws.
                    shared = null;
                    await value.StopAsync().ConfigureAwait(false);
                }
            }
            finally
            {
                Mutation.Release();
            }
        }

        /// <summary>
        /// Blocks the calling thread and drops all references at once; leases still held will find
        /// a mismatched profile on release and do nothing.
        /// </summary>
        internal static void ReleaseSharedForElevatedTakeover()
        {
            Mutation.Wait();
            try
            {
                ManagedRuntimeProfile value = shared;
                shared = null;
                references = 0;
                if (value != null)
                {
                    value.StopAsync().GetAwaiter().GetResult();
                }
            }
            finally
            {
                Mutation.Release();
            }
        }

        public void Dispose()
        {
            // Blocks on the same release path, so disposing after ReleaseAsync does nothing more.
            ReleaseAsync().GetAwaiter().GetResult();
        }
    }
}
