/*
 * Checks the document's geolocation extensions in a fresh project: setting a site location inside
 * a transaction, converting between latitude/longitude and model points both ways, and comparing
 * distances with the importers' 10 km limit. It then checks that a value stored on the site
 * location under the older v1 schema is still read and is moved out of v1 on the first write.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Xunit;

namespace WelraDex.Tests
{
    // The first import geolocates the model; later ones measure their distance from it.
    [Collection(RevitHost.Name)]
    public class GeolocationTests
    {
        [Fact]
        public void GeolocationIsStoredAndPointsConvertBothWays()
        {
            Document doc = RevitHost.NewProject();
            Assert.False(doc.IsGeolocated());

            RevitHost.InTransaction(doc, () => { doc.SetGeolocation(40.75, -73.98); return 0; });

            Assert.True(doc.IsGeolocated());
            Assert.Equal(40.75, doc.SiteLocation.Latitude.ToDegrees(), 9);
            XYZ point = doc.PointFromLatLng(40.76, -73.97);
            // The point 40.76, -73.97 lies north and east of the 40.75, -73.98 origin, so both
            // coordinates are positive.
            Assert.True(point.X > 0 && point.Y > 0);
            double[] latLng = doc.LatLngFromPoint(point);
            Assert.Equal(40.76, latLng[0], 6);
            Assert.Equal(-73.97, latLng[1], 6);
            // The importers' 10 km threshold: about 2.8 km away passes, about 12 km away does not.
            double threshold = 10E3.ToInternalUnits(UnitTypeId.Meters);
            Assert.True(doc.GetDistanceFromLatLng(40.76, -73.95) < threshold);
            Assert.True(doc.GetDistanceFromLatLng(40.75, -73.84) > threshold);
        }

        [Fact]
        public void StorageReadsV1DataAndMovesItToV2OnTheFirstWrite()
        {
            Document doc = RevitHost.NewProject();
            Element site = doc.SiteLocation;
            var v1Guid = new Guid("d68d6425-1b96-41dc-8729-4646d2350782");
            // Schemas persist for the whole session, so an earlier test may already have built v1;
            // it is built only when the lookup finds nothing.
            Schema v1 = Schema.Lookup(v1Guid);
            if (v1 == null)
            {
                var builder = new SchemaBuilder(v1Guid);
                builder.SetSchemaName("WelraDexSchema");
                builder.AddSimpleField("IsGeoLocation", typeof(bool));
                v1 = builder.Finish();
            }

            RevitHost.InTransaction(doc, () =>
            {
                var entity = new Entity(v1);
                entity.Set("IsGeoLocation", true);
                site.SetEntity(entity);
                Assert.True(site.ReadData<bool>("IsGeoLocation"));
                // The v1 schema has no TargetTopoID field, so reading it gives null.
                Assert.Null(site.ReadData<string>("TargetTopoID"));

                site.WriteData("TargetTopoID", "target");
                return 0;
            });

            // After the write the v1 entity is gone from the element, yet IsGeoLocation still
            // reads true, so its value was carried into v2.
            Assert.False(site.GetEntity(v1).IsValid());
            Assert.True(site.ReadData<bool>("IsGeoLocation"));
            Assert.Equal("target", site.ReadData<string>("TargetTopoID"));
        }
    }
}
