/*
 * Maps GeoJSON-style feature collections onto classes that Newtonsoft.Json fills: a collection
 * holds features, and each feature has a geometry and a property bag. Length values in the
 * properties are converted from meters to Revit internal units as they are set, so every reader
 * sees converted numbers. Geometry keeps its coordinates as a raw token and offers one typed view
 * per geometry type, each of which returns null unless the stored type matches.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace WelraDex
{
    public class GeoJsonFeature
    {
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("features")] 
        public List<Feature> Features { get; set; }
        [JsonProperty("options")]
        public string Options { get; set; }
    }

    public class Feature
    {
        [JsonProperty("type")] 
        public string Type { get; set; }
        [JsonProperty("geometry")] 
        public Geometry Geometry { get; set; }
        [JsonProperty("properties")] 
        public FeatureProperties Properties { get; set; }
    }

    public class FeatureProperties
    {
        [JsonProperty("zindex")] 
        public int ZIndex { get; set; }
        [JsonProperty("fill")] 
        public string Fill { get; set; }
        [JsonProperty("cat")] 
        public string Category { get; set; }
        [JsonProperty("relationId")] 
        public string RelationId { get; set; }
        /// <summary>
        /// The backing field stores the converted value and the getter returns it unchanged, so
        /// assigning BaseHeight's own value back to it would convert it a second time.
        /// </summary>
        private double _baseHeight;
        [JsonProperty("baseHeight")] 
        public double BaseHeight { 
            get => _baseHeight; 
            set => _baseHeight = value.ToInternalUnits(UnitTypeId.Meters);
        }
        private double _height;
        [JsonProperty("height")]
        public double Height {
            get => _height;
            set => _height = value.ToInternalUnits(UnitTypeId.Meters);
        }
        /// <summary>
        /// Newtonsoft.Json writes to private members marked with JsonProperty, so this key and
        /// rel_height both feed Height through its converting setter; when more than one of these
        /// keys appears, the one read last sets Height.
        /// </summary>
        [JsonProperty("extrudedHeight")]
        private double ExtrudedHeight { set => Height = value; }
        [JsonProperty("rel_height")]
        private double RelHeight { set => Height = value; }
        [JsonProperty("additionalGeometry")]
        public JArray AdditionalGeom { get; set; }
        [JsonProperty("xRow")]
        public int XRow { get; set; }
        [JsonProperty("yCol")]        
        public int YCol { get; set; }
        /// <summary>
        /// Converted on set, like the other heights, so meters in the JSON become internal units
        /// here.
        /// </summary>
        private double _nodeHeight;
        [JsonProperty("nodeHeight")]
        public double NodeHeight { 
            get => _nodeHeight;
            set => _nodeHeight = value.ToInternalUnits(UnitTypeId.Meters);
        }
        [JsonProperty("CateTitle")]
        public string CateTitle { get; set; }
    }

    public class Geometry
    {
        [JsonProperty("type")] 
        public string Type { get; set; }
        /// <summary>
        /// Kept unparsed because the nesting depth depends on Type: one list level for Point, two
        /// for LineString, three for Polygon and MultiLineString, and four for MultiPolygon.
        /// </summary>
        [JsonProperty("coordinates")] 
        public JToken Coordinates { get; set; }
        /// <summary>
        /// Each typed accessor builds a fresh list from the token on every read, so repeated reads
        /// repeat the conversion; a Type that differs even in letter case yields null.
        /// </summary>
        public List<double> Points
        {
            get
            {
                if (Type == "Point" && Coordinates != null)
                {
                    // Under GeoJSON a position lists longitude, then latitude, then an optional
                    // altitude.
                    return Coordinates.ToObject<List<double>>();
                }
                return null;
            }
        }
        public List<List<List<double>>> PolygonCoordinates
        {
            get
            {
                if (Type == "Polygon" && Coordinates != null)
                {
                    return Coordinates.ToObject<List<List<List<double>>>>();
                }
                return null;
            }
        }
        public List<List<List<List<double>>>> MultiPolygonCoordinates
        {
            get
            {
                if (Type == "MultiPolygon" && Coordinates != null)
                {
                    return Coordinates.ToObject<List<List<List<List<double>>>>>();
                }
                return null;
            }
        }
        public List<List<double>> LineStringCoordinates
        {
            get
            {
                if (Type == "LineString" && Coordinates != null)
                {
                    return Coordinates.ToObject<List<List<double>>>();
                }
                return null;
            }
        }
        public List<List<List<double>>> MultiLineStringCoordinates
        {
            get
            {
                if (Type == "MultiLineString" && Coordinates != null)
                {
                    return Coordinates.ToObject<List<List<List<double>>>>();
                }
                return null;
            }
        }
    }
}
