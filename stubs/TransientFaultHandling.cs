// Stand-in for Microsoft.Practices.TransientFaultHandling (the Enterprise Library retry block),
// which no package registry serves: only the members that the job runner calls.
using System;
using System.Threading;

namespace Microsoft.Practices.TransientFaultHandling
{
    public interface ITransientErrorDetectionStrategy
    {
        bool IsTransient(Exception ex);
    }

    public abstract class RetryStrategy
    {
        public abstract int RetryCount { get; }
        public abstract TimeSpan Interval { get; }
    }

    public class FixedInterval : RetryStrategy
    {
        private readonly int _retryCount;
        private readonly TimeSpan _interval;

        public FixedInterval(int retryCount, TimeSpan retryInterval)
        {
            _retryCount = retryCount;
            _interval = retryInterval;
        }

        public override int RetryCount => _retryCount;
        public override TimeSpan Interval => _interval;
    }

    public class RetryPolicy<T> where T : ITransientErrorDetectionStrategy, new()
    {
        private readonly RetryStrategy _strategy;
        private readonly T _detection = new T();

        public RetryPolicy(RetryStrategy retryStrategy)
        {
            _strategy = retryStrategy;
        }

        public TResult ExecuteAction<TResult>(Func<TResult> func)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return func();
                }
                catch (Exception ex) when (attempt < _strategy.RetryCount && _detection.IsTransient(ex))
                {
                    // This stub sleeps the full interval before every retry, the first included,
                    // whereas the library's FixedInterval by default makes its first retry at
                    // once.
                    Thread.Sleep(_strategy.Interval);
                }
            }
        }

        public void ExecuteAction(Action action)
        {
            ExecuteAction(() => { action(); return true; });
        }
    }
}
