/*
 * Imports building footprints as Revit DirectShapes. When the transaction options turn height on,
 * footprints become extruded solids set onto a selected topography; otherwise the base GeoJSON
 * importer handles them. In 3D mode, features without a relation id are imported one at a time,
 * while features that share a relation id are held back and imported together in
 * AddRelationFeatures. StandardPolygonDs casts vertical rays onto the topography and lowers the
 * shared _surface_z field to the lowest hit. Each caller resets that field before importing and
 * reads it afterwards to lift the new elements, deleting them when no ray hit ground.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace WelraDex.Importers
{
    class BuildingImporter : GeoJsonImporter
    {
        /// <summary>
        /// Set only by the constructor from the "height_enabled" option; while it is false every
        /// override passes straight through to the base importer.
        /// </summary>
        bool _buildingsAre3D = false;

        /// <summary>
        /// Created in OnImport only when _mergeValid holds, and StandardPolygonDs reads it only
        /// under that same condition.
        /// </summary>
        ReferenceIntersector _intersector;
        /// <summary>
        /// Holds features grouped by relation id in arrival order; AddDataFeature fills it and
        /// AddRelationFeatures consumes it.
        /// </summary>
        Dictionary<string, List<Feature>> _relations = new Dictionary<string, List<Feature>>();


        /// <summary>
        /// Positive infinity means no ground hit yet, and every hit can only lower it, so after an
        /// import it holds the minimum ground elevation found: hits at 12.0 and 9.5 leave 9.5.
        /// </summary>
        double _surface_z = double.PositiveInfinity;

        public BuildingImporter(TxnData txnData) : base(txnData) {
            var options = txnData.GetOptions();

            if (options != null)
            {
                // A null options object or a missing key leaves the importer in 2D mode.
                if(options.TryGetValue("height_enabled", out var heightEnabled))
                    _buildingsAre3D = heightEnabled.Value<bool>();
            }
        }

        protected override Element OnImport(DeliverableObject deliverableFile)
        {
            if (_mergeValid)
            {
                _intersector = _selectedTopo.GetIntersector();
            }

            return base.OnImport(deliverableFile);
        }

        public override void AddDataFeature(Feature feature, List<ElementId> sharedIdList)
        {
            if (_buildingsAre3D)
            {
                string relationId = feature.Properties.RelationId;

                if (relationId != null)
                {
                    if (!_relations.ContainsKey(relationId))
                        _relations[relationId] = new List<Feature>();

                    // Only deferred here; nothing reaches sharedIdList for these features until
                    // AddRelationFeatures runs.
                    _relations[relationId].Add(feature);
                }
                else
                {
                    // Import without the relation (in such cases the base height is computed using the ground altitude for
                    // each feature)

                    _surface_z = double.PositiveInfinity;

                    var newFeatures = new List<ElementId>();
                    base.AddDataFeature(feature, newFeatures);

                    if (_mergeValid)
                    {
                        // The geometry was built at its base height, so moving it up by the lowest
                        // ground elevation beneath it puts its base on the topography.
                        if (_surface_z < double.PositiveInfinity)
                        {
                            XYZ move_vector = new XYZ(0, 0, _surface_z);

                            ElementTransformUtils.MoveElements(doc, newFeatures, move_vector);

                            sharedIdList.AddRange(newFeatures);
                        }
                        else
                        {
                            // No ray hit the topography, so the footprint lies off it, and its
                            // elements are removed instead of being reported.
                            if (newFeatures.Count > 0)
                                doc.Delete(newFeatures);
                        }
                    } else
                    {
                        // Without a topography to merge with, the elements stay at their base
                        // height.
                        sharedIdList.AddRange(newFeatures);
                    }
                }
            } 
            else
            {
                base.AddDataFeature(feature, sharedIdList);
            }
        }

        protected override void AddRelationFeatures(List<ElementId> sharedIdList)
        {
            if (_buildingsAre3D)
            {
                // All features of one relation share a single minimum, so every part moves by the
                // same amount and keeps its height relative to the others.
                foreach (var (relationId, features) in _relations)
                {
                    var newFeatures = new List<ElementId>();

                    // Import with the relation (in such cases the base height is computed using the lowest ground altitude at any
                    // point of any of the related features)

                    _surface_z = double.PositiveInfinity;

                    foreach (var feature in features) 
                    {
                        base.AddDataFeature(feature, newFeatures);
                    }

                    if (_mergeValid)
                    {
                        if (_surface_z < double.PositiveInfinity)
                        {
                            XYZ move_vector = new XYZ(0, 0, _surface_z);

                            ElementTransformUtils.MoveElements(doc, newFeatures, move_vector);
                        } else
                        {
                            if (newFeatures.Count > 0)
                                doc.Delete(newFeatures);           
                            
                            // Skips the AddRange below so that ids of deleted elements are never
                            // reported.
                            continue;
                        }
                    }

                    sharedIdList.AddRange(newFeatures);
                }
            }
        }

        protected override void ImportPolygonCoords(List<List<List<double>>> polygon, List<ElementId> sharedIdList, DirectShapeType importType, Material mat, FeatureProperties properties)
        {
            if (_buildingsAre3D)
            {
                // In 3D mode each polygon becomes exactly one DirectShape built by
                // StandardPolygonDs, bypassing the base polygon path.
                DirectShape dirshape = StandardPolygonDs(polygon, importType, mat, properties);
                sharedIdList.Add(dirshape.Id);
            } else
            {
                base.ImportPolygonCoords(polygon, sharedIdList, importType, mat, properties);
            }
        }

        protected override DirectShape StandardPolygonDs(List<List<List<double>>> polygon, DirectShapeType importType, Material mat, FeatureProperties properties)
        {
            if (_buildingsAre3D)
            {
                XYZ normal = XYZ.BasisZ;

                IList<CurveLoop> loops = createProfileLoops(polygon, normal, properties.BaseHeight);

                if(_mergeValid)
                {
                    // Compute the minimum surface elevation

                    foreach (CurveLoop curveLoop in loops)
                    {
                        foreach (var curve in curveLoop)
                        {
                            var pt_start = curve.GetEndPoint(0);

                            // The ray starts 100 units above the topography's maximum height so
                            // that it begins above the surface. Only the start point of each curve
                            // is sampled, so ground lying between vertices does not count toward
                            // the minimum.
                            var origin = new XYZ(pt_start.X, pt_start.Y, _selectedTopo.MaxHeight() + 100);

                            var direction = -XYZ.BasisZ;

                            var context = _intersector.FindNearest(origin, direction);

                            if (context != null)
                            {
                                var z = context.GetReference().GlobalPoint.Z;

                                if (z < _surface_z)
                                    _surface_z = z;
                            }
                        }
                    }
                }

                var height = properties.Height;

                // Replaces a zero or negative height with 0.1 so the extrusion still has
                // thickness.
                if(height <= 0)
                    height = 0.1;

                var faces = GeometryCreationUtilities.CreateExtrusionGeometry(loops, normal, height)
                                    .Faces.Cast<Face>()
                                    .ToList();

                // Fix the winding of the vertical lines

                var builder = new TessellatedShapeBuilder();
                // Passing true opens the face set as a solid.
                builder.OpenConnectedFaceSet(true);

                foreach (var face in faces)
                {
                    var edge_loops = face.GetEdgesAsCurveLoops();

                    var loop_pts = new List<IList<XYZ>>();

                    foreach (var curveLoop in edge_loops)
                    {
                        var curve_pts = new List<XYZ>();

                        // Tesselate the points

                        foreach (var curve in curveLoop)
                        {
                            // In a closed loop each curve's first tessellated point repeats the
                            // previous curve's end point, so Skip(1) keeps every vertex exactly
                            // once.
                            curve_pts.AddRange(curve.Tessellate().Cast<XYZ>().Skip(1));
                        }

                        loop_pts.Add(curve_pts);
                    }

                    var tface = new TessellatedFace(loop_pts, mat.Id);
                    builder.AddFace(tface);
                }

                builder.CloseConnectedFaceSet();
                builder.Build();
                var builderResult = builder.GetBuildResult();

                var outerFaceArray = builderResult.GetGeometricalObjects();

                return CreateDirectShape(importType, outerFaceArray);
            }
            else
            {
                return base.StandardPolygonDs(polygon, importType, mat, properties);
            }
        }
    }
}
