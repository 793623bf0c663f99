/*
 * Produces simulated positions by mapping the time of week onto a looped route through a fixed
 * list of cities, so the same moment and offset always give the same point. The instance side is
 * driven by a one-second timer: each tick recomputes Coordinates through the static GetCoords and
 * raises OnNewPosition with the current UTC time. GetCoords turns the weekday and clock time,
 * shifted by an offset in seconds, into a fractional position along perimeter84Cities and linearly
 * interpolates between the two neighbouring entries. GenerateIntermediatePoints and the second
 * GetInterpolatedPoint overload split a single city-to-city leg into evenly spaced points and do
 * not involve the timer.
 */
using System;
using System.Timers;

namespace gpslib
{
    public class GPSSimulator : GPSParser
    {
        /// <summary>
        /// Raised from the timer callback, which System.Timers.Timer runs on a thread-pool thread,
        /// so handlers must not rely on running on the thread that called Start.
        /// </summary>
        public override event OnNewPositionEvent? OnNewPosition;
        /// <summary>
        /// Holds the last point computed by a tick; while the timer runs, any value assigned from
        /// outside is overwritten on the next tick.
        /// </summary>
        public (double latitude, double longitude) Coordinates { get; set; }
        public override bool IsStarted { get; protected set; }

        /// <summary>
        /// Seconds added to the clock before it is mapped onto the route, fixed for the instance's
        /// lifetime; two instances with different offsets report different points at the same
        /// moment.
        /// </summary>
        private readonly int simulationOffset;
        /// <summary>
        /// Created with a one-second interval and the default AutoReset, so once started it keeps
        /// firing every second until stopped.
        /// </summary>
        private System.Timers.Timer timer1Sec = new(TimeSpan.FromSeconds(1));

        /// <summary>
        /// The offset may be negative; the timer stays stopped until Start is called.
        /// </summary>
        public GPSSimulator(int simulationOffset)
        {
            this.simulationOffset = simulationOffset;
            
            // The handler is attached once here, so repeated Start and Stop calls reuse it without
            // stacking duplicate subscriptions.
            timer1Sec.Elapsed += Timer1Sec_Elapsed;
        }

        private void Timer1Sec_Elapsed(object? sender, ElapsedEventArgs e)
        {
            // The point is stored before the event is raised, so a handler that reads Coordinates
            // sees the same values it was passed.
            Coordinates = GetCoords(simulationOffset);
            // The timestamp is the tick time in UTC; GetCoords also reads UtcNow, so both come
            // from the same clock.
            OnNewPosition?.Invoke(DateTime.UtcNow, Coordinates.latitude, Coordinates.longitude);
        }

        public override void Start()
        {
            // The flag is set before the timer is started, so it is already true when the first
            // tick fires.
            IsStarted = true;
            timer1Sec.Start();
        }

        public override void Stop()
        {
            timer1Sec.Stop();
            IsStarted = false;
        }

        /// <summary>
        /// Gets the approximate coordinates of a point along the perimeter city route based on the current day of the week and time.
        /// </summary>
        /// <param name="offset">The number of seconds to shift the simulation clock.</param>
        /// <returns>A tuple containing the latitude and longitude of the point.</returns>
        public static (double latitude, double longitude) GetCoords(int offset = 0)
        {
            return GetCoords(DateTime.UtcNow, offset);
        }

        /// <summary>
        /// Gets the approximate coordinates of a point along the perimeter city route based on the day of the week and time of the given date.
        /// </summary>
        /// <param name="dateTime">The date and time that determines the position along the route.</param>
        /// <param name="offset">The number of seconds for manual adjusting the coordinates.</param>
        /// <returns>A tuple containing the latitude and longitude of the point.</returns>
        public static (double latitude, double longitude) GetCoords(DateTime dateTime, int offset)
        {
            DateTime now = dateTime;
            // One week is 604800 seconds, the period after which the route repeats.
            double secondsInWeek = 7 * 24 * 60 * 60; // Total seconds in a week
            // Seconds since Sunday 00:00, because DayOfWeek counts Sunday as 0, plus the offset,
            // wrapped to one week; e.g. Wednesday 12:00:00 gives 3 * 86400 + 43200 = 302400,
            // exactly half the week. The sum is computed in int before the floating-point
            // remainder is taken.
            double elapsedSeconds = ((int)now.DayOfWeek * 24 * 3600 + now.Hour * 3600 + now.Minute * 60 + now.Second + offset) % secondsInWeek;
            // The C# remainder keeps the sign of the dividend, so a negative offset can leave a
            // negative value; e.g. Sunday 00:00:10 with offset -30 gives -20, shifted here to
            // 604780, near the end of the week.
            if (elapsedSeconds < 0)
                elapsedSeconds += secondsInWeek;
            
            // Spreads the week over Length - 1 legs between consecutive entries; with the 87
            // entries below each leg lasts 604800 / 86, about 7033 seconds, and the 302400 of the
            // example maps to 43.0.
            double positionFraction = elapsedSeconds / secondsInWeek * (perimeter84Cities.Length - 1);
            // The whole part picks the leg's starting entry; because elapsedSeconds stays below
            // one week, positionFraction stays below Length - 1.
            int index = (int)Math.Truncate(positionFraction);
            // The next entry along the route, wrapping to the first entry after the last.
            int nextIndex = index < perimeter84Cities.Length - 1 ? index + 1 : 0;

            // The fractional part is the share of the leg already travelled; e.g. 43.25 means a
            // quarter of the way from entry 43 to entry 44.
            double fraction = positionFraction - Math.Truncate(positionFraction);

            if (index < perimeter84Cities.Length && nextIndex < perimeter84Cities.Length)
                return GetInterpolatedPoint(perimeter84Cities[index], perimeter84Cities[nextIndex], fraction);
            else
                return (0, 0);
        }

        /// <summary>
        /// Linearly interpolates a point between two known cities.
        /// </summary>
        /// <param name="start">The starting city.</param>
        /// <param name="end">The ending city.</param>
        /// <param name="fraction">The fraction of the distance between the cities to interpolate.</param>
        /// <param name="rounding">The optional number of digits to round to.</param>
        /// <returns>The coordinates of the interpolated point.</returns>
        private static (double latitude, double longitude) GetInterpolatedPoint(City start, City end, double fraction, int rounding = 6)
        {
            // Interpolation is linear in degrees, so the path is a straight line in latitude and
            // longitude rather than a great-circle arc; fraction 0 returns start and 1 returns
            // end. With rounding 0 or less the raw values are returned, otherwise each coordinate
            // is rounded to that many decimals, six by default, roughly a tenth of a metre in
            // latitude.
            if (rounding <= 0)
                return ( start.Coordinates.latitude + (end.Coordinates.latitude - start.Coordinates.latitude) * fraction,
                         start.Coordinates.longitude + (end.Coordinates.longitude - start.Coordinates.longitude) * fraction );
            return ( Math.Round(start.Coordinates.latitude + (end.Coordinates.latitude - start.Coordinates.latitude) * fraction, rounding),
                     Math.Round(start.Coordinates.longitude + (end.Coordinates.longitude - start.Coordinates.longitude) * fraction, rounding) );
        }

        /// <summary>
        /// Returns point number index out of fromNumberOfPoints evenly spaced points with both
        /// cities included; e.g. index 2 of 5 gives fraction 0.5, the midpoint, and index
        /// fromNumberOfPoints - 1 returns end. Unlike the other overload, the result is not
        /// rounded.
        /// </summary>
        private static (double latitude, double longitude) GetInterpolatedPoint(City start, City end, int index, int fromNumberOfPoints)
        {
            double fraction = (double)index / (fromNumberOfPoints - 1); // Calculate fraction of distance
            return (start.Coordinates.latitude + (end.Coordinates.latitude - start.Coordinates.latitude) * fraction,
                    start.Coordinates.longitude + (end.Coordinates.longitude - start.Coordinates.longitude) * fraction);
        }

        /// <summary>
        /// Returns n evenly spaced points from start to end inclusive, e.g. n = 3 gives start,
        /// midpoint and end; the values are not rounded.
        /// </summary>
        public (double latitude, double longitude)[] GenerateIntermediatePoints(City start, City end, int n)
        {
            // At least two points are required because each step is divided by n - 1.
            if (n <= 1)
            {
                throw new ArgumentException("Number of points should be greater than 1");
            }

            (double, double)[] intermediatePoints = new (double, double)[n];

            for (int i = 0; i < n; i++)
            {
                // i = 0 yields start exactly and i = n - 1 yields end exactly.
                double fraction = (double)i / (n - 1); // Calculate fraction of distance
                intermediatePoints[i] = (start.Coordinates.latitude + (end.Coordinates.latitude - start.Coordinates.latitude) * fraction,
                                        start.Coordinates.longitude + (end.Coordinates.longitude - start.Coordinates.longitude) * fraction);
            }

            return intermediatePoints;
        }

        /// <summary>
        /// The route order is the array order: GetCoords walks it once per UTC week, and its length
        /// sets how long each leg lasts, so adding, removing or reordering entries moves every
        /// simulated position. The field is public, static and mutable, and every instance shares
        /// it.
        /// </summary>
        public static City[] perimeter84Cities = new City[]
        {
            // Mid-Atlantic
            new City { Name = "New York, NY", Coordinates = (40.7128, -74.0060) },
            new City { Name = "Jersey City, NJ", Coordinates = (40.7178, -74.0431) },
            new City { Name = "Philadelphia, PA", Coordinates = (39.9526, -75.1652) },
            new City { Name = "Dover, DE", Coordinates = (39.1582, -75.5244) },
            new City { Name = "Baltimore, MD", Coordinates = (39.2904, -76.6122) },
            new City { Name = "Annapolis, MD", Coordinates = (38.9784, -76.4922) },
            new City { Name = "Washington, DC", Coordinates = (38.9072, -77.0369) },
            new City { Name = "Norfolk, VA", Coordinates = (36.8508, -76.2859) },
            new City { Name = "Virginia Beach, VA", Coordinates = (36.8529, -75.9780) },

            // Southeastern
            new City { Name = "Wilmington, NC", Coordinates = (34.2104, -77.8868) },
            new City { Name = "Myrtle Beach, SC", Coordinates = (33.6891, -78.8867) },
            new City { Name = "Charleston, SC", Coordinates = (32.7765, -79.9311) },
            new City { Name = "Savannah, GA", Coordinates = (32.0809, -81.0912) },
            new City { Name = "Jacksonville, FL", Coordinates = (30.3322, -81.6557) },
            new City { Name = "Daytona Beach, FL", Coordinates = (29.2108, -81.0228) },
            new City { Name = "West Palm Beach, FL", Coordinates = (26.7153, -80.0534) },
            new City { Name = "Miami, FL", Coordinates = (25.7617, -80.1918) },
            new City { Name = "Key West, FL", Coordinates = (24.5551, -81.7800) },

            // Gulf Coast
            new City { Name = "Naples, FL", Coordinates = (26.1420, -81.7948) },
            new City { Name = "Tampa, FL", Coordinates = (27.9506, -82.4572) },
            new City { Name = "Tallahassee, FL", Coordinates = (30.4383, -84.2807) },
            new City { Name = "Pensacola, FL", Coordinates = (30.4213, -87.2169) },
            new City { Name = "Mobile, AL", Coordinates = (30.6954, -88.0399) },
            new City { Name = "New Orleans, LA", Coordinates = (29.9511, -90.0715) },
            new City { Name = "Baton Rouge, LA", Coordinates = (30.4515, -91.1871) },
            new City { Name = "Galveston, TX", Coordinates = (29.3013, -94.7977) },
            new City { Name = "Houston, TX", Coordinates = (29.7604, -95.3698) },

            // Texas and New Mexico
            new City { Name = "Corpus Christi, TX", Coordinates = (27.8006, -97.3964) },
            new City { Name = "San Antonio, TX", Coordinates = (29.4241, -98.4936) },
            new City { Name = "Austin, TX", Coordinates = (30.2672, -97.7431) },
            new City { Name = "Laredo, TX", Coordinates = (27.5036, -99.5075) },
            new City { Name = "Brownsville, TX", Coordinates = (25.9017, -97.4975) },
            new City { Name = "El Paso, TX", Coordinates = (31.7619, -106.4850) },
            new City { Name = "Las Cruces, NM", Coordinates = (32.3199, -106.7637) },

            // Southwestern
            new City { Name = "Tucson, AZ", Coordinates = (32.2226, -110.9747) },
            new City { Name = "Phoenix, AZ", Coordinates = (33.4484, -112.0740) },
            new City { Name = "Yuma, AZ", Coordinates = (32.6927, -114.6277) },
            new City { Name = "San Diego, CA", Coordinates = (32.7157, -117.1611) },
            new City { Name = "Long Beach, CA", Coordinates = (33.7701, -118.1937) },
            new City { Name = "Los Angeles, CA", Coordinates = (34.0522, -118.2437) },
            new City { Name = "Santa Barbara, CA", Coordinates = (34.4208, -119.6982) },
            new City { Name = "San Luis Obispo, CA", Coordinates = (35.2828, -120.6596) },
            new City { Name = "Monterey, CA", Coordinates = (36.6002, -121.8947) },

            // West Coast
            new City { Name = "San Francisco, CA", Coordinates = (37.7749, -122.4194) },
            new City { Name = "Eureka, CA", Coordinates = (40.8021, -124.1637) },
            new City { Name = "Redding, CA", Coordinates = (40.5865, -122.3917) },
            new City { Name = "Medford, OR", Coordinates = (42.3265, -122.8756) },
            new City { Name = "Eugene, OR", Coordinates = (44.0521, -123.0868) },
            new City { Name = "Salem, OR", Coordinates = (44.9429, -123.0351) },
            new City { Name = "Portland, OR", Coordinates = (45.5122, -122.6587) },
            new City { Name = "Astoria, OR", Coordinates = (46.1879, -123.8313) },
            new City { Name = "Olympia, WA", Coordinates = (47.0379, -122.9007) },

            // Pacific Northwest
            new City { Name = "Seattle, WA", Coordinates = (47.6062, -122.3321) },
            new City { Name = "Tacoma, WA", Coordinates = (47.2529, -122.4443) },
            new City { Name = "Spokane, WA", Coordinates = (47.6588, -117.4260) },
            new City { Name = "Coeur d'Alene, ID", Coordinates = (47.6777, -116.7805) },

            // Northern Rockies and Plains
            new City { Name = "Missoula, MT", Coordinates = (46.8721, -113.9940) },
            new City { Name = "Bozeman, MT", Coordinates = (45.6794, -111.0386) },
            new City { Name = "Billings, MT", Coordinates = (45.7833, -108.5007) },
            new City { Name = "Bismarck, ND", Coordinates = (46.8083, -100.7837) },
            new City { Name = "Fargo, ND", Coordinates = (46.8772, -96.7898) },
            new City { Name = "Duluth, MN", Coordinates = (46.7867, -92.1005) },
            new City { Name = "Minneapolis, MN", Coordinates = (44.9778, -93.2650) },
            new City { Name = "La Crosse, WI", Coordinates = (43.8014, -91.2396) },

            // Midwest
            new City { Name = "Green Bay, WI", Coordinates = (44.5133, -88.0133) },
            new City { Name = "Milwaukee, WI", Coordinates = (43.0389, -87.9065) },
            new City { Name = "Chicago, IL", Coordinates = (41.8781, -87.6298) },
            new City { Name = "Gary, IN", Coordinates = (41.5934, -87.3464) },
            new City { Name = "South Bend, IN", Coordinates = (41.6764, -86.2510) },
            new City { Name = "Fort Wayne, IN", Coordinates = (41.0793, -85.1394) },
            new City { Name = "Toledo, OH", Coordinates = (41.6528, -83.5379) },
            new City { Name = "Cleveland, OH", Coordinates = (41.4993, -81.6944) },
            new City { Name = "Erie, PA", Coordinates = (42.1292, -80.0851) },

            // The Northeast
            new City { Name = "Buffalo, NY", Coordinates = (42.8864, -78.8784) },
            new City { Name = "Rochester, NY", Coordinates = (43.1566, -77.6088) },
            new City { Name = "Syracuse, NY", Coordinates = (43.0481, -76.1474) },
            new City { Name = "Albany, NY", Coordinates = (42.6526, -73.7562) },
            new City { Name = "Manchester, NH", Coordinates = (42.9956, -71.4548) },
            new City { Name = "Portland, ME", Coordinates = (43.6591, -70.2568) },
            new City { Name = "Bangor, ME", Coordinates = (44.8012, -68.7778) },
            new City { Name = "Providence, RI", Coordinates = (41.8240, -71.4128) },
            new City { Name = "Springfield, MA", Coordinates = (42.1015, -72.5898) },
            new City { Name = "New Haven, CT", Coordinates = (41.3083, -72.9279) },
            new City { Name = "Bridgeport, CT", Coordinates = (41.1792, -73.1894) },
            new City { Name = "Atlantic City, NJ", Coordinates = (39.3643, -74.4229) },

            new City { Name = "Newport News, VA", Coordinates = (37.0871, -76.4730) },
            new City { Name = "Worcester, MA", Coordinates = (42.2626, -71.8023) }
        };

        /// <summary>
        /// A named waypoint of the route; only Coordinates is used by the position calculations.
        /// </summary>
        public class City
        {
            public (double latitude, double longitude) Coordinates { get; set; }
            public string Name { get; set; } = "";
        }

    }
}
