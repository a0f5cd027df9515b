using System;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model
{
    /// <summary>
    /// An input from a decoder's auxiliary channel, such as a photocell beam, that may be matched
    /// to a transponder passing. Persisted entity: members are virtual so NHibernate can build
    /// lazy-loading proxies.
    /// </summary>
    public class AuxInput : IEntity
    {
        private const int ResendFlag = 1;
        private const int UtcFlag = 2;
        private const int TimeSyncFlag = 4;
        private const int YellowFlagFlag = 8;

        public virtual long Id { get; set; }
        public virtual int PassingNumber { get; set; }
        public virtual AuxInputType Channel { get; set; }

        /// <summary>
        /// Stored in the Timestamp column.
        /// </summary>
        public virtual RawTimeStamp RawTimestamp { get; set; }
        public virtual DateTime Time { get; set; }
        public virtual Loop Loop { get; set; }
        public virtual Session Session { get; set; }
        public virtual Passing Passing { get; set; }
        public virtual AuxInputFlag Flags { get; set; }
        public virtual bool Discarded { get; set; }
        public virtual int Info { get; set; }

        /// <summary>
        /// The bool settings below packed as bits; the column they are stored in.
        /// </summary>
        public virtual int StatusFlags { get; set; }

        public virtual TimeStamp Timestamp => RawTimestamp.ToTimeStamp();

        public virtual bool IsResend
        {
            get => GetFlag(ResendFlag);
            set => SetFlag(ResendFlag, value);
        }

        public virtual bool Utc
        {
            get => GetFlag(UtcFlag);
            set => SetFlag(UtcFlag, value);
        }

        public virtual bool TimeSync
        {
            get => GetFlag(TimeSyncFlag);
            set => SetFlag(TimeSyncFlag, value);
        }

        public virtual bool IsYellowFlag
        {
            get => GetFlag(YellowFlagFlag);
            set => SetFlag(YellowFlagFlag, value);
        }

        private bool GetFlag(int flag) => (StatusFlags & flag) != 0;

        private void SetFlag(int flag, bool value)
        {
            StatusFlags = value ? StatusFlags | flag : StatusFlags & ~flag;
        }
    }
}
