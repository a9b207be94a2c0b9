using Xunit;

// The tests drive timers, pollers and the shared poller scope (SOLNOTECPolling.ambient): one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    static class Wait
    {
        /// <summary>True once done holds; false when ms pass first.</summary>
        public static bool Until(System.Func<bool> done, int ms = 3000)
        {
            var end = System.DateTime.UtcNow.AddMilliseconds(ms);
            while (!done() && System.DateTime.UtcNow < end) System.Threading.Thread.Sleep(10);
            return done();
        }
    }
}
