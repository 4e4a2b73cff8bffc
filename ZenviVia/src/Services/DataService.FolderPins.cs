namespace ZenviVia.Services;

public partial class DataService
{
    // The pins this thread holds open, one per DataService instance; PinOnThisThread finds this
    // instance's entry.
    [ThreadStatic] private static List<ThreadPinState>? t_pins;

    /// <summary>One thread's open pin on one DataService: the folder generation it pinned and how
    /// many nested operations are using it.</summary>
    private sealed class ThreadPinState(DataService owner, long generation)
    {
        public DataService Owner { get; } = owner;
        public long Generation { get; } = generation;
        public int Depth { get; set; }
    }

    /// <summary>Ends one pinned operation when disposed; a second Dispose does nothing, so the
    /// release lands exactly once.</summary>
    private sealed class FolderPin(DataService owner) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0) owner.ReleaseFolderPin();
        }
    }
}
