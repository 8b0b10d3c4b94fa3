using Autodesk.Revit.DB;
using Newtonsoft.Json;
using WelraDex.DataStructures;
using WelraDex.Properties;
using System.Collections.Generic;
using System.Windows;

namespace WelraDex.Importers
{
    /// <summary>
    /// Builds a toposolid from point features, placed on a dedicated level that sits desiredHeight
    /// below the lowest point.
    /// </summary>
    internal class TerrainImporter : Importer
    {
        private const string LEVEL_NAME = "PM Terrain Level";

        public TerrainImporter(TxnData txnData) : base(txnData)
        {
        }

        protected override Element OnImport(DeliverableObject deliverableFile)
        {
            GeoJsonFeature geoJsonData = JsonConvert.DeserializeObject<GeoJsonFeature>(deliverableFile.AsString());

            Document doc = App.UIApplication.ActiveUIDocument.Document;

            // boundary by XYZ coordinates
            List<XYZ> boundaryCoords = new List<XYZ>();

            double minHeight = double.MaxValue;
            foreach (Feature feature in geoJsonData.Features)
            {
                double nodeHeight = feature.Properties.NodeHeight;
                var points = feature.Geometry.Points; //  x, y, z
                // Coordinates are longitude then latitude, so they are passed in swapped order; Z
                // is the feature's node height.
                var xyz = LocationConverter.PointFromLatLng(doc, points[1], points[0], nodeHeight);
                boundaryCoords.Add(xyz);

                if (nodeHeight < minHeight)
                {
                    minHeight = nodeHeight;
                }
            }

            Level newLevel = null;
            // E.g. a lowest node of 120 and a desiredHeight of 2 puts the level at 118.
            double height = minHeight - TopoElement.desiredHeight;
            bool isNewLevel = false;

            // The PM level is always the bottommost level. It should always exist...
            if (null == (newLevel = TopoElement.GetLevel(doc, LEVEL_NAME)))
            {
                // Make the new level...
                newLevel = TopoElement.CreateLevel(doc, height, LEVEL_NAME);
                isNewLevel = true;
            }

            // By default, the imported data's height is zero, so we need to assign an offset
            double savedLevelHeight = 0;
            // An existing level is moved to the new height only while the toposolid is created,
            // then restored to its saved elevation.
            if (!isNewLevel)
            {
                // By default, the elevation should be equal to the minimum height - offset
                // If it's not, we need to update it...
                savedLevelHeight = newLevel.Elevation;
                newLevel.Elevation = height;
            }

            // Make toposolid on existing/created level using xyz coordinates
            PMTopoSolid pmtopo = PMTopoSolid.Create(doc, boundaryCoords, null, newLevel.Id);

            // If we are writing to a new level, we can use 0
            // If we are writing to the existing level, we need to offset based on where the level was wrt the minHeight
            Parameter offsetParam = pmtopo.Topo.get_Parameter(BuiltInParameter.TOPOSURFACE_LEVEL_OFFSET_PARAM);
            if (!isNewLevel)
            {
                newLevel.Elevation = savedLevelHeight;
                // The offset makes up for the restored level, e.g. level at 100, minimum 120 and
                // desiredHeight 2 gives an offset of 18.
                double correctOffset = minHeight - (newLevel.Elevation + TopoElement.desiredHeight);
                offsetParam.Set(correctOffset);
            }
            else
            {
                // The new level was created at the right height, so we can use zero here
                offsetParam.Set(0);
            }

            // Reference the ground level
            Level groundLevel = TopoElement.GetGroundLevel(doc);
            pmtopo.Topo.get_Parameter(BuiltInParameter.TOPOGRAPHY_ELEVATION).Set(groundLevel.Id);

            pmtopo.Topo.Pinned = true;

            // Answering yes makes the new terrain the merge target for later imports.
            if(MessageBox.Show("Set imported terrain as target terrain?", "Message", MessageBoxButton.YesNo) == MessageBoxResult.Yes) {
                MainDialog.Window.UI.Handler.SetTargetTerrainToModel(pmtopo, true);
                MainDialog.Window.UI.Handler.LoadTargetSurface(pmtopo, false);
                MainDialog.Window.UI.Handler.SetTerrainMerge();
            }
            
            return pmtopo.Element;
        }
    }
}
