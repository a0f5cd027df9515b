/*
 * Immutable snapshot of a GPS receiver: whether it is connected and synchronised, its position as
 * single-precision latitude and longitude, and a satellite count held in a byte, so it ranges 0 to
 * 255. Readonly fields are written once by the constructor; default(GpsState) reads as
 * disconnected and unsynchronised at position zero.
 */
namespace RaceManagement.Timing.Engine.Interface
{
    public struct GpsState
    {
        private readonly bool _connected;
        private readonly bool _synchronised;
        private readonly float _latitude;
        private readonly float _longitude;
        private readonly byte _numberOfSatellites;

        public GpsState(bool connected, bool synchronised, float latitude, float longitude, byte numberOfSatellites)
        {
            _connected = connected;
            _synchronised = synchronised;
            _latitude = latitude;
            _longitude = longitude;
            _numberOfSatellites = numberOfSatellites;
        }

        public bool Connected
        {
            get { return _connected; }
        }

        public bool Synchronised
        {
            get { return _synchronised; }
        }

        public float Latitude
        {
            get { return _latitude; }
        }

        public float Longitude
        {
            get { return _longitude; }
        }

        public byte NumberOfSatellites
        {
            get { return _numberOfSatellites; }
        }
    }
}
