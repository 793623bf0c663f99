/*
 * Defines the common contract for position sources: Start and Stop control delivery, and
 * OnNewPosition reports a timestamp, latitude and longitude.
 */
namespace gpslib
{
    public abstract class GPSParser
    {
        public delegate void OnNewPositionEvent(DateTime dateTime, double latitude, double longitude);
        public abstract event OnNewPositionEvent OnNewPosition;
        public abstract bool IsStarted { get; protected set; }
        public abstract void Start();
        public abstract void Stop();
    }

}
