using GarteVia.Core.Engine;

namespace GarteVia.Platform.Engine;

/// <summary>
/// One engine run at a time on the whole machine: the GUI, the command line and a second window
/// all take the same named mutex.
/// </summary>
/// <remarks>
/// A mutex belongs to the thread that took it, and a run awaits between taking and releasing it,
/// so each hold gets a thread of its own that takes the mutex and gives it back when told. That
/// also keeps two runs in one process apart, where a mutex taken twice by one thread would let both
/// through.
/// </remarks>
public sealed class EngineLock : IEngineLock
{
    private const string Name = @"Global\GarteVia.Engine";

    public IDisposable? TryAcquire()
    {
        var hold = new Hold();
        return hold.Taken ? hold : null;
    }

    private sealed class Hold : IDisposable
    {
        private readonly ManualResetEventSlim _release = new();

        public Hold()
        {
            var answer = new TaskCompletionSource<bool>();
            var thread = new Thread(() =>
            {
                using var mutex = new Mutex(false, Name);
                bool taken;
                try { taken = mutex.WaitOne(0); }
                // A run that died holding it left nothing half done that the journal can't tell.
                catch (AbandonedMutexException) { taken = true; }
                answer.SetResult(taken);
                if (!taken) return;
                _release.Wait();
                mutex.ReleaseMutex();
            }) { IsBackground = true, Name = "Engine lock" };
            thread.Start();
            Taken = answer.Task.GetAwaiter().GetResult();
        }

        public bool Taken { get; }

        public void Dispose() => _release.Set();
    }
}
