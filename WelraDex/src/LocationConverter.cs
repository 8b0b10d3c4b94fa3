/*
 * Converts between latitude/longitude and Revit model coordinates, with the document's site
 * location as the origin and the Earth as a sphere of earthRadius meters. PointFromLatLng measures
 * signed east-west and north-south arc lengths from the site with haversine formulas and converts
 * meters to feet. LatLngFromPoint goes the other way with a flat-earth approximation.
 * SetGeolocation and IsGeolocated write and read the site angles and a geolocated flag.
 */
using Autodesk.Revit.DB;

namespace WelraDex
{
    internal static class LocationConverter
    {
        private static readonly double earthRadius = 6371000.0; //meters, constant

        /// <summary>
        /// This function forces a change in the geolocation of the Revit file.
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="lat_degrees">Latitude (in angles)</param>
        /// <param name="lng_degrees">Longitude (in angles)</param>
        public static void SetGeolocation(this Document doc, double lat_degrees, double lng_degrees)
        {
            var site = doc.SiteLocation;

            // SiteLocation holds angles in radians, so the degree inputs are converted; writing
            // them changes the document and needs an open transaction.
            site.Longitude = lng_degrees.ToRadians();
            site.Latitude = lat_degrees.ToRadians();
            // Sets the flag stored under StorageParameters.IsGeoLocated, which IsGeolocated reads
            // back.
            doc.SiteLocation.WriteData(StorageParameters.IsGeoLocated, true);
        }

        public static bool IsGeolocated(this Document doc)
        {
            return doc.SiteLocation.ReadData<bool>(StorageParameters.IsGeoLocated);
        }

        /// <summary>
        /// Calculate the distance in internal units (feet) from the geolocation of the Revit file and the latitude and longitude coordinates
        /// </summary>
        /// <param name="doc">Current Document</param>
        /// <param name="latitude">Latitude</param>
        /// <param name="longitude">Longitude</param>
        /// <returns></returns>
        public static double GetDistanceFromLatLng(this Document doc, double latitude, double longitude)
        {
            var location = doc.SiteLocation;
            // Both points are projected at zero height, so the result is a horizontal distance in
            // feet.
            var projection = doc.PointFromLatLng(latitude, longitude);
            var projectPoint = doc.PointFromLatLng(location.Latitude.ToDegrees(), location.Longitude.ToDegrees());
            var distance = projection.DistanceTo(projectPoint);
            return distance;
        }

        public static XYZ PointFromLatLng(this Document doc, double lat, double lon, double height = 0)
        {
            // X increases eastward and Y northward from the site; height is passed through
            // unchanged, already in internal units.
            return new XYZ(
                doc.DistFromOriginX(lon).ToInternalUnits(UnitTypeId.Meters),
                doc.DistFromOriginY(lat).ToInternalUnits(UnitTypeId.Meters),
                height);
        }

        /// <summary>
        /// It returns the Latitude and Longitude of a Revit XYZ coordinate.
        /// </summary>
        /// <param name="doc">Current document</param>
        /// <param name="point">Revit coordinate</param>
        /// <returns></returns>
        public static double[] LatLngFromPoint(this Document doc, XYZ point)
        {
            var geoLocation = doc.SiteLocation;
            double Y = point.Y.FromInternalUnits(UnitTypeId.Meters);
            double X = point.X.FromInternalUnits(UnitTypeId.Meters);
            // Offsets are treated as straight arcs: 111,195 m north is 111195/6371000 ≈ 0.01745
            // radians of latitude, and east offsets are widened by 1/cos of the site latitude
            // because meridians converge.
            double lat = geoLocation.Latitude / Constants.RADIAN_DEGREE + (Y / earthRadius / Constants.RADIAN_DEGREE);
            double lng = geoLocation.Longitude / Constants.RADIAN_DEGREE + (X / earthRadius / Constants.RADIAN_DEGREE) / Math.Cos(geoLocation.Latitude);
            return new double[] { lat, lng };
        }

        private static double DistFromOriginX(this Document doc, double lng)
        {
            var geoLocation = doc.SiteLocation;
            double lat1 = geoLocation.Latitude / Constants.RADIAN_DEGREE;
            double lon1 = geoLocation.Longitude / Constants.RADIAN_DEGREE;
            double lat2 = 0;
            // The site angles are divided by Constants.RADIAN_DEGREE so they can be compared with
            // the argument, and the difference is multiplied by it again before the trig calls.
            double dLon = (lng - lon1) * Constants.RADIAN_DEGREE;
            // The latitude term is zero, so a reduces to cos²(lat1)·sin²(dLon/2), the arc along
            // the site's parallel: at latitude 60°, where cos is 0.5, one degree of longitude
            // gives about 55.6 km.
            double a = Math.Sin(lat2 / 2) * Math.Sin(lat2 / 2) + Math.Cos(lat1 * Constants.RADIAN_DEGREE) * Math.Cos(lat1 * Constants.RADIAN_DEGREE) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            double centralAngle = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));

            var d = earthRadius * centralAngle;
            // Haversine distance has no sign, so points west of the site are made negative X here.
            if (dLon < 0)
            {
                d = d * -1;
            }
            return d;
        }

        private static double DistFromOriginY(this Document doc, double lat)
        {
            var geoLocation = doc.SiteLocation;
            double lat1 = geoLocation.Latitude / Constants.RADIAN_DEGREE;
            double lon1 = geoLocation.Longitude / Constants.RADIAN_DEGREE;

            double dLat = (lat - lat1) * Constants.RADIAN_DEGREE;
            double lon2 = 0;

            // With no longitude term, a is sin²(dLat/2), so the central angle equals |dLat| and
            // the distance is earthRadius times the latitude difference in radians, about 111.2 km
            // per degree; points south of the site are made negative.
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1 * Constants.RADIAN_DEGREE) * Math.Cos(lat * Constants.RADIAN_DEGREE) * Math.Sin(lon2 / 2) * Math.Sin(lon2 / 2);
            double centralAngle = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));

            var d = earthRadius * centralAngle;
            if (dLat < 0)
            {
                d = d * -1;
            }
            return d;
        }
    }
}
