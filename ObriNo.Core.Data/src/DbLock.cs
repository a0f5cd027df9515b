/*
 * Serializes database access across threads through one static reader-writer lock; every
 * successful TryGetLock must be matched by a ReleaseLock call with the same lock type.
 */
using System;
using System.Threading;

namespace ObriNo.Core.Data
{
  public enum DbLockType
  {
    None,
    ReadOnly,
    Write
  }

  public class DbLock
  {
    private static readonly ReaderWriterLockSlim Lock = new ReaderWriterLockSlim();
    public static readonly TimeSpan LockTimeout = TimeSpan.FromMilliseconds(500);

    public static bool TryGetLock(DbLockType lockType, TimeSpan? timeout = null)
    {
      var t = timeout ?? LockTimeout;
      // Any type other than ReadOnly, None included, enters the write lock; ReleaseLock branches
      // the same way.
      return lockType == DbLockType.ReadOnly ? Lock.TryEnterReadLock(t) : Lock.TryEnterWriteLock(t);
    }

    public static void ReleaseLock(DbLockType lockType)
    {
      if (lockType == DbLockType.ReadOnly)
      {
        Lock.ExitReadLock();
      }
      else
      {
        Lock.ExitWriteLock();
      }
    }
  }
}
