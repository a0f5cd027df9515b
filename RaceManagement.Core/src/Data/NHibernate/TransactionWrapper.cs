/*
 * Brackets a transaction, created by the supplied delegate, with a process-wide DbLock. Begin
 * takes the lock first, unless the lock type is None, and then starts the inner transaction.
 * Commit, Rollback, their async forms and Dispose each end or dispose the inner transaction and
 * release the lock in a finally block. Begin must come first: until then the status properties
 * report false and the other members have no transaction to call.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using NHibernate;
using NHibernate.Transaction;
using ObriNo.Core.Data;

namespace RaceManagement.Core.Data.NHibernate
{
    /// <summary>
    /// A transaction that holds the process-wide database lock of the given type from Begin until
    /// it is committed, rolled back or disposed, so that writers to a SQLite file do not collide.
    /// The caller's method, file and line are kept to tell transactions apart.
    /// </summary>
    public class TransactionWrapper : ITransaction
    {
        /// <summary>
        /// How long Begin waits for the lock before going on without it.
        /// </summary>
        private static readonly TimeSpan LockWait = TimeSpan.FromSeconds(30);

        private readonly Func<ITransaction> _beginTransaction;
        private readonly DbLockType _lockType;
        private ITransaction _transaction;
        /// <summary>
        /// This is true only while this instance owns the lock. It stays false after a timed-out
        /// wait or a recursion, so ReleaseLock never releases a lock taken elsewhere.
        /// </summary>
        private bool _lockHeld;

        public TransactionWrapper(
            Func<ITransaction> beginTransaction,
            string callerMethod,
            string callerPath,
            int lineNumber,
            DbLockType lockType,
            string[] additionalInfo)
        {
            _beginTransaction = beginTransaction;
            _lockType = lockType;
            CallerMethod = callerMethod;
            CallerPath = callerPath;
            LineNumber = lineNumber;
            // A null array becomes empty, so ToString can join it without a check.
            AdditionalInfo = additionalInfo ?? new string[0];
        }

        public string CallerMethod { get; }
        public string CallerPath { get; }
        public int LineNumber { get; }
        public string[] AdditionalInfo { get; }

        public bool IsActive => _transaction != null && _transaction.IsActive;
        public bool WasRolledBack => _transaction != null && _transaction.WasRolledBack;
        public bool WasCommitted => _transaction != null && _transaction.WasCommitted;

        public void Begin()
        {
            Begin(IsolationLevel.Unspecified);
        }

        public void Begin(IsolationLevel isolationLevel)
        {
            // The !_lockHeld test stops a second Begin on the same instance from acquiring the
            // lock twice.
            if (_lockType != DbLockType.None && !_lockHeld)
            {
                try
                {
                    // On timeout TryGetLock returns false and _lockHeld stays false; the
                    // transaction still starts.
                    _lockHeld = DbLock.TryGetLock(_lockType, LockWait);
                }
                catch (LockRecursionException)
                {
                    // The thread already holds the lock through an outer transaction.
                    _lockHeld = false;
                }
            }

            try
            {
                // If creating the transaction throws, the lock just taken is released before
                // rethrowing, so a failed Begin leaves no lock held.
                _transaction = _beginTransaction();
            }
            catch
            {
                ReleaseLock();
                throw;
            }
        }

        public void Commit()
        {
            // The lock is released whether the commit succeeds or throws. After a failed commit,
            // the caller may still roll back or dispose, now without the lock.
            try
            {
                _transaction.Commit();
            }
            finally
            {
                ReleaseLock();
            }
        }

        public async Task CommitAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                await _transaction.CommitAsync(cancellationToken);
            }
            finally
            {
                ReleaseLock();
            }
        }

        public void Rollback()
        {
            try
            {
                _transaction.Rollback();
            }
            finally
            {
                ReleaseLock();
            }
        }

        public async Task RollbackAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                await _transaction.RollbackAsync(cancellationToken);
            }
            finally
            {
                ReleaseLock();
            }
        }

        public void Enlist(DbCommand command)
        {
            _transaction.Enlist(command);
        }

        [Obsolete("Use RegisterSynchronization(ITransactionCompletionSynchronization) instead")]
        public void RegisterSynchronization(ISynchronization synchronization)
        {
            _transaction.RegisterSynchronization(synchronization);
        }

        public void Dispose()
        {
            try
            {
                // The null-conditional lets Dispose run before Begin. Disposing after Commit or
                // Rollback finds _lockHeld false and releases nothing.
                _transaction?.Dispose();
            }
            finally
            {
                ReleaseLock();
            }
        }

        private void ReleaseLock()
        {
            if (_lockHeld)
            {
                // The flag is cleared before releasing, so a second call, such as Dispose after
                // Commit, cannot release the same lock again.
                _lockHeld = false;
                DbLock.ReleaseLock(_lockType);
            }
        }

        public override string ToString()
        {
            return $"{CallerMethod} ({CallerPath}:{LineNumber}) {string.Join(" ", AdditionalInfo)}";
        }
    }
}
