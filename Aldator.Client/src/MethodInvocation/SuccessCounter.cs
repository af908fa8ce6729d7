using System;
using System.Text;
using System.Threading;

namespace Aldator.Client.MethodInvocation
{
    // Counts the outcomes of an invoke's evaluations and collects the failures' messages.
    internal class SuccessCounter
    {
        private int _successCount;
        private int _failureCount;
        private readonly StringBuilder _exceptions = new StringBuilder();

        public int SuccessCount => _successCount;
        public int FailureCount => _failureCount;

        public string ExceptionContent
        {
            get
            {
                lock (_exceptions)
                {
                    return _exceptions.ToString();
                }
            }
        }

        public int IncrementSuccessCount() => Interlocked.Increment(ref _successCount);

        public void IncrementFailCount(Exception ex)
        {
            Interlocked.Increment(ref _failureCount);
            lock (_exceptions)
            {
                if (_exceptions.Length > 0)
                {
                    _exceptions.Append('\n');
                }
                _exceptions.Append(ex.ToString());
            }
        }
    }
}
