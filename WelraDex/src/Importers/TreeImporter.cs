/*
 * Places one tree family instance for each GeoJSON point feature and sets each instance's height
 * from NodeHeight. When a terrain was chosen, it drops each tree onto the terrain with a downward
 * ray. The placed trees are grouped, named and pinned.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Creation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WelraDex.Properties;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;




namespace WelraDex.Importers
{
    internal class TreeImporter : GeoJsonImporter
    {
        private FamilySymbol treeSymbol;

        
        /// <summary>
        /// Resolved once per importer from the default directory's parent, its Resources folder and
        /// the Revit version subfolder.
        /// </summary>
        private string rfaPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(Constants.DEFAULT_WELRADEX_REVIT_DIR, "..", "Resources", Constants.REVIT_VERSION, "PM_Tree.rfa")); 


        public TreeImporter(TxnData txnData) : base(txnData)
        {

        }

        protected override Element OnImport(DeliverableObject deliverableFile)
        {
            geoJsonData = JsonConvert.DeserializeObject<GeoJsonFeature>(deliverableFile.AsString());
            
            // Options come from the transaction when its Payload has more than one entry, and
            // otherwise from the file's Options string. With neither, options keeps its earlier
            // value.
            if(txnData.Payload.Count > 1)
            {
                // in build version
                options = txnData.GetOptions();
            }
            else if(geoJsonData.Options != null)
            {
                // in local debug, when your data sorce is the local
                options = JsonConvert.DeserializeObject<JObject>(geoJsonData.Options);
            }
                            
            // Load the tree family
            if (doc.LoadFamily(rfaPath, out Family newFamily))
            {
                // Uses the first type of the newly loaded family.
                var familySymbolId = newFamily.GetFamilySymbolIds().FirstOrDefault();
                treeSymbol = doc.GetElement(familySymbolId) as FamilySymbol;
            }
            else
            {
                //must be loaded already
                treeSymbol = new FilteredElementCollector(doc)
                    .OfClass(typeof(FamilySymbol))
                    .OfCategory(BuiltInCategory.OST_Planting)
                    .FirstOrDefault(e => e.Name == "PM_Tree") as FamilySymbol;
            }

            // Reached when the family neither loads nor exists as a planting type named PM_Tree.
            if (null == treeSymbol)
            {
                throw new Exception("Tree symbol could not be loaded or found.");
            }

            // A family type must be active before instances of it can be placed, and Regenerate
            // makes the activation take effect.
            if (!treeSymbol.IsActive)
            {
                treeSymbol.Activate();
                doc.Regenerate();
            }

            // The intersector exists only after SetTopoSurface, so it is used only under the same
            // _mergeValid check.
            if (_mergeValid)
            {
                intersector = _selectedTopo.GetIntersector();
            }

            List<FamilyInstanceCreationData> treeList =
                new List<FamilyInstanceCreationData>();

            List<double> heightList = new List<double>();
            foreach (Feature feature in geoJsonData.Features)
            {

                FeatureProperties properties = feature.Properties;

                var points = feature.Geometry.Points;


                XYZ xyz = LocationConverter.PointFromLatLng(doc, points[1], points[0], 0);


                if (_mergeValid)
                {
                    // The ray starts 100 internal units above the terrain's highest point and
                    // points straight down, so it hits the surface beneath the tree's XY.
                    XYZ topCoord = new XYZ(xyz.X, xyz.Y, _selectedTopo.MaxHeight() + 100);
                    XYZ direction = -XYZ.BasisZ;
                    var context = intersector.FindNearest(topCoord, direction);

                    // A miss skips the feature before either list is filled, keeping heightList
                    // and treeList aligned index for index.
                    if (context == null)
                    {
                        continue;
                    }
                    xyz = new XYZ(xyz.X, xyz.Y, context.GetReference().GlobalPoint.Z);
                }




                heightList.Add(properties.NodeHeight);

                treeList.Add(
                    new FamilyInstanceCreationData(
                    xyz,
                    treeSymbol,
                    StructuralType.NonStructural
                    ));
            }

            ICollection<ElementId> placedTrees = doc.Create.NewFamilyInstances2(treeList);


            int i = 0;
            // Heights are matched to the placed instances by enumeration order. An instance
            // without a writable GENERIC_HEIGHT keeps its default height.
            foreach (ElementId id in placedTrees)
            {
                FamilyInstance familyInstance = doc.GetElement(id) as FamilyInstance;

                double height = heightList[i];
                Parameter heightParam = familyInstance.get_Parameter(BuiltInParameter.GENERIC_HEIGHT);
                if (heightParam != null && !heightParam.IsReadOnly)
                {
                    heightParam.Set(height);
                }

                i++;
            }

            // An empty set makes OnImport return null, which also stops Execute from switching
            // views.
            if (placedTrees.Count != 0)
            {
                Group newGroup = doc.Create.NewGroup(placedTrees);
                newGroup.GroupType.Name = GF.UniqueGroupName(doc, "PM - " + txnData.Type);
                // The null-conditional skips the comment when the group has no comments parameter.
                newGroup.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set($"WelraDex Source: {txnData.Source}");
                newGroup.Pinned = true;
                return newGroup;
            }
            else
            {
                PMMessages.ShowWarning("No data overlaps your target terrain. Please ensure the correct terrain is being targeted.", MessageBoxButton.OK);
                return null;
            }

        }
    }

}
