using Xunit;

// The tests drive timers, pollers and the shared poller scope (SOLNOTECPolling.ambient): one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
