/*
 * Keeps admitted requests and a refresh from overlapping, using one lock and a count of admitted
 * requests. TryAdmit counts a request in and returns a handle whose disposal counts it out. Begin
 * or RunWhenDrained closes admission and starts the refresh once the count is zero, and End must
 * follow to reopen admission. Begin waits on the calling thread, while RunWhenDrained either runs
 * the refresh inline or leaves it for the last departing request to start on the thread pool.
 */
namespace ZenviVia.Services;

/// <summary>
/// Keeps request admission and a shadow refresh mutually exclusive so no admitted request runs while a
/// refresh is in progress.
/// </summary>
internal sealed class StartupShadowReadiness
{
    private readonly object _sync = new();
    private int _admittedRequests;
    private bool _blockingNewRequests;
    private bool _refreshing;
    private Action? _deferredRefresh;

    internal bool EnableDuringTestStartup { get; set; }

    internal bool IsRefreshing
    {
        get
        {
            lock (_sync)
            {
                return _refreshing;
            }
        }
    }

    internal bool IsBlockingNewRequests
    {
        get
        {
            lock (_sync)
            {
                return _blockingNewRequests;
            }
        }
    }

    internal bool TryAdmit(out IDisposable? admission)
    {
        lock (_sync)
        {
            if (_blockingNewRequests)
            {
                admission = null;
                return false;
            }
            _admittedRequests++;
        }
        admission = new RequestAdmission(this);
        return true;
    }

    internal void Begin()
    {
        lock (_sync)
        {
            _blockingNewRequests = true;
            // Monitor.Wait releases the lock while waiting, which lets ReleaseAdmission decrement
            // the count and pulse. The loop rechecks the count after each wake-up.
            while (_admittedRequests != 0)
                Monitor.Wait(_sync);
            _refreshing = true;
        }
    }

    internal void RunWhenDrained(Action refresh)
    {
        ArgumentNullException.ThrowIfNull(refresh);
        lock (_sync)
        {
            _blockingNewRequests = true;
            if (_admittedRequests != 0)
            {
                // Only one deferred refresh may wait. A second call made while requests are still
                // admitted throws instead of replacing the first.
                if (_deferredRefresh is not null)
                    throw new InvalidOperationException("A shadow refresh is already waiting for admitted requests.");

                _deferredRefresh = refresh;
                return;
            }
            _refreshing = true;
        }

        refresh();
    }

    internal void End()
    {
        lock (_sync)
        {
            _refreshing = false;
            _blockingNewRequests = false;
            // A refresh still waiting for requests to drain is discarded here, and admission
            // reopens.
            _deferredRefresh = null;
            Monitor.PulseAll(_sync);
        }
    }

    private void ReleaseAdmission()
    {
        Action? refresh = null;
        lock (_sync)
        {
            _admittedRequests--;
            if (_admittedRequests == 0)
            {
                refresh = _deferredRefresh;
                _deferredRefresh = null;
                if (refresh is not null)
                    _refreshing = true;
                Monitor.PulseAll(_sync);
            }
        }

        // The refresh runs outside the lock and off the disposing request's thread.
        if (refresh is not null)
            Task.Run(refresh);
    }

    private sealed class RequestAdmission : IDisposable
    {
        private StartupShadowReadiness? _owner;

        public RequestAdmission(StartupShadowReadiness owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            // Exchange makes repeated Dispose calls release the admission only once.
            Interlocked.Exchange(ref _owner, null)?.ReleaseAdmission();
        }
    }
}
