/*
 * Colours GeoJSON features by their category title with a two-step lookup: first raw category to
 * display name, then display name to colour bytes. Features that match no entry fall back to the
 * base colour.
 */
using Autodesk.Revit.DB;
using WelraDex.Properties;
using System.Collections.Generic;

namespace WelraDex.Importers
{
    internal class SmartsiteImporter : GeoJsonImporter
    {
        /// <summary>
        /// Several raw categories share one display name; for example open_water, inland_water and
        /// water all map to "Water" and so share one colour.
        /// </summary>
        public static readonly Dictionary<string, string> FEATURE_NAMES = new Dictionary<string, string>()
        {
            { "tree_canopy", "Tree Canopy" },
            { "bareland", "Barelands" },
            { "bridge", "Bridges" },
            { "building", "Buildings" },
            { "grass", "Grass" },
            { "open_water", "Water"},
            { "inland_water", "Water"},
            { "water", "Water"},
            { "pavement", "Pavement" },
            { "driveway", "Driveways"},
            { "parking", "Parking Areas"},
            { "sidewalk", "Sidewalks"},
            { "forest",  "Forest Areas"},
            { "railway", "Railways" },
            { "road", "Roads" },
            { "sport_ground", "Sports Ground" },
            { "shrub", "Shrub" },
            { "road_intersection", "Road Intersection"},
            { "road_segment", "Road Segment"},
            { "swimming_pool", "Swimming Pool"},
        };

        /// <summary>
        /// Keyed by the display names from FEATURE_NAMES; GetColor uses only the first three bytes
        /// of each array.
        /// </summary>
        public static readonly Dictionary<string, byte[]> FEATURE_COLORS = new Dictionary<string, byte[]>()
        {
            { "Tree Canopy",        new byte[] {0, 128, 0, 245} },
            { "Barelands",          new byte[] {250, 250, 210, 255} },
            { "Bridges",            new byte[] {250, 250, 210, 255} },
            { "Buildings",          new byte[] {255, 255, 255, 255} },
            { "Grass",              new byte[] {50, 205, 50, 255} },
            { "Water",              new byte[] {0, 191, 255, 255} },
            { "Pavement",           new byte[] {189, 183, 107, 255} },
            { "Railways",           new byte[] {153, 38, 0, 255} },
            { "Roads",              new byte[] {105, 105, 105, 255} },
            { "Sports Ground",      new byte[] {210, 180, 140, 255}  },
            { "Driveways",          new byte[] {205, 133, 63, 255}  },
            { "Parking Areas",      new byte[] {119, 136, 153, 255}  },
            { "Sidewalks",          new byte[] {169, 169, 169, 255}  },
            { "Forest Areas",       new byte[] {34, 139, 34, 255}  },
            { "Shrub",              new byte[] {0, 100, 0, 255}  },
            { "Road Intersection",  new byte[] {105, 105, 105, 255} },
            { "Road Segment",       new byte[] {105, 105, 105, 255} },
            { "Swimming Pool",      new byte[] {135, 206, 250, 255}  },
        };


        public SmartsiteImporter(TxnData txnData) : base(txnData)
        {

        }

        /// <summary>
        /// GetSaveFilePath only consults this when ShouldSaveDeliverable is true. It also stops
        /// CleanUp from deleting the output file.
        /// </summary>
        protected override bool ShowDeliverableSavePrompt()
        {
            return true;
        }

        /// <summary>
        /// Example: CateTitle "open_water" maps to "Water", then to {0, 191, 255, 255}, which gives
        /// Color(0, 191, 255). An unknown title, or a name with no colour, leaves srgb null and
        /// defers to base.GetColor.
        /// </summary>
        protected override Color GetColor(Feature feature)
        {
            byte[] srgb = null;

            // Dictionary.TryGetValue throws on a null key, so a missing title goes straight to the
            // default colour.
            if (feature.Properties.CateTitle != null)
            {
                FEATURE_NAMES.TryGetValue(feature.Properties.CateTitle, out string featureName);

                if (featureName != null)
                {
                    FEATURE_COLORS.TryGetValue(featureName, out srgb);
                }
            }
            

            if (srgb != null)
            {
                return new Color(srgb[0], srgb[1], srgb[2]);
            }

            // Default
            return base.GetColor(feature);
        }
    }
}
