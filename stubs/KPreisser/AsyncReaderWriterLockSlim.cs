// Stand-in for KPreisser.AsyncReaderWriterLockSlim: hands on to Nito.AsyncEx's
// AsyncReaderWriterLock, whose locks may be released from any thread.
using System;
using Nito.AsyncEx;

namespace KPreisser
{
    public class AsyncReaderWriterLockSlim
    {
        internal readonly AsyncReaderWriterLock Lock = new AsyncReaderWriterLock();
    }

    public static class AsyncReaderWriterLockSlimExtension
    {
        public interface IDisposableLock : IDisposable
        {
        }

        /// <summary>
        /// Blocks until the shared lock is granted.
        /// </summary>
        public static IDisposableLock GetReadLock(this AsyncReaderWriterLockSlim rwLock)
        {
            return new Held(rwLock.Lock.ReaderLock());
        }

        /// <summary>
        /// Blocks until the exclusive lock is granted.
        /// </summary>
        public static IDisposableLock GetWriteLock(this AsyncReaderWriterLockSlim rwLock)
        {
            return new Held(rwLock.Lock.WriterLock());
        }

        private sealed class Held : IDisposableLock
        {
            private IDisposable _key;

            internal Held(IDisposable key)
            {
                _key = key;
            }

            public void Dispose()
            {
                System.Threading.Interlocked.Exchange(ref _key, null)?.Dispose();
            }
        }
    }
}
