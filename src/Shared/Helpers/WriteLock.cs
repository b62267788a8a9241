/*
 * Disposable wrappers that hold a ReaderWriterLockSlim for the span of a using block. The
 * constructor enters write or read mode and Dispose leaves it, so creation and disposal must
 * happen on the same thread.
 */
using System;
using System.Threading;

namespace ApplicationUpdater.Shared.Helpers
{
    public class WriteLock : IDisposable
    {
        private readonly ReaderWriterLockSlim _lock;

        public WriteLock(ReaderWriterLockSlim @lock)
        {
            _lock = @lock;
            // Blocks until no reader or writer holds the lock.
            _lock.EnterWriteLock();
        }

        public void Dispose()
        {
            _lock.ExitWriteLock();
        }
    }

    public class ReadLock : IDisposable
    {
        private readonly ReaderWriterLockSlim _lock;

        public ReadLock(ReaderWriterLockSlim @lock)
        {
            _lock = @lock;
            _lock.EnterReadLock();
        }

        public void Dispose()
        {
            _lock.ExitReadLock();
        }
    }
}
