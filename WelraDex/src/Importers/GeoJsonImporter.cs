using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.Exceptions;
using DM;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WelraDex.DataStructures;
using WelraDex.utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace WelraDex.Importers
{
    /// <summary>
    /// Imports one GeoJSON deliverable as Generic Model DirectShapes. When a terrain has been
    /// chosen and merging is allowed (_mergeValid), areas are intersected with the terrain solid
    /// and lines are draped onto it. Otherwise both are laid flat at a height set by their z-index.
    /// </summary>
    internal class GeoJsonImporter : Importer
    {
        private const string DEFAULT_FEATURE_COLOR = "#ffffff";
        protected GeoJsonFeature geoJsonData;
        protected JObject options;


        /// <summary>
        /// Cached terrain solid. It is valid only while _prevTargetId matches the terrain element
        /// it was built from, so several polygons in one import reuse one solid.
        /// </summary>
        protected Solid _topoSolid;
        protected ElementId _prevTargetId;
        /// <summary>
        /// Keeps the boolean-failure message to one per import. OnImport resets it, and the polygon
        /// merge path sets it.
        /// </summary>
        private bool _boolErrorShown;


        protected ReferenceIntersector intersector;
        protected Document doc;

        public GeoJsonImporter(TxnData txnData) : base(txnData)
        {
            doc = App.UIApplication.ActiveUIDocument.Document;
        }

        protected override Element OnImport(DeliverableObject deliverableFile)
        {
            // The whole deliverable is read as a single object. Its Features list is walked below
            // and must not be null.
            geoJsonData = JsonConvert.DeserializeObject<GeoJsonFeature>(deliverableFile.AsString());

            // Options given with the transaction, when the payload holds more than one entry, take
            // precedence over options embedded in the file.
            if (txnData.Payload.Count > 1)
            {
                options = txnData.GetOptions();
            }
            else if (geoJsonData.Options != null)
            {
                options = JsonConvert.DeserializeObject<JObject>(geoJsonData.Options);
            }

            // The intersector must exist before any feature is handled, because both draping and
            // ApplyTopoElevationToPoint use it whenever _mergeValid is true.
            if (_mergeValid)
            {
                intersector = _selectedTopo.GetIntersector();
            }

            var sharedIdList = new List<ElementId>();

            // Reset per import so the merge error is shown again on the next file.
            _boolErrorShown = false;

            foreach (var feature in geoJsonData.Features)
            {
                AddDataFeature(feature, sharedIdList);
            }

            // Runs after all plain features so that subclasses can add elements that depend on
            // them to the same group.
            AddRelationFeatures(sharedIdList);

            // An empty list cannot be grouped. When nothing was created, no group is made and null
            // is returned.
            if (sharedIdList.Count > 0)
            {
                var grp = doc.Create.NewGroup(sharedIdList);

                // The group type name is made unique per document so repeated imports of the same
                // type do not collide.
                grp.GroupType.Name = GF.UniqueGroupName(doc, $"PM - {txnData.Type}");
                grp.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set("WelraDex Source: "+txnData.Source);
                // Pinned so the imported set is not moved by accident.
                grp.Pinned = true;
                return grp;
            }
            return null;
        }

        protected virtual void AddRelationFeatures(List<ElementId> sharedIdList) {}


        /// <summary>
        /// Skips anything whose type is not "Feature". Geometry types other than the four listed
        /// are silently ignored, though the type and material are still created for them first.
        /// </summary>
        public virtual void AddDataFeature(Feature feature, List<ElementId> sharedIdList)
        {
            if (feature.Type != "Feature")
            {
                return;
            }
            // One DirectShapeType per category name. GetImportType reuses an existing type with
            // that exact name.
            var importCatName = $"WelraDex - {feature.Properties.Category}";
            var importType = GetImportType(importCatName);
            Material newMaterial = GetFeatureMaterial(feature, importCatName);
            var geometryType = feature.Geometry.Type;
            if (geometryType == "MultiPolygon")
            {
                ImportMultiPolygon(feature, importType, newMaterial, sharedIdList);
            }
            else if (geometryType == "Polygon")
            {
                ImportPolygon(feature, importType, newMaterial, sharedIdList);
            }
            else if (geometryType == "MultiLineString")
            {
                ImportMultiLineString(feature, importType, newMaterial, sharedIdList);
            }
            else if (geometryType == "LineString")
            {
                ImportLineString(feature, importType, newMaterial, sharedIdList);
            }
        }

        private void ImportMultiPolygon(Feature feature, DirectShapeType importType, Material newMat, List<ElementId> sharedIdList)
        {
            foreach (var polygon in feature.Geometry.MultiPolygonCoordinates)
            {
                ImportPolygonCoords(polygon, sharedIdList, importType, newMat, feature.Properties);
            }
            ImportAdditionalGeom(feature, importType, newMat, sharedIdList);
        }

        protected void ImportPolygon(Feature feature, DirectShapeType importType, Material newMat, List<ElementId> sharedIdList)
        {
            var polygon = feature.Geometry.PolygonCoordinates;
            ImportPolygonCoords(polygon, sharedIdList, importType, newMat, feature.Properties);
            ImportAdditionalGeom(feature, importType, newMat, sharedIdList);
        }

        private void ImportMultiLineString(Feature feature, DirectShapeType importType, Material newMat, List<ElementId> sharedIdList)
        {
            foreach (var line in feature.Geometry.MultiLineStringCoordinates)
            {
                ImportLineStringCoords(line, sharedIdList, importType, newMat, feature.Properties);
            }
            ImportAdditionalGeom(feature, importType, newMat, sharedIdList);
        }

        protected void ImportLineString(Feature feature, DirectShapeType importType, Material newMat, List<ElementId> sharedIdList)
        {
            var line = feature.Geometry.LineStringCoordinates;
            ImportLineStringCoords(line, sharedIdList, importType, newMat, feature.Properties);
            ImportAdditionalGeom(feature, importType, newMat, sharedIdList);
        }

        /// <summary>
        /// Builds one DirectShape out of all entries in the feature's additionalGeom array. Each
        /// entry holds "points" as [lng, lat, metres] triples and "polygons" as a flat triangle
        /// index list. An entry without "polygons" or "points" will fail when indexed.
        /// </summary>
        protected virtual void ImportAdditionalGeom(Feature feature, DirectShapeType importType, Material newMat, List<ElementId> sharedIdList)
        {
            JArray additionalGeom = feature.Properties.AdditionalGeom;
            if (additionalGeom == null) return;

            TessellatedShapeBuilder builder = new TessellatedShapeBuilder();
            Material material = newMat;
            // With more than one entry, the first entry always takes the feature's own material
            // and ignores its "color". Later entries, or a single entry, use their own colour when
            // one is given.
            bool hasMultipleMats = additionalGeom.Count > 1;

            for (int i = 0; i < additionalGeom.Count; i++)
            {
                JToken geom = additionalGeom[i];

                // 1. Extract Data
                List<XYZ> points = geom["points"]?.Select(lnglat =>
                    LocationConverter.PointFromLatLng(
                        doc,
                        (double)lnglat[1],      // Latitude
                        (double)lnglat[0],      // Longitude
                        ((double)lnglat[2]).ToInternalUnits(UnitTypeId.Meters) // Z
                    )).ToList();

                List<int> indices = geom["polygons"]?.ToObject<List<int>>();
                if (hasMultipleMats && i == 0)
                {
                    material = newMat;
                }
                else if ((string)geom["color"] is string rawColor)
                {
                    material = GetRoofMaterial(rawColor);
                }
                else
                {
                    material = newMat;
                }

                // Each entry becomes its own connected face set inside the shared builder.
                builder.OpenConnectedFaceSet(true);
                // Indices are read in threes, so the list length is expected to be a multiple of
                // 3. For example, [0,1,2,2,3,0] gives two triangles.
                for (int j = 0; j < indices.Count; j += 3)
                {
                    int i1 = indices[j], i2 = indices[j + 1], i3 = indices[j + 2];

                    builder.AddFace(new TessellatedFace(
                        new List<XYZ> { points[i1], points[i2], points[i3] },
                        material.Id
                    ));
                }
                builder.CloseConnectedFaceSet();
            }
            // Build is called with the builder's default target and fallback; the resulting
            // objects go into a single DirectShape.
            builder.Build();
            var geometricalObjects = builder.GetBuildResult().GetGeometricalObjects();

            var ds = CreateDirectShape(importType, geometricalObjects);

            sharedIdList.Add(ds.Id);
        }

        protected virtual void ImportLineStringCoords(List<List<double>> line, List<ElementId> sharedIdList, DirectShapeType importType, Material mat, FeatureProperties properties)
        {
            DirectShape ds = null;

            // Draped lines are built from many short segments; flat lines are built from one
            // segment per input pair.
            if (_mergeValid)
            {
                var geomObjects = DensifyAndDrapeLineString(line, importType, mat, properties);
                ds = CreateDirectShape(importType, geomObjects);
            }
            else
            {
                ds = StandardLineStringDs(line, importType, mat, properties);
            }

            if (ds != null)
            {
                sharedIdList.Add(ds.Id);
            }
        }

        /// <summary>
        /// Converts a polyline to terrain-following segments of at most about maxLength feet.
        /// Coordinates arrive as [lng, lat], so index 1 is passed as latitude. A line with no
        /// resulting segment gives an empty list, and so an empty shape.
        /// </summary>
        private List<GeometryObject> DensifyAndDrapeLineString(List<List<double>> line, DirectShapeType importType, Material mat, FeatureProperties properties)
        {
            double maxLength = 2.0; // feet

            var geomValues = new List<GeometryObject>();
            XYZ prev = null;
            int i = 0;
            foreach (var point in line)
            {
                var current = LocationConverter.PointFromLatLng(doc, point[1], point[0], 0);
                current = ApplyTopoElevationToPoint(current);
                i++;
                if (prev == null)
                {
                    prev = current;
                }
                else
                {
                    double distance = prev.DistanceTo(current);
                    
                    // Points closer than Revit's short-curve tolerance cannot form a Line. They
                    // are skipped, except that a too-close final point replaces the end of the
                    // previous segment so the line still reaches it. This assumes at least one
                    // segment already exists.
                    if (distance < App.UIApplication.Application.ShortCurveTolerance)
                    {
                        // check for last point. if it is the last point then extend the 
                        // previous point
                        if(i == line.Count)
                        {
                            // Replace last line with extended one to cover cut off geom
                            int lastIndex = geomValues.Count - 1;
                            var lastLine = (Line)geomValues[lastIndex];
                            geomValues.RemoveAt(lastIndex);
                            geomValues.Add(Line.CreateBound(lastLine.GetEndPoint(0), current));
                        }
                        continue;
                    }

                    try
                    {
                        // Insert intermediate points every 2 US feet (~60 cm)
                        if (distance > maxLength)
                        {
                            // Splits into equal steps no longer than about maxLength. For example,
                            // a distance of 5 ft gives floor(2.5) = 2 steps of 2.5 ft each.
                            double num_inter = Math.Floor(distance / maxLength);
                            double stepLength = distance / num_inter;
                            XYZ stepDirection = (current - prev).Normalize();
                            for (int s = 0; s < num_inter; s++)
                            {
                                // The step is taken in 3D along the original prev→current
                                // direction from the already draped prev. Each intermediate point
                                // is then re-projected onto the terrain.
                                XYZ inter = prev + (stepDirection * stepLength);
                                inter = ApplyTopoElevationToPoint(inter);
                                geomValues.Add(Line.CreateBound(prev, inter));
                                // Advancing prev keeps the segments chained. Because the direction
                                // is fixed, the last step can land at or near current, and the
                                // remaining segment below can then be very short or throw; the
                                // catch covers that case.
                                prev = inter; //set to continue else too heavy
                            }
                        }
                        // Add remaining segment
                        geomValues.Add(Line.CreateBound(prev, current));
                        prev = current;
                    }
                    catch
                    {
                        // On a creation failure at the final point, the last segment is stretched
                        // to reach current. Failures at other points drop that point and keep prev
                        // unchanged.
                        if (i == line.Count)
                        {
                            int lastIndex = geomValues.Count - 1;
                            var lastLine = (Line)geomValues[lastIndex];
                            geomValues.RemoveAt(lastIndex);
                            geomValues.Add(Line.CreateBound(lastLine.GetEndPoint(0), current));
                        }
                    }
                }
            }

            if (geomValues != null && geomValues.Count >= 1)
            {

                return geomValues;

            }
            else
            {
                return new List<GeometryObject>();
            }
        }

        /// <summary>
        /// Projects a point vertically onto the terrain. The ray starts 100 units above the
        /// terrain's maximum height and points straight down, so the first hit is the top surface.
        /// With no hit, the point is returned unchanged.
        /// </summary>
        protected XYZ ApplyTopoElevationToPoint(XYZ point)
        {
            double z;
            var ray_origin = new XYZ(point.X, point.Y, _selectedTopo.MaxHeight() + 100);
            var ray_dir = -XYZ.BasisZ;
            var reference = intersector.FindNearest(ray_origin, ray_dir);
            if(reference != null)
            {
                z = reference.GetReference().GlobalPoint.Z;
                return new XYZ(point.X, point.Y, z);
            }
            else
            {
                return point;
            }
        }

        /// <summary>
        /// Virtual function for inheritance from subclasses
        /// </summary>
        /// <param name="polygon">the polygon coordinates to import</param>
        /// <param name="sharedIdList">the idList of the created element</param>
        /// <param name="importType">the Importtype for DS creation</param>
        /// <param name="mat">the material for the shape</param>
        /// <param name="properties">the properties from the source data</param>
        protected virtual void ImportPolygonCoords(List<List<List<double>>> polygon, List<ElementId> sharedIdList, DirectShapeType importType, Material mat, FeatureProperties properties)
        {
            // Merge path. The footprint is extruded through the full height range of the terrain
            // (10 below its minimum to 10 above its maximum) and intersected with the terrain
            // solid. The result is the piece of terrain under the polygon, whose top follows the
            // ground.
            DirectShape ds = null;

            if (_mergeValid)
            {
                try
                {
                    var extrude_dir = XYZ.BasisZ;
                    int z_index = (properties?.ZIndex ?? 0);

                    double max = _selectedTopo.MaxHeight() + 10;
                    double min = _selectedTopo.MinHeight() - 10;
                    double height = (max) - (min);

                    //get the solid from profile
                    Solid newSolid = GeometryCreationUtilities.CreateExtrusionGeometry(createProfileLoops(polygon, extrude_dir, min), extrude_dir, height);

                    //get the toposurface solid
                    Solid existingSolid = GetToposurfaceSolid(_selectedTopo);

                    //keep only the part of the polygon solid inside the topo
                    Solid intersectSolid = BooleanOperationsUtils.ExecuteBooleanOperation(newSolid, existingSolid, BooleanOperationsType.Intersect);

                    if (!(intersectSolid is null) && intersectSolid.Volume > 0)
                    {
                        // Raised by one tenth of desiredHeight per z-index step, so higher layers
                        // sit above lower ones. For example, z-index 3 lifts by 0.3·desiredHeight.
                        double translateZ = TopoElement.desiredHeight * (z_index) / 10;

                        // Non-subelement terrains other than TopographySurface get an extra full
                        // desiredHeight lift.
                        if (!_selectedTopo.IsSubElement() && _selectedTopo.Element.GetType() != typeof(TopographySurface))
                        {
                            translateZ += TopoElement.desiredHeight;
                        }

                        Transform translate = Transform.CreateTranslation(
                            new XYZ(0, 0, translateZ)
                        );

                        Solid translatedSolid = SolidUtils.CreateTransformed(intersectSolid, translate);

                        // The raised piece is cut back by the terrain so that only the slab above
                        // the ground remains. If the cut returns nothing usable, the uncut raised
                        // piece is kept.
                        if (_selectedTopo.Element.GetType() == typeof(TopographySurface) || !_selectedTopo.IsSubElement())
                        {
                            //cut off the part of the translated solid that is still inside the topo
                            Solid boolSolid = BooleanOperationsUtils.ExecuteBooleanOperation(translatedSolid, existingSolid, BooleanOperationsType.Difference);
                            if (!(boolSolid is null) && boolSolid.Volume > 0)
                            {
                                translatedSolid = boolSolid;
                            }
                        }

                        // The solid's faces are re-tessellated into a TessellatedShapeBuilder
                        // rather than used directly, so that the material id can be applied to
                        // every face.
                        var translatedFaces = translatedSolid.Faces.Cast<Face>().ToList();
                        
                        
                        TessellatedShapeBuilder builder = new TessellatedShapeBuilder();
                        builder.OpenConnectedFaceSet(true);
                        foreach (Face face in translatedFaces)
                        {
                            IList<CurveLoop> faceLoops = face.GetEdgesAsCurveLoops();

                            var newLoops = new List<IList<XYZ>>();
                            foreach (CurveLoop loop in faceLoops)
                            {
                                var loopPoints = new List<XYZ>();
                                foreach (Curve curve in loop)
                                {
                                    // Skip(1) drops each curve's start point, which equals the
                                    // previous curve's end point, so loops have no duplicated
                                    // vertices.
                                    loopPoints.AddRange(curve.Tessellate().Cast<XYZ>().Skip(1));
                                }
                                newLoops.Add(loopPoints);
                            }


                            TessellatedFace ts = new TessellatedFace(newLoops, mat.Id);
                            builder.AddFace(ts);
                        }
                        builder.CloseConnectedFaceSet();
                        builder.Build();
                        var geometricalObjects = builder.GetBuildResult().GetGeometricalObjects();

                        ds = CreateDirectShape(importType, geometricalObjects);
                    }
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException e)
                {
                    // Revit's exceptions are caught here, invalid operations and invalid arguments
                    // (an empty profile, no terrain solid) alike. A boolean failure and any other
                    // failure both fall back to a flat polygon. Either message is shown at most
                    // once per import, because both branches check and set the same flag.
                    if (e.Message.Contains("Boolean operation"))
                    {
                        if (!_boolErrorShown)
                        {
                            PMMessages.ShowErrorMessage("Revit was unable to merge all objects with the terrain. Some of the imported objects will be flat 2D as a result.", MessageBoxButton.OK);
                            _boolErrorShown = true;
                        }
                    }
                    else if (!_boolErrorShown)
                    {
                        PMMessages.ShowWarning("Revit had an unexpected error. Some of the imported objects will be flat 2D as a result.", MessageBoxButton.OK);
                        _boolErrorShown = true;
                    }

                    ds = StandardPolygonDs(polygon, importType, mat, properties);
                }
            }
            else
            {
                ds = StandardPolygonDs(polygon, importType, mat, properties);
            } //end if else

            if (ds != null)
            {
                sharedIdList.Add(ds.Id);
            }
            
        }

        /// <summary>
        /// Virtual function for inheritance
        /// </summary>
        /// <param name="polygon">polygon coords to be imported</param>
        /// <param name="importType">importtype for DS creation</param>
        /// <param name="mat">material thats attached to the DS</param>
        /// <param name="properties">the properties json from geojson</param>
        /// <returns>A DirectShape based on the polygon coordinates, or null when no geometry could be built.</returns>
        protected virtual DirectShape StandardPolygonDs(List<List<List<double>>> polygon, DirectShapeType importType, Material mat, FeatureProperties properties)
        {
            var extrude_dir = XYZ.BasisZ;
            int z_index = (properties?.ZIndex ?? 0);
            double z_value = (TopoElement.desiredHeight * (z_index)) / 10;

            var profileLoops = createProfileLoops(polygon, extrude_dir, z_value);


            TessellatedShapeBuilder builder = new TessellatedShapeBuilder();
            builder.OpenConnectedFaceSet(true);
            List<IList<XYZ>> newLoops = new List<IList<XYZ>>();
            foreach (CurveLoop loop in profileLoops)
            {
                var loopPoints = new List<XYZ>();
                foreach (Curve curve in loop)
                {
                    loopPoints.AddRange(curve.Tessellate().Cast<XYZ>().Skip(1));
                }
                newLoops.Add(loopPoints);
            }
            // verify that the newLoops makes sense
            if (newLoops.Count > 0) // theres faces in it
            {
                TessellatedFace ts = new TessellatedFace(newLoops, mat.Id);
                builder.AddFace(ts);
            }
            builder.CloseConnectedFaceSet();    
            builder.Build();
            IList<GeometryObject> geometricalObjects;
            try
            {
                geometricalObjects = builder.GetBuildResult().GetGeometricalObjects();
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                geometricalObjects = TriangulateFaces(newLoops, mat);
            }


            return geometricalObjects == null ? null : CreateDirectShape(importType, geometricalObjects);
        }

        protected virtual DirectShape StandardLineStringDs(List<List<double>> line, DirectShapeType importType, Material mat, FeatureProperties properties)
        {
            int z_index = (properties?.ZIndex ?? 0);
            double z_value = (TopoElement.desiredHeight * (z_index)) / 10;

            var linestring = createLineCurve(line, z_value);

            return CreateDirectShape(importType, linestring);
        }

        /// <summary>
        /// Triangulates an outer loop plus hole contours with LibTess2 and returns an open face set
        /// of triangles. The first loop must be the outer boundary and needs at least 3 points. Any
        /// failure is logged and gives null.
        /// </summary>
        private IList<GeometryObject> TriangulateFaces(IList<IList<XYZ>> faceLoops, Material mat)
        {
            try
            {
                int axisCount = 3;

                //Tesselate the face into a series of triangles which are stored in a mesh
                using (LibTess2Wrapper tess = new LibTess2Wrapper())
                {
                    TessellatedShapeBuilder triangleBuilder = new TessellatedShapeBuilder();
                    triangleBuilder.OpenConnectedFaceSet(false);

                    //Revit appears to always have the outer boundary as the first curveloop here. 
                    IList<XYZ> outerCurve = faceLoops[0];
                    if (outerCurve.Count < 3)
                        throw new Exception("Not enough points to tesselate");
                    // Flattened as x,y,z per vertex for the tessellator. float precision applies
                    // to the model coordinates here.
                    float[] vertices = new float[outerCurve.Count * axisCount];
                    for (int v = 0; v < outerCurve.Count; v++)
                    {
                        XYZ p = outerCurve[v];
                        vertices[v * axisCount] = (float)p.X;
                        vertices[v * axisCount + 1] = (float)p.Y;
                        vertices[v * axisCount + 2] = (float)p.Z;
                    }
                    tess.AddContour(vertices);

                    foreach (IList<XYZ> contourLoop in faceLoops.Skip(1))
                    {
                        float[] vertices2 = new float[contourLoop.Count * axisCount];
                        for (int v2 = 0; v2 < contourLoop.Count; v2++)
                        {
                            XYZ p2 = contourLoop[v2];
                            vertices2[v2 * axisCount] = (float)p2.X;
                            vertices2[v2 * axisCount + 1] = (float)p2.Y;
                            vertices2[v2 * axisCount + 2] = (float)p2.Z;
                        }
                        tess.AddContour(vertices2);
                    }

                    if (!tess.Tesselate())
                        throw new Exception("Failed to Tesselate points");

                    // Requests polygons of axisCount = 3 vertices, that is, triangles. The same
                    // constant also serves as the stride of the vertex array.
                    var triangleIndices = tess.GetElements(axisCount);
                    var verticesOut = tess.GetVertices();

                    for (int i = 0; i < triangleIndices.Count() / axisCount; i++)//axisCount is equal to number of vertices per triangle
                    {
                        int index1 = triangleIndices[i * axisCount];
                        int index2 = triangleIndices[i * axisCount + 1];
                        int index3 = triangleIndices[i * axisCount + 2];

                        List<XYZ> verts = new List<XYZ>();

                        var point1 = new XYZ(verticesOut[index1 * axisCount], verticesOut[index1 * axisCount + 1], verticesOut[index1 * axisCount + 2]);
                        verts.Add(point1);
                        var point2 = new XYZ(verticesOut[index2 * axisCount], verticesOut[index2 * axisCount + 1], verticesOut[index2 * axisCount + 2]);
                        verts.Add(point2);
                        var point3 = new XYZ(verticesOut[index3 * axisCount], verticesOut[index3 * axisCount + 1], verticesOut[index3 * axisCount + 2]);
                        verts.Add(point3);

                        var triangle = new TessellatedFace(verts, mat.Id);
                        triangleBuilder.AddFace(triangle);
                    }

                    triangleBuilder.CloseConnectedFaceSet();
                    triangleBuilder.Build();
                    var result = triangleBuilder.GetBuildResult();
                    return result.GetGeometricalObjects();
                }
            }
            catch (Exception e)
            {
                Logger.Log(e, Logger.Type.DEBUG);
                return null;
            }
        }

        /// <summary>
        /// Every imported element is a Generic Model DirectShape tagged with the application id and
        /// the type name, and named after the type.
        /// </summary>
        protected DirectShape CreateDirectShape(DirectShapeType importType, IList<GeometryObject> objects)
        {
            DirectShape ds = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
            ds.ApplicationId = "WelraDex";
            ds.ApplicationDataId = importType.Name;
            ds.SetTypeId(importType.Id);
            ds.SetShape(objects);
            ds.Name = importType.Name;
            return ds;
        }

        /// <summary>
        /// Returns a closed solid for the terrain, built once per terrain element and then cached.
        /// A direct solid with volume is preferred. Otherwise one is assembled from the surface
        /// meshes of the host and its sub-regions.
        /// </summary>
        private Solid GetToposurfaceSolid(TopoElement topo)
        {
            if(_prevTargetId == topo.Element.Id)
            {
                return _topoSolid;
            }
            
            Options options = new Options();
            options.ComputeReferences = true;
            options.IncludeNonVisibleObjects = false;
            GeometryElement geoElement = topo.GeoElement(options);

            if (geoElement != null)
            {
                foreach (GeometryObject geomObject in geoElement)
                {
                    _topoSolid = geomObject as Solid;
                    if (_topoSolid != null && _topoSolid.Volume > 0)
                    {
                        _prevTargetId = topo.Element.Id; //if it has a volume ready to cut
                        return _topoSolid;
                    }
                }
            }
            
            //1) ADV case. if solid is null, its likely because there are Topo SubDs/holes!!
            List<Mesh> allMeshes = GetMeshesFromElement(geoElement);

            // 2. Loop through Sub-Regions
            // Internal holes (SubDs) are NOT part of the host's geometry
            foreach (ElementId subId in ((TopographySurface)topo.Element).GetHostedSubRegionIds())
            {
                Element subElem = doc.GetElement(subId);
                if (subElem == null) continue;

                GeometryElement subGeoElem = subElem.get_Geometry(options);
                allMeshes.AddRange(GetMeshesFromElement(subGeoElem));
            }

            // 3. Find Boundary Edges
            // We find edges that are NOT shared by any other triangle across ALL meshes
            List<Line> boundaryEdges = GetBoundaryEdges(allMeshes);

            // 4. Create the Final Solid
            _topoSolid = CreateSolidTessellated(allMeshes, boundaryEdges, topo.MinHeight() - 8);
            
            //end special case for ADV
            _prevTargetId = topo.Element.Id;
            
            return _topoSolid;
        }

        /// <summary>
        /// Retrieves all Mesh objects from the provided GeometryElement, including instanced geometry.
        /// </summary>
        /// <param name="geoElement">
        /// The <see cref="GeometryElement"/> to extract Mesh geometry from. Can include both direct Mesh objects and GeometryInstances containing Meshes.
        /// </param>
        /// <returns>
        /// A list of <see cref="Mesh"/> objects found in the input GeometryElement. Returns an empty list if none are found.
        /// </returns>
        protected List<Mesh> GetMeshesFromElement(GeometryElement geoElement)
        {
            var meshes = new List<Mesh>();
            if (geoElement == null) return meshes;

            foreach (GeometryObject obj in geoElement)
            {
                if (obj is Mesh m && m.NumTriangles > 0)
                {
                    meshes.Add(m);
                }
                else if (obj is GeometryInstance instance)
                {
                    GeometryElement instGeo = instance.GetInstanceGeometry();
                    foreach (GeometryObject instObj in instGeo)
                    {
                        if (instObj is Mesh instMesh && instMesh.NumTriangles > 0)
                        {
                            meshes.Add(instMesh);
                        }
                    }
                }
            }
            return meshes;
        }

        /// <summary>
        /// Extracts all unique boundary edges from a collection of Mesh objects.
        /// </summary>
        /// <param name="allMeshes">
        /// The list of <see cref="Mesh"/> objects to process. Each mesh is tessellated and its 
        /// triangles are analyzed to identify edges that are not shared with other meshes.
        /// </param>
        /// <returns>
        /// A list of <see cref="Line"/> objects representing the boundary edges of the input meshes.
        /// </returns>
        private List<Line> GetBoundaryEdges(List<Mesh> allMeshes)
        {
            var edgeMap = new Dictionary<string, (Line line, int count)>();

            foreach (var mesh in allMeshes)
            {
                for (int i = 0; i < mesh.NumTriangles; i++)
                {
                    var triangle = mesh.get_Triangle(i);
                    for (int j = 0; j < 3; j++)
                    {
                        XYZ p1 = triangle.get_Vertex(j);
                        XYZ p2 = triangle.get_Vertex((j + 1) % 3);

                        // Degenerate edges shorter than 0.001 ft are ignored so they are not
                        // counted as boundary.
                        if (p1.DistanceTo(p2) < 0.001) continue;

                        // The key rounds to 5 decimals, so edges from adjacent meshes that match
                        // within that precision are counted as one shared edge.
                        string key = GetSpatialKey(p1, p2);

                        if (edgeMap.ContainsKey(key))
                        {
                            var existing = edgeMap[key];
                            edgeMap[key] = (existing.line, existing.count + 1);
                        }
                        else
                        {
                            edgeMap[key] = (Line.CreateBound(p1, p2), 1);
                        }
                    }
                }
            }

            // Observation: In grid-based topography, interior edges appear 2 or 4 times.
            // Boundary edges (over holes) appear exactly once.
            return edgeMap.Values
                .Where(x => x.count == 1)
                .Select(x => x.line)
                .ToList();
        }

        /// <summary>
        /// Creates a normalized lexicographical key from two points, ignoring direction.
        /// Designed for spatial indexing where P1-P2 and P2-P1 should map to the same key.
        /// </summary>
        /// <param name="p1">The first spatial coordinate to be normalized and keyed.</param>
        /// <param name="p2">The second spatial coordinate to be normalized and keyed.</param>
        /// <returns>
        /// A unique string key in the format "x1_y1_z1|x2_y2_z2". 
        /// Coordinates are rounded to 5 decimal places and sorted by X, then Y.
        /// </returns>
        private string GetSpatialKey(XYZ p1, XYZ p2)
        {
            // Sort the points so that P1-P2 and P2-P1 produce the same key.
            // We sort primarily by X, then Y.
            XYZ start = (p1.X < p2.X || (p1.X == p2.X && p1.Y < p2.Y)) ? p1 : p2;
            XYZ end = (start == p1) ? p2 : p1;

            return $"{Math.Round(start.X, 5)}_{Math.Round(start.Y, 5)}_{Math.Round(start.Z, 5)}|" +
                   $"{Math.Round(end.X, 5)}_{Math.Round(end.Y, 5)}_{Math.Round(end.Z, 5)}";
        }

        /// <summary>
        /// Creates a watertight Revit Solid by extruding boundary edges to a base plane and connecting them with all submesh triangles.
        /// </summary>
        /// <param name="allMeshes">
        /// The collection of <see cref="Mesh"/> objects representing the combined topography.
        /// </param>
        /// <param name="boundaryEdges">
        /// The list of <see cref="Line"/> objects identifying the outer perimeter and internal hole boundaries.
        /// </param>
        /// <param name="baseZ">
        /// The vertical elevation (Z-coordinate) to which the side walls should be extruded.
        /// </param>
        public Solid CreateSolidTessellated(List<Mesh> allMeshes, List<Line> boundaryEdges, double baseZ)
        {
            TessellatedShapeBuilder builder = new TessellatedShapeBuilder();
            // OpenConnectedFaceSet(true) tells Revit the following faces form a single 
            // solid volume and should be stitched together as such.
            builder.OpenConnectedFaceSet(true);

            // 1. Add the Top Surface (The Topography Mesh)
            foreach (var mesh in allMeshes)
            {
                for (int i = 0; i < mesh.NumTriangles; i++)
                {
                    var tri = mesh.get_Triangle(i);
                    TessellatedFace topFace = new TessellatedFace(
                        new List<XYZ> { tri.get_Vertex(0), tri.get_Vertex(1), tri.get_Vertex(2) },
                        ElementId.InvalidElementId
                    );
                    builder.AddFace(topFace);
                }
            }

            // 2. Add the Vertical Side Walls (The Skirt)
            // We extrude each boundary edge to the baseZ elevation to create the "volume" the topo sits in
            foreach (Line line in boundaryEdges)
            {
                XYZ p0 = line.GetEndPoint(0);
                XYZ p1 = line.GetEndPoint(1);

                XYZ p0_bottom = new XYZ(p0.X, p0.Y, baseZ);
                XYZ p1_bottom = new XYZ(p1.X, p1.Y, baseZ);

                // Create a quad (two triangles) for the wall segment
                TessellatedFace wallFace1 = new TessellatedFace(
                    new List<XYZ> { p0, p1, p1_bottom },
                    ElementId.InvalidElementId
                );
                TessellatedFace wallFace2 = new TessellatedFace(
                    new List<XYZ> { p0, p1_bottom, p0_bottom },
                    ElementId.InvalidElementId
                );

                builder.AddFace(wallFace1);
                builder.AddFace(wallFace2);
            }

            // The bottom face is one polygon made from every chained boundary point. With holes,
            // several chains are concatenated into one list.
            List<XYZ> points = SortEdgesIntoPoints(boundaryEdges, baseZ);
            TessellatedFace ground_face = new TessellatedFace(
               points,
               ElementId.InvalidElementId
           );
            builder.AddFace(ground_face);

            // 3. Finalize and Build
            builder.CloseConnectedFaceSet();

            // The builder finds connecting vertices between the top faces
            // and the wall faces and stitches them together.
            builder.Build();

            return builder.GetBuildResult().GetGeometricalObjects().FirstOrDefault() as Solid;
        }

        /// <summary>
        /// Chains lines by shared endpoints into a point sequence, flattened to baseZ. The list
        /// passed in is emptied in place, because remainingLines refers to the same list.
        /// </summary>
        public List<XYZ> SortEdgesIntoPoints(List<Line> lines, double baseZ = 0)
        {
            List<Line> remainingLines = lines;
            List<XYZ> points = new List<XYZ>();

            // Start the chain
            while (remainingLines.Count > 0)
            {
                Line currentLine = remainingLines[0];
                remainingLines.RemoveAt(0);

                // Add the starting point of this chain to our vertical list
                XYZ start = currentLine.GetEndPoint(0);
                points.Add(new XYZ(start.X, start.Y, baseZ));

                bool chainForming = true;
                while (chainForming)
                {
                    XYZ currentEnd = currentLine.GetEndPoint(1);

                    // Find the next line connected to our current end
                    Line connectedLine = remainingLines.FirstOrDefault(
                        l => l.GetEndPoint(0).IsAlmostEqualTo(currentEnd) ||
                             l.GetEndPoint(1).IsAlmostEqualTo(currentEnd));

                    if (connectedLine == null) break;

                    // Orient the line (ensure it starts at currentEnd)
                    if (connectedLine.GetEndPoint(1).IsAlmostEqualTo(currentEnd))
                    {
                        connectedLine = Line.CreateBound(connectedLine.GetEndPoint(1), connectedLine.GetEndPoint(0));
                    }

                    // Add the connection point (this is the end of the current line/start of next)
                    points.Add(new XYZ(currentEnd.X, currentEnd.Y, baseZ));

                    remainingLines.Remove(connectedLine);
                    currentLine = connectedLine;

                    // Check if we have closed the loop back to the very first point
                    if (currentLine.GetEndPoint(1).IsAlmostEqualTo(points.First()))
                    {
                        chainForming = false;
                    }
                }
            }
            return points;
        }

        /// <summary>
        /// Turns GeoJSON rings into CurveLoops at height z_value. The first ring kept is forced
        /// counter-clockwise about the extrusion direction, and every later ring is forced
        /// clockwise as a hole. A ring with fewer than 3 edges is dropped, and the next kept ring
        /// then becomes the outer loop.
        /// </summary>
        protected IList<CurveLoop> createProfileLoops(List<List<List<double>>> polygon, XYZ extrusionDirection, double z_value = 0)
        {
            IList<CurveLoop> loops = new List<CurveLoop>();
            bool firstPass = true;

            foreach (var points in polygon)
            {
                CurveLoop curveloop = new CurveLoop();
                List<Curve> curves = new List<Curve>();

                XYZ prev = null;
                int i = 0;
                foreach (var point in points)
                {
                    var current = LocationConverter.PointFromLatLng(doc, point[1], point[0], z_value);
                    i++;
                    if (prev == null)
                    {
                        prev = current;
                    }
                    else
                    {
                        // Points within the short-curve tolerance of prev are skipped, except that
                        // a final such point replaces the last edge's end so the ring still
                        // closes. This assumes an edge already exists.
                        if (prev.DistanceTo(current) >= App.UIApplication.Application.ShortCurveTolerance)
                        {
                            try
                            {
                                curves.Add(Line.CreateBound(prev, current));
                                prev = current;
                            }
                            catch
                            {
                                if (i == points.Count)
                                {
                                    int lastIndex = curves.Count - 1;
                                    Curve lastcurve = curves[lastIndex];
                                    curves.RemoveAt(lastIndex);
                                    curves.Add(Line.CreateBound(lastcurve.GetEndPoint(0), current));

                                }
                            }
                        }
                        else if (i == points.Count)
                        {
                            int lastIndex = curves.Count - 1;
                            Curve lastcurve = curves[lastIndex];
                            curves.RemoveAt(lastIndex);
                            curves.Add(Line.CreateBound(lastcurve.GetEndPoint(0), current));
                        }
                    }
                    
                }

                // if loop is valid
                if (curves != null && curves.Count >= 3)
                {
                    foreach (Curve curve in curves)
                    {
                        curveloop.Append(curve);
                    }

                    if (firstPass)
                    {
                        if (!curveloop.IsCounterclockwise(extrusionDirection))
                        {
                            curveloop.Flip();
                        }
                        loops.Add(curveloop); // add curveloop to list
                        firstPass = false; // update bool
                    }
                    else
                    {
                        if (curveloop.IsCounterclockwise(extrusionDirection))
                        {
                            curveloop.Flip();
                        }
                        loops.Add(curveloop);
                    }
                }
            }

            return loops;
        }

        /// <summary>
        /// Flat polyline at height z_value, with the same handling of short and failed segments as
        /// the ring builder. A result with no segment becomes an empty list.
        /// </summary>
        protected List<GeometryObject> createLineCurve(List<List<double>> line, double z_value = 0)
        {
            
            List<GeometryObject> curves = new List<GeometryObject>();
            XYZ prev = null;
            int i = 0;
            foreach (var point in line)
            {
                var current = LocationConverter.PointFromLatLng(doc, point[1], point[0], z_value);
                i++;
                if (prev == null)
                {
                    prev = current;
                }
                else
                {
                    if (prev.DistanceTo(current) >= App.UIApplication.Application.ShortCurveTolerance)
                    {
                        try
                        {
                            curves.Add(Line.CreateBound(prev, current));
                            prev = current;
                        }
                        catch
                        {
                            if (i == line.Count)
                            {
                                int lastIndex = curves.Count - 1;
                                Line lastcurve = (Line)curves[lastIndex];
                                curves.RemoveAt(lastIndex);
                                curves.Add(Line.CreateBound(lastcurve.GetEndPoint(0), current));
                            }
                        }
                    }
                    else if (i == line.Count)
                    {
                        int lastIndex = curves.Count - 1;
                        Line lastcurve = (Line)curves[lastIndex];
                        curves.RemoveAt(lastIndex);
                        curves.Add(Line.CreateBound(lastcurve.GetEndPoint(0), current));
                    }
                }

            }


            

            // if the line has a segment
            if (curves != null && curves.Count >= 1)
            {

                return curves;
                
            }
            else
            {
                return new List<GeometryObject>();
            }
        }

        protected override string StartProcessingMessage()
        {
            if (_mergeValid)
            {
                return "Generating geometry and merging...please be patient";
            }
            return base.StartProcessingMessage();
        }

        protected virtual Color GetColor(Feature feature)
        {
            var fill = feature.Properties.Fill ?? DEFAULT_FEATURE_COLOR;
            return GF.ParseColor(fill);
        }

        protected Material GetFeatureMaterial(Feature feature, string importCatName)
        {
            Color color = GetColor(feature);
            // Each colour component takes three digits, so different colours give different names.
            // For example, (1,11,1) gives "001011001".
            string colorStr = color.Red.ToString("D3") + color.Green.ToString("D3") + color.Blue.ToString("D3");
            //show it white if we dont have one
            Material newMat = GF.CreateMaterial(doc, importCatName + colorStr, color);
            newMat.UseRenderAppearanceForShading = true;

            return newMat;
        }

        protected Material GetRoofMaterial(string color)
        {
            // Lower-cased so that colour strings differing only by case map to one material name.
            var lookupColor = color.ToLower();
            Color manual_color = GF.ParseColor(lookupColor);
            var newMat = GF.CreateMaterial(doc, "PM-"+lookupColor, manual_color);
            newMat.UseRenderAppearanceForShading = true;
            return newMat;
        }

        private DirectShapeType GetImportType(string importCatName)
        {
            Category cat = doc.Settings.Categories.get_Item(BuiltInCategory.OST_GenericModel);
            // Matched by exact name across all DirectShapeTypes in the document. A new type is
            // created in Generic Model only when no match exists.
            var importType = new FilteredElementCollector(doc)
                        .OfClass(typeof(DirectShapeType))
                        .FirstOrDefault(t => t.Name == importCatName);

            if (importType == null)
            {
                importType = DirectShapeType.Create(doc, importCatName, cat.Id);
            }

            return (DirectShapeType)importType;
        }
    }
}
