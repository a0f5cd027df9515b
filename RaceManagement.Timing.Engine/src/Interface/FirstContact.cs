/*
 * Immutable record of a transponder first seen on a loop, with its raw timestamp, the passing
 * source and a resend flag. Readonly backing fields are written only by the constructor. Unlike
 * PassingRecord it has no passing number, signal, noise or DateTime, so a first contact cannot be
 * ordered by wall-clock time without converting the timestamp.
 */
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using RaceManagement.Core.Model;

namespace RaceManagement.Timing.Engine.Interface
{
    public struct FirstContact
    {
        private readonly Loop _loop;
        private readonly int _transponderNumber;
        private readonly RawTimeStamp _timestamp;
        private readonly PassingSource _source;
        private readonly bool _isResend;

        public FirstContact(Loop loop, int transponderNumber, RawTimeStamp timestamp, PassingSource source,
            bool isResend)
        {
            _loop = loop;
            _transponderNumber = transponderNumber;
            _timestamp = timestamp;
            _source = source;
            _isResend = isResend;
        }

        public Loop Loop
        {
            get { return _loop; }
        }

        public int TransponderNumber
        {
            get { return _transponderNumber; }
        }

        public RawTimeStamp Timestamp
        {
            get { return _timestamp; }
        }

        public PassingSource Source
        {
            get { return _source; }
        }

        public bool IsResend
        {
            get { return _isResend; }
        }
    }
}
