// Stand-in for System.Device.Location (Mono has no System.Device, and this machine no location device).
// A plain device: when GEO_POSITION holds "latitude,longitude", Start() reports Ready at that position;
// otherwise it reports Disabled, as a machine without location services does.
using System;
using System.Globalization;

namespace System.Device.Location
{
    public enum GeoPositionAccuracy { Default, High }

    public enum GeoPositionStatus { Ready, Initializing, NoData, Disabled }

    public class GeoCoordinate
    {
        /// <summary>
        /// Unlike System.Device.Location, whose GeoCoordinate rejects a latitude outside -90..90 or
        /// a longitude outside -180..180, this stub stores any value.
        /// </summary>
        public GeoCoordinate(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }
    }

    public class GeoPosition<T>
    {
        public GeoPosition(T location)
        {
            Location = location;
        }

        public T Location { get; }
    }

    public class GeoPositionStatusChangedEventArgs : EventArgs
    {
        public GeoPositionStatusChangedEventArgs(GeoPositionStatus status)
        {
            Status = status;
        }

        public GeoPositionStatus Status { get; }
    }

    public class GeoPositionChangedEventArgs<T> : EventArgs
    {
        public GeoPositionChangedEventArgs(GeoPosition<T> position)
        {
            Position = position;
        }

        public GeoPosition<T> Position { get; }
    }

    public class GeoCoordinateWatcher
    {
        public GeoCoordinateWatcher(GeoPositionAccuracy desiredAccuracy)
        {
        }

        public event EventHandler<GeoPositionStatusChangedEventArgs> StatusChanged;
        public event EventHandler<GeoPositionChangedEventArgs<GeoCoordinate>> PositionChanged;

        public GeoPosition<GeoCoordinate> Position { get; private set; }

        public void Start()
        {
            var parts = (Environment.GetEnvironmentVariable("GEO_POSITION") ?? "").Split(',');
            if (parts.Length == 2
                && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var latitude)
                && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var longitude))
            {
                Position = new GeoPosition<GeoCoordinate>(new GeoCoordinate(latitude, longitude));
                PositionChanged?.Invoke(this, new GeoPositionChangedEventArgs<GeoCoordinate>(Position));
                StatusChanged?.Invoke(this, new GeoPositionStatusChangedEventArgs(GeoPositionStatus.Ready));
            }
            else
            {
                StatusChanged?.Invoke(this, new GeoPositionStatusChangedEventArgs(GeoPositionStatus.Disabled));
            }
        }

        /// <summary>
        /// Stop does nothing in this stub. The real watcher stops its location updates.
        /// </summary>
        public void Stop()
        {
        }
    }
}
