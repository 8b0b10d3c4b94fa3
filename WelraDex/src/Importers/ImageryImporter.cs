/*
 * Imports a GLB of georeferenced imagery tiles into Revit as textured regions on a terrain. The
 * flow runs in order: OnBeforeFileDownload asks for an image folder, OnImport prepares the target
 * terrain, and ParseMaterials turns each embedded texture into an image file and a Revit material.
 * GetGeometryData then turns each mesh geometry into a four-corner outline with texture size and
 * offset. GenerateTopo builds a sub-element per outline and assigns its material. The _imageFolder
 * field and the inherited _selectedTopo and _mergeValid state connect these steps, and the
 * failures processor turns certain Revit subregion errors into readable messages with rollback.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.Exceptions;
using DM.GLB;
using Newtonsoft.Json.Linq;
using WelraDex.DataStructures;
using WelraDex.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;

namespace WelraDex.Importers
{

    /// <summary>
    /// Thrown by GetGeometryData when the GLB's parent node has no mesh, so the file cannot supply
    /// any imagery tiles.
    /// </summary>
    public class InvalidImageryGLBException : Exception
    {
        public InvalidImageryGLBException() { }

        public InvalidImageryGLBException(string? message) : base(message) { }

        public InvalidImageryGLBException(string? message, Exception? innerException) : base(message, innerException) { }

    }

    /// <summary>
    /// Imagery variant of Importer; it reports format "glb", always saves the deliverable, and
    /// installs its own failures processor for subregion errors.
    /// </summary>
    class ImageryImporter : Importer
    {
        /// <summary>
        /// Pairs a created Revit material with the real-world tile size (inches) read from the GLB
        /// metadata; the size is null when the metadata does not give one.
        /// </summary>
        private class MaterialObject
        {
            public Material? Material { get; set; }
            public double? MaterialSize { get; set; }
            public MaterialObject(Material? material, double? materialSize)
            {
                Material = material;
                MaterialSize = materialSize;
            }
        }
        /// <summary>
        /// One imagery tile: its outline corners in Revit coordinates, the GLB material index, and
        /// the texture scale and offset in inches to write into the material's bitmap.
        /// </summary>
        private class GeometryData
        {
            public double? XOffset { get; set; }
            public double? YOffset { get; set; }
            public double? XSize { get; set; }
            public double? YSize { get; set; }
            public List<XYZ> Points { get; set; } = new List<XYZ>();
            /// <summary>
            /// -1 until GetGeometryData copies the geometry's own material index here.
            /// </summary>
            public int MaterialIndex { get; set; } = -1;
            public GeometryData()
            {
            }
            public GeometryData(List<XYZ> points, int materialIndex, double? xOffset, double? yOffset, double? xSize, double? ySize)
            {
                Points = points;
                MaterialIndex = materialIndex;
                XOffset = xOffset;
                YOffset = yOffset;
                XSize = xSize;
                YSize = ySize;
            }
        }
        /// <summary>
        /// Handles Revit failures raised while subregions are created: the two recognised failures
        /// set a user-facing message and roll back the transaction, and anything else lets
        /// processing continue.
        /// </summary>
        private class SubregionFailuresProcessor : PMFailuresProcessor
        {
            public static string? OverlapReason { get; } = "Imagery subregions cannot intersect with existing subregions on the target topography. Operation cancelled.";
            public static string? NoOverlapReason { get; } = "Imagery subregions do not overlap with selected topography.";
            /// <summary>
            /// Failure definition matched by GUID alone; it is reported to the user as the
            /// no-overlap message.
            /// </summary>
            private static readonly Guid ToposolidSubdivisionFailureGuid = new Guid("07338aaa-c5fe-4aa0-91e1-fa0569a8fe76");

            public override FailureProcessingResult HandleFailures(FailuresAccessor failuresAccessor)
            {
                foreach (var item in failuresAccessor.GetFailureMessages())
                {
                    var fid = item.GetFailureDefinitionId();
                    // Only the first matching message in the list decides the result, since the
                    // method returns as soon as it finds one.
                    if (fid == BuiltInFailures.SiteFailures.CannotIntersectSiteRegions ||
                        fid.Guid == ToposolidSubdivisionFailureGuid)
                    {
                        if (fid == BuiltInFailures.SiteFailures.CannotIntersectSiteRegions)
                            FailureMessage = OverlapReason;
                        else if (fid.Guid == ToposolidSubdivisionFailureGuid)
                            FailureMessage = NoOverlapReason;

                        FailureHandlingOptions failureOptions = failuresAccessor.GetFailureHandlingOptions();
                        // Clearing after rollback drops the failure messages, so FailureMessage
                        // carries the reason to the user instead.
                        failureOptions.SetClearAfterRollback(true);
                        failuresAccessor.SetFailureHandlingOptions(failureOptions);
                        return FailureProcessingResult.ProceedWithRollBack;
                    }
                }
                return FailureProcessingResult.Continue;
            }
        }
        /// <summary>
        /// Set by the folder dialog; stays null if no dialog ran, and OnImport then falls back to
        /// the temp path.
        /// </summary>
        private string _imageFolder;

        protected override string Format => "glb";

        protected override bool ShouldSaveDeliverable()
        {
            return true;
        }
        public ImageryImporter(TxnData txnData) : base(txnData)
        {
            _imageFolder = null;
        }

        protected override PMFailuresProcessor GetFailuresProcessor()
        {
            return new SubregionFailuresProcessor();
        }

        /// <summary>
        /// Runs before the download: the last used folder preselects the dialog, a chosen folder is
        /// kept for the textures, and dismissing the dialog aborts the whole import through
        /// ImportCancelledException.
        /// </summary>
        protected override void OnBeforeFileDownload()
        {
            var lastFolder = GetLastImageryFolder();
            using (var folderBrowserDialog = new FolderBrowserDialog())
            {
                folderBrowserDialog.Description = "Select a folder to save the images to";
                folderBrowserDialog.ShowNewFolderButton = true;
                if (!string.IsNullOrEmpty(lastFolder))
                {
                    folderBrowserDialog.SelectedPath = lastFolder + "\\";
                }
                folderBrowserDialog.UseDescriptionForTitle = true;
                if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
                {
                    _imageFolder = folderBrowserDialog.SelectedPath;
                }
                else
                {
                    throw new ImportCancelledException();
                }
            }
        }
        /// <summary>
        /// Prepares the merge target, parses the GLB into materials and tile outlines, builds the
        /// regions, and maps known Revit subregion errors to WelraDexException. The returned
        /// element is the terrain that now holds the tiles.
        /// </summary>
        protected override Element OnImport(DeliverableObject deliverableFile)
        {
            bool deleteFolderAfterUse = false;
            // With no folder chosen, textures go to the temp path and deleteFolderAfterUse keeps
            // that path from being stored as the last imagery folder.
            if (string.IsNullOrEmpty(_imageFolder))
            {
                _imageFolder = Path.GetTempPath();
                deleteFolderAfterUse = true;
            }
            var doc = App.UIApplication.ActiveUIDocument.Document;
            TopoElement mergeTopo = _selectedTopo;
            bool topoSubElementWarn = false;
            // When merging, a selected sub-element is replaced by its parent terrain so the new
            // tiles sit on the parent and not on an old tile.
            if (_mergeValid)
            {
                // Exact type checks: a subclass of PMTopoSurface or PMTopoSolid matches neither
                // branch, so mergeTopo is used unchanged.
                if (mergeTopo.GetType() == typeof(PMTopoSurface))
                {
                    if (mergeTopo.IsSubElement())
                    {
                        // The sub-element is unpinned and its id kept before mergeTopo is switched
                        // to the parent, because the id must be read from the sub-element itself.
                        mergeTopo.Element.Pinned = false;
                        var elementId = mergeTopo.Id;
                        mergeTopo = mergeTopo.GetParentElement();
                        doc.Delete(elementId);
                        topoSubElementWarn = true;
                    }
                    else
                    {
                        // A whole topo surface keeps its geometry but loses its material, so the
                        // imagery regions are not shown over an older material.
                        mergeTopo.RemoveMaterial();
                    }
                }
                else if (mergeTopo.GetType() == typeof(PMTopoSolid))
                {
                    // This branch covers only a parent toposolid that already has subdivisions,
                    // because imagery regions that overlap existing ones fail with the overlap
                    // error.
                    if (mergeTopo.HasSubElements()
                        && !mergeTopo.IsSubElement())
                    {
                        var result = PMMessages.ShowWarning(string.Format("The target terrain {1} has existing {0}s that might cause problems with the import.\r\n\r\n" +
                            "Would you like to remove all existing {0}s on the target {1}?\r\n\r\n" +
                            "Click 'Yes' to delete all {0}s. Click 'No' to leave existing {0}s and continue operation.", mergeTopo.SubElementDisplayText(), mergeTopo.TopoDisplayText()), MessageBoxButton.YesNo);
                        if (result == MessageBoxResult.Yes)
                        {
                            if (mergeTopo.IsSubElement())
                            {
                                mergeTopo = mergeTopo.GetParentElement();
                            }
                            // Every subdivision is unpinned before the single batch delete.
                            var subregionIds = ((PMTopoSolid)mergeTopo).Topo.GetSubDivisionIds();
                            foreach (ElementId subregionId in subregionIds)
                            {
                                var subregionElement = doc.GetElement(subregionId);
                                if (subregionElement != null && subregionElement.Pinned)
                                    subregionElement.Pinned = false;
                            }
                            doc.Delete(subregionIds);
                        }
                        else if (result == MessageBoxResult.Cancel)
                        {
                            throw new ImportCancelledException();
                        }
                    }
                    else if (mergeTopo.IsSubElement())
                    {
                        mergeTopo.Element.Pinned = false;
                        var elementId = mergeTopo.Id;
                        mergeTopo = mergeTopo.GetParentElement();
                        doc.Delete(elementId);
                        topoSubElementWarn = true;
                    }
                }
            }
            // The wrapper is disposed once geometry has been generated or an error has been
            // mapped.
            using (GLBImporterWrapper parser = new GLBImporterWrapper(deliverableFile.OutputFile))
            {
                var parentNode = parser.GetParentNode();
                double? materialSize = null;
                // Reads the optional metadata.material_size; if the extras, the key or its value
                // are missing, materialSize stays null and tile sizes come from image_bounds or
                // stay unset.
                if (!string.IsNullOrEmpty(parentNode.Extras))
                {
                    var jObject = JObject.Parse(parentNode.Extras);
                    JToken? token = jObject.SelectToken("metadata.material_size");
                    if (token != null)
                    {
                        if (token.Type != JTokenType.Null)
                        {
                            // Metres go through internal units and come out as inches, the unit
                            // used for every texture size and offset here; for example, 2 m gives
                            // about 78.74 in.
                            var materialSizeInInternalUnits = UnitUtils.ConvertToInternalUnits(token.Value<double>(), UnitTypeId.Meters);
                            materialSize = UnitUtils.ConvertFromInternalUnits(materialSizeInInternalUnits, UnitTypeId.Inches);
                        }
                    }
                }

                // Materials have to be parsed first, because GetGeometryData reads their
                // MaterialSize for tiles without image_bounds.
                var matIndex_matObj = ParseMaterials(parser.GetMaterials(), materialSize);
                var geometryData = GetGeometryData(parentNode, matIndex_matObj);
                try
                {
                    var newTopo = GenerateTopo(mergeTopo,
                        geometryData, matIndex_matObj);
                    if (newTopo != null)
                    {
                        // After a targeted sub-element was deleted, the stored target topo ID on
                        // the site location is cleared.
                        if (topoSubElementWarn)
                        {
                            WelraDexStorage.WriteData(doc.SiteLocation, StorageParameters.TargetTopoID, string.Empty);
                        }
                    }
                    _selectedTopo = newTopo;
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException ex)
                {
                    // Revit exceptions are matched on their exact message text, ignoring case. Two
                    // wordings map to the overlap reason, one to the no-overlap reason, and any
                    // other message is rethrown unchanged.
                    if (ex.Message.EqualsIgnoreCase("The given curve loops intersect with curve loops of existing Subregions hosted on the same Topography surface.") ||
                    ex.Message.EqualsIgnoreCase("The given curve loops intersect with curve loops of existing SiteSubRegions hosted on the same topography surface."))
                    {
                        throw new WelraDexException(SubregionFailuresProcessor.OverlapReason, ex);
                    }
                    else if (ex.Message.EqualsIgnoreCase("Cannot associate the new subregion with the assigned target because there is no geometric overlap, or they have mismatched design options."))
                    {
                        throw new WelraDexException(SubregionFailuresProcessor.NoOverlapReason, ex);
                    }
                    throw;
                }
            }
            // The folder is remembered for the next import only when the user picked it.
            if (!deleteFolderAfterUse)
            {
                WriteLastImageryFolder(_imageFolder);
            }
            return _selectedTopo.Element;
        }

        /// <summary>
        /// Reads a [longitude, latitude] pair and converts it to a model point; a missing token
        /// gives XYZ.Zero, which becomes that tile corner.
        /// </summary>
        private XYZ GetPointFromToken(JToken token)
        {
            if (token == null)
                return XYZ.Zero;
            var lng = token[0].Value<double>();
            var lat = token[1].Value<double>();
            return LocationConverter.PointFromLatLng(App.UIApplication.ActiveUIDocument.Document, lat, lng);
        }
        /// <summary>
        /// Builds one GeometryData per mesh geometry in mesh order. Tiles with JSON extras take
        /// corners and texture placement from that metadata, and tiles without extras take them
        /// from mesh vertices and UVs.
        /// </summary>
        private IList<GeometryData> GetGeometryData(NodeData parentNode, Dictionary<int, MaterialObject> matIndex_matObj)
        {
            var doc = App.UIApplication.ActiveUIDocument.Document;
            var mesh = parentNode.Mesh;
            var geometries = new List<GeometryData>();
            if (mesh == null)
            {
                throw new InvalidImageryGLBException("Invalid WelraDex Imagery GLB");
            }

            foreach (var geoData in mesh.Geometries)
            {
                var geometryData = new GeometryData();
                var geoPoints = new List<XYZ>();
                // Corners are added in the order nw, sw, se, ne, so GenerateTopo's loop through
                // Points[0..3] goes around the cell edge.
                if (!string.IsNullOrEmpty(geoData.Extras))
                {
                    var jObject = JObject.Parse(geoData.Extras);

                    var nwLatLng = GetPointFromToken(jObject.SelectToken("cell.nw.lng_lat"));
                    geoPoints.Add(nwLatLng);

                    var swLatLng = GetPointFromToken(jObject.SelectToken("cell.sw.lng_lat"));
                    geoPoints.Add(swLatLng);

                    var seLatLng = GetPointFromToken(jObject.SelectToken("cell.se.lng_lat"));
                    geoPoints.Add(seLatLng);

                    var neLatLng = GetPointFromToken(jObject.SelectToken("cell.ne.lng_lat"));
                    geoPoints.Add(neLatLng);
                    // image_bounds gives the real extent of the tile image. Its size and its
                    // offset from the cell's sw corner are measured in model space and converted
                    // to inches.
                    JToken? bounds = jObject.SelectToken("cell.image_bounds");
                    if (bounds != null)
                    {
                        double minLng = bounds.SelectToken("minLng").Value<double>();
                        double maxLng = bounds.SelectToken("maxLng").Value<double>();
                        double minLat = bounds.SelectToken("minLat").Value<double>();
                        double maxLat = bounds.SelectToken("maxLat").Value<double>();

                        // PointFromLatLng takes latitude first, here as in GetPointFromToken,
                        // which reads the cell corners' lng_lat pairs.
                        XYZ pointTL = LocationConverter.PointFromLatLng(doc, maxLat, minLng);
                        XYZ pointBL = LocationConverter.PointFromLatLng(doc, minLat, minLng);
                        XYZ pointBR = LocationConverter.PointFromLatLng(doc, minLat, maxLng);

                        // Width is bottom-left to bottom-right and height is bottom-left to
                        // top-left, both measured in the plane of the converted points.
                        var materialWidth = UnitUtils.ConvertFromInternalUnits(pointBL.DistanceTo(pointBR), UnitTypeId.Inches);
                        var materialHeight = UnitUtils.ConvertFromInternalUnits(pointBL.DistanceTo(pointTL), UnitTypeId.Inches);

                        geometryData.XSize = materialWidth;
                        geometryData.YSize = materialHeight;

                        // The offset is where the image's bottom-left corner sits relative to the
                        // cell's sw corner; if they coincide, both offsets are 0.
                        geometryData.XOffset = UnitUtils.ConvertFromInternalUnits(pointBL.X - swLatLng.X, UnitTypeId.Inches);
                        geometryData.YOffset = UnitUtils.ConvertFromInternalUnits(pointBL.Y - swLatLng.Y, UnitTypeId.Inches);
                    }
                    else
                    {
                        var materialindex = geoData.MaterialIndex;
                        // Indexing throws KeyNotFoundException when the geometry's material had no
                        // albedo texture, because ParseMaterials adds no entry for it. An entry
                        // can still be null when the texture type was unsupported.
                        var matObject = matIndex_matObj[materialindex];
                        if (matObject != null)
                        {
                            var uvToken = jObject.SelectToken("cell.sw.uv");
                            geometryData.XSize = matObject.MaterialSize;
                            geometryData.YSize = matObject.MaterialSize;
                            // The offset is the negated sw UV times the tile size; with a size of
                            // 100 in and a UV of (0.25, 0.5), the offsets are -25 and -50 in.
                            geometryData.XOffset = matObject.MaterialSize * -uvToken[0].Value<double>();
                            geometryData.YOffset = matObject.MaterialSize * -uvToken[1].Value<double>();
                        }
                    }
                }
                else
                {
                    // Distinct indices keep each vertex once, in first-use order, with coordinates
                    // converted from metres to internal units.
                    geoPoints = geoData.Indices.Distinct().Select(i =>
                    {
                        float[] item = geoData.Vertices[i];
                        return new XYZ(item[0].ToInternalUnits(UnitTypeId.Meters),
                                item[1].ToInternalUnits(UnitTypeId.Meters),
                                item[2].ToInternalUnits(UnitTypeId.Meters)
                            );
                    }).ToList();
                    // Moves the third distinct vertex to the end, so [a, b, c, d] becomes [a, b,
                    // d, c]. This sets the order in which GenerateTopo joins the corners into a
                    // loop, and it requires at least three distinct vertices.
                    var temp = geoPoints[2];
                    geoPoints.RemoveAt(2);
                    geoPoints.Add(temp);

                    var materialindex = geoData.MaterialIndex;
                    var matObject = matIndex_matObj[materialindex];
                    if (matObject != null)
                    {
                        // The second UV entry sets the offset; it is scaled by the material size
                        // and negated, the same way as the sw UV in the metadata branch.
                        var uv = geoData.UVs.Skip(1).First();
                        geometryData.XSize = matObject.MaterialSize;
                        geometryData.YSize = matObject.MaterialSize;
                        geometryData.XOffset = matObject.MaterialSize * -uv[0];
                        geometryData.YOffset = matObject.MaterialSize * -uv[1];
                    }
                }

                geometryData.Points = geoPoints;
                geometryData.MaterialIndex = geoData.MaterialIndex;
                geometries.Add(geometryData);
            }
            return geometries;
        }

        /// <summary>
        /// Picks the host terrain and then adds one pinned sub-element per tile, using the tile
        /// outline and its material. Tiles whose material entry is null still get a sub-element but
        /// keep the default material.
        /// </summary>
        private TopoElement GenerateTopo(TopoElement topoToImportTo, IList<GeometryData> geometryData, Dictionary<int, MaterialObject> matIndex_matObj)
        {
            var doc = App.UIApplication.ActiveUIDocument.Document;
            TopoElement topoElement = null;
            // When merging, the terrain prepared in OnImport is reused; otherwise a new toposolid
            // is built from the tile corners.
            if (_mergeValid)
            {
                topoElement = topoToImportTo;
            }
            else
            {
                var points = new List<XYZ>();
                foreach (var data in geometryData)
                {
                    points.AddRange(data.Points);
                }

                var topoComparer = new XYZPrecisionComparer();
                // Corners shared by four tiles are dropped, so only outline points remain. For a
                // 2×2 grid, the 16 corner entries collapse to 9 unique points, the centre appears
                // four times, and 8 points are left.
                var topoPts = points.GroupBy(p => p, topoComparer)
                        .Where(g => g.Count() < 4)
                        .Select(g => g.Key)
                        .ToList();
                var level = TopoElement.GetGroundLevel(doc);
                topoElement = PMTopoSolid.Create(doc, topoPts, null, level.Id);
                // The new terrain is pinned, as is each tile sub-element below.
                topoElement.Element.Pinned = true;
            }
            foreach (var data in geometryData)
            {
                var curveloop = new CurveLoop();
                // Each outline needs at least four points, and consecutive points must differ, or
                // CreateBound throws.
                curveloop.Append(Line.CreateBound(data.Points[0], data.Points[1]));
                curveloop.Append(Line.CreateBound(data.Points[1], data.Points[2]));
                curveloop.Append(Line.CreateBound(data.Points[2], data.Points[3]));
                curveloop.Append(Line.CreateBound(data.Points[3], data.Points[0]));
                var subElement = topoElement.CreateSubElement(new List<CurveLoop>() { curveloop });
                subElement.Element.Pinned = true;
                var matObject = matIndex_matObj[data.MaterialIndex];
                if (matObject != null)
                {
                    // Image size and offset are written only when the material has a size. Tiles
                    // sharing a material overwrite each other's values, so the last tile processed
                    // wins.
                    if (matObject.MaterialSize != null)
                    {
                        SetMaterialImageData(matObject.Material, data.XSize, data.YSize, data.XOffset, data.YOffset);
                    }
                    subElement.SetSubElementMaterial(matObject.Material.Id);
                }

            }
            return topoElement;
        }
        /// <summary>
        /// Creates a Revit material for each GLB material that has an albedo texture, keyed by its
        /// GLB index. Textures that are neither PNG nor JPEG get a null entry, and materials with
        /// no texture get no entry.
        /// </summary>
        private Dictionary<int, MaterialObject> ParseMaterials(IList<MaterialData> materials, double? matSize)
        {
            var doc = App.UIApplication.ActiveUIDocument.Document;
            var matIndex_matObj = new Dictionary<int, MaterialObject>();
            for (int i = 0; i < materials.Count; i++)
            {
                var material = materials[i];
                var texture = material.AlbedoTexture;
                if (texture != null)
                {
                    string ext = null;
                    if (texture.MimeType.Equals("image/png"))
                    {
                        ext = "png";
                    }
                    else if (texture.MimeType.Equals("image/jpg") || texture.MimeType.Equals("image/jpeg"))
                    {
                        ext = "jpg";
                    }
                    MaterialObject materialObject = null;
                    if (ext != null)
                    {
                        // The name is made unique within the document, and the file name adds a
                        // new GUID so repeated imports into the same folder do not overwrite
                        // earlier images.
                        var materialName = GF.UniqueMatName(doc, $"PM ImageryTile {i}");
                        var path = Path.Combine(_imageFolder, $"{materialName}_{Guid.NewGuid():N}.{ext}");
                        // The texture is taken as base64 data and decoded straight to disk; Revit
                        // later reads the bitmap from this path.
                        File.WriteAllBytes(path, Convert.FromBase64String(texture.URLOrBase64));
                        var revitMaterialId = Material.Create(doc, materialName);
                        var revitMaterial = doc.GetElement(revitMaterialId) as Material;
                        materialObject = new MaterialObject(revitMaterial, matSize);
                        // A copy of the default appearance asset is used, so editing its bitmap
                        // leaves the shared default unchanged.
                        var appearance = GF.GetDefaultAppearanceAssetElement(doc).Duplicate(materialName);
                        revitMaterial.AppearanceAssetId = appearance.Id;
                        using (AppearanceAssetEditScope editScope = new AppearanceAssetEditScope(appearance.Document))
                        {
                            var diffuseProperty = (editScope.Start(appearance.Id)).FindByName(Generic.GenericDiffuse);
                            var genericDiffuseAsset = diffuseProperty.GetSingleConnectedAsset();
                            if (genericDiffuseAsset == null)
                            {
                                // If the diffuse slot has no texture, a UnifiedBitmap is connected
                                // and read back before the bitmap path is set.
                                diffuseProperty.AddConnectedAsset("UnifiedBitmap");
                                genericDiffuseAsset = diffuseProperty.GetSingleConnectedAsset();
                            }
                            if (genericDiffuseAsset != null)
                            {
                                var genericDiffuseAssetBitmapProperty = genericDiffuseAsset.FindByName(UnifiedBitmap.UnifiedbitmapBitmap) as AssetPropertyString;
                                // The path is assigned only if Revit accepts it as a value;
                                // otherwise the bitmap keeps its previous path.
                                if (genericDiffuseAssetBitmapProperty.IsValidValue(path))
                                {
                                    genericDiffuseAssetBitmapProperty.Value = path;
                                }
                                (genericDiffuseAsset.FindByName(UnifiedBitmap.TextureURepeat) as AssetPropertyBoolean).Value = false;
                                (genericDiffuseAsset.FindByName(UnifiedBitmap.TextureVRepeat) as AssetPropertyBoolean).Value = false;
                            }
                            // Repeat is turned off in both directions so each tile shows its image
                            // once instead of tiling it.
                            editScope.Commit(true);
                        }

                    }
                    matIndex_matObj[i] = materialObject;
                }
            }
            return matIndex_matObj;
        }
        /// <summary>
        /// Writes real-world scale and offset, in the same inch values computed above, into the
        /// diffuse bitmap of the material's appearance asset. Null arguments leave that property
        /// unchanged.
        /// </summary>
        private void SetMaterialImageData(Material material, double? xSize, double? ySize, double? xOffset, double? yOffset)
        {
            var materialAppearanceAsset = App.UIApplication.ActiveUIDocument.Document.GetElement(material.AppearanceAssetId) as AppearanceAssetElement;
            using (AppearanceAssetEditScope editScope = new AppearanceAssetEditScope(materialAppearanceAsset.Document))
            {
                // This assumes ParseMaterials already connected a bitmap to the diffuse slot of
                // this appearance asset.
                Asset genericDiffuseAsset = (editScope.Start(materialAppearanceAsset.Id)).FindByName(Generic.GenericDiffuse).GetSingleConnectedAsset();

                if (xOffset != null)
                {
                    (genericDiffuseAsset.FindByName(UnifiedBitmap.TextureRealWorldOffsetX) as AssetPropertyDistance).Value = xOffset.Value;
                }
                if (yOffset != null)
                {
                    (genericDiffuseAsset.FindByName(UnifiedBitmap.TextureRealWorldOffsetY) as AssetPropertyDistance).Value = yOffset.Value;
                }
                if (xSize != null)
                {
                    (genericDiffuseAsset.FindByName(UnifiedBitmap.TextureRealWorldScaleX) as AssetPropertyDistance).Value = xSize.Value;
                }
                if (ySize != null)
                {
                    (genericDiffuseAsset.FindByName(UnifiedBitmap.TextureRealWorldScaleY) as AssetPropertyDistance).Value = ySize.Value;
                }

                editScope.Commit(true);
            }
        }

        /// <summary>
        /// The folder stored in the project wins; the user-level setting is used only when the
        /// project has none.
        /// </summary>
        private string GetLastImageryFolder()
        {
            var doc = App.UIApplication.ActiveUIDocument.Document;
            var lastFolder = WelraDexStorage.ReadData<string>(doc.ProjectInformation, StorageParameters.ImageryFolder);
            if (string.IsNullOrEmpty(lastFolder))
            {
                lastFolder = WelraDexSettings.Default.ImageryFolder;
            }
            return lastFolder;
        }

        /// <summary>
        /// Stores the folder both in the project and in the saved user settings, so later imports
        /// in any project start from it.
        /// </summary>
        private void WriteLastImageryFolder(string folder)
        {
            var doc = App.UIApplication.ActiveUIDocument.Document;
            WelraDexStorage.WriteData(doc.ProjectInformation, StorageParameters.ImageryFolder, folder);
            WelraDexSettings.Default.ImageryFolder = folder;
            WelraDexSettings.Default.Save();
        }
    }
}
