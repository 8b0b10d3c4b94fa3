using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelraDex.DataStructures
{
    /*
     * PMTopoSolid is a wrapper around the Revit API's Toposolid class.
     * It works around the undocumented API shortcomings that comes with Toposolid
     * for instance, the ToposolidType is set with double the depth of what the user sets
     */

    public class PMTopoSolid : TopoElement
    {
        /// <summary>
        /// Cached on first GetParentElement call and never cleared, so a later change of host is
        /// not picked up.
        /// </summary>
        protected PMTopoSolid _parentElement = null;
        private ToposolidType _topoType = null;

        /// <summary>
        /// Create a new Toposolid
        /// </summary>
        public static PMTopoSolid Create(Document doc, IList<XYZ> points, ElementId materialId, ElementId levelId = null)
        {
            // if there is no levelId set, use any level
            if (levelId == null)
            {
                // Throws if the document has no levels at all, since First() is called on the
                // collection.
                levelId = doc.GetRevitElements<Level>().First().Id;
            }

            // The type is shared, so every change below alters all toposolids that use it, not
            // just the one being created.
            ToposolidType topoType = doc.GetUniqueToposolidType();

            //
            // We need to work around a bug on the Revit API related to Toposolids.
            // Whenever you create one, it has a depth of 2x the depth set in the UI.
            // For instance, if you specify 10 for depth, then it will be created with 20 for its depth
            // to make it worse, this is not reflected in the UI, or can be queried through the API
            //
            CompoundStructure compoundStructure = topoType.GetCompoundStructure();
            // The first layer is kept as the top layer; any other existing layers are dropped when
            // SetLayers runs below.
            CompoundStructureLayer topLayer = compoundStructure.GetLayers().First();
            if (materialId != null)
            {
                // change material id
                topLayer.MaterialId = materialId;
            }
            // A zero-width membrane layer is appended under the top layer; CreateTerrain later
            // counts membranes and expects exactly one.
            CompoundStructureLayer newLayer = new CompoundStructureLayer();
            newLayer.Function = MaterialFunctionAssignment.Membrane;
            newLayer.Width = 0;
            IList<CompoundStructureLayer> layerStructure = new List<CompoundStructureLayer>() { topLayer, newLayer };
            compoundStructure.SetLayers(layerStructure);
            // Index 0 makes the top layer the variable-thickness one, so the surface points shape
            // that layer.
            compoundStructure.VariableLayerIndex = 0;
            topoType.SetCompoundStructure(compoundStructure);

            // Created after the type's structure is set, so the new toposolid picks up the
            // two-layer structure.
            Toposolid toposolid = Toposolid.Create(doc, points, topoType.Id, levelId);

            // disable the contour settings
            ContourSetting contourSettings = topoType.GetContourSetting();
            // Every item is disabled, so the type shows no contour lines on any toposolid that
            // uses it.
            foreach (ContourSettingItem contourSettingItem in contourSettings.GetContourSettingItems())
            {
                contourSettings.DisableItem(contourSettingItem);
            }
            topoType.SetContourSettting(contourSettings);

            // Smoothing is a document-wide switch; turning it on affects all toposolids in the
            // document.
            if (!Toposolid.IsSmoothedSurfaceEnabled(doc))
            {
                Toposolid.SetSmoothedSurface(doc, true);
            }

            return new PMTopoSolid(toposolid);
        }

        /// <summary>
        /// Get the underlying Toposolid element
        /// </summary>
        public Toposolid Topo => (Toposolid)Element;

        public PMTopoSolid(Element topoElement) : base(topoElement) { }

        public override string TopoDisplayText() { return "Toposolid"; }

        public override string SubElementDisplayText() { return "Sub-Division"; }

        public override bool IsSubElement()
        {
            // A subdivision has a valid host id; a main toposolid has InvalidElementId.
            return Topo.HostTopoId != ElementId.InvalidElementId;
        }

        public override bool HasSubElements()
        {
            // A subdivision counts as having sub-elements, so callers treat hosts and subdivisions
            // alike here.
            if (IsSubElement())
            {
                return true;
            }

            return Topo.GetSubDivisionIds().Count > 0;
        }

        public override TopoElement GetParentElement()
        {
            if (_parentElement != null)
            {
                return _parentElement;
            }

            if (IsSubElement())
            {
                Toposolid toposolid = (Toposolid)Element.Document.GetElement(Topo.HostTopoId);
                // Get returns a fresh wrapper, so the cached parent is a different object from any
                // wrapper the caller already holds.
                _parentElement = (PMTopoSolid)Get(toposolid);
                return _parentElement;
            }
            else
            {
                return null;
            }
        }

        public override double MaxHeight()
        {
            // The top is raised by desiredHeight, the same 0.5 ft offset given to subdivisions in
            // CreateSubElement.
            return Topo.get_BoundingBox(null).Max.Z + desiredHeight;
        }

        public override double MinHeight()
        {
            return Topo.get_BoundingBox(null).Min.Z;
        }

        public override GeometryElement GeoElement(Options geoOptions) { return Topo.get_Geometry(geoOptions); }

        public override BoundingBoxXYZ GetBoundingBox()
        {
            BoundingBoxXYZ bbox = null;

            View view = Element.Document.Get3dView();
            if (view != null)
            {
                // Throws if Get3dView returned a view and the element has no box in it; a null
                // result falls back to the vertices.
                bbox = Topo.get_BoundingBox(view);
            }

            //
            // only way to get bounding box if it does not exist
            // is to get slab shape editor and go through the vertices
            if (bbox == null)
            {
                // Starts inverted, so that the vertices alone make the box.
                bbox = new BoundingBoxXYZ();
                bbox.Min = new XYZ(double.MaxValue, double.MaxValue, double.MaxValue);
                bbox.Max = new XYZ(double.MinValue, double.MinValue, double.MinValue);

                // A subdivision walks its parent's vertices, so the box covers the whole host
                // rather than the subdivision.
                foreach (SlabShapeVertex vtx in this.GetSlabEditor().SlabShapeVertices)
                {
                    XYZ pos = vtx.Position;

                    bbox.Min = new XYZ(Math.Min(bbox.Min.X, pos.X), Math.Min(bbox.Min.Y, pos.Y), Math.Min(bbox.Min.Z, pos.Z));
                    bbox.Max = new XYZ(Math.Max(bbox.Max.X, pos.X), Math.Max(bbox.Max.Y, pos.Y), Math.Max(bbox.Max.Z, pos.Z));
                }
            }

            return bbox;
        }

        public override ReferenceIntersector GetIntersector()
        {
            ICollection<ElementId> targets = new List<ElementId>();

            targets.Add(Element.Id);

            return new ReferenceIntersector(targets, FindReferenceTarget.All, ViewForMerge());
        }

        public override void ValidateTopoForTerrainImport()
        {
        }

        /// <summary>
        /// Use the SlabShapeEditor to import the terrain
        /// </summary>
        public override void CreateTerrain(IList<XYZ> points)
        {
            // Opens its own transaction, so it must be called when no other transaction is open on
            // the document.
            using (Transaction tx = new Transaction(Element.Document, "WelraDex Terrain Import"))
            {
                tx.Start();

                // make sure the material function is correct
                ToposolidType topoType = GetTopoType();
                CompoundStructure compoundStructure = topoType.GetCompoundStructure();
                IList<CompoundStructureLayer> layers = compoundStructure.GetLayers();
                
                // if for some reason the function assignment transitioned, create it again
                if (layers.Where((layer) => layer.Function == MaterialFunctionAssignment.Membrane).Count() != 1)
                {
                    CompoundStructureLayer subLayer = new CompoundStructureLayer();
                    subLayer.Function = MaterialFunctionAssignment.Membrane;
                    subLayer.Width = 0;
                    layers.Add(subLayer);
                    compoundStructure.SetLayers(layers);
                }
                compoundStructure.VariableLayerIndex = 0;
                topoType.SetCompoundStructure(compoundStructure);

                // for some reason SlabShapeEditor is the way to edit terrain shape
                SlabShapeEditor slabShapeEditor = GetSlabEditor();
                // All existing vertices are deleted first, so the result holds only the given
                // points.
                foreach (SlabShapeVertex slabShapeVertex in slabShapeEditor.SlabShapeVertices)
                {
                    slabShapeEditor.DeletePoint(slabShapeVertex);
                }

                slabShapeEditor.AddPoints(points);

                tx.Commit();
            }
        }

        public override TopoElement CreateSubElement(IList<CurveLoop> bounds)
        {
            // the subdivisions should have within them a thickness of at least 0.5 feet
            // always update the main
            ToposolidType topoType = Element.Document.GetUniqueToposolidType("Sub-region");

            CompoundStructure compoundStructure = topoType.GetCompoundStructure();
            CompoundStructureLayer layer = compoundStructure.GetLayers().First();
            // Setting the single layer to desiredHeight gives each subdivision a thickness of 0.5
            // ft in internal units.
            layer.Width = desiredHeight;
            // Only the top layer is kept, so the sub-region type never has the membrane layer the
            // main type has.
            compoundStructure.SetLayers(new List<CompoundStructureLayer>() { layer });
            compoundStructure.VariableLayerIndex = 0;
            topoType.SetCompoundStructure(compoundStructure);

            ContourSetting contourSettings = topoType.GetContourSetting();
            foreach (ContourSettingItem contourSettingItem in contourSettings.GetContourSettingItems())
            {
                contourSettings.DisableItem(contourSettingItem);
            }
            topoType.SetContourSettting(contourSettings);

            // now create the subdivision
            Toposolid subTopo = this.Topo.CreateSubDivision(Element.Document, bounds);
            // The type is changed after creation; CreateSubDivision returns the subdivision under
            // a different type.
            subTopo.ChangeTypeId(topoType.Id);

            Parameter offsetParam = subTopo.get_Parameter(BuiltInParameter.TOPOSOLID_HEIGHTABOVELEVEL_PARAM);
            // The offset is set only when the parameter exists and is writable; otherwise it is
            // skipped with no error.
            if (offsetParam != null && !offsetParam.IsReadOnly)
            {
                offsetParam.Set(desiredHeight);
            }

            return TopoElement.Get(subTopo);
        }

        public override void SetSubElementMaterial(Material material) { SetSubElementMaterial(material.Id); }

        public override void SetSubElementMaterial(ElementId elementId)
        {
            // The type is cached per wrapper, so a type change after the first call is not seen.
            ToposolidType topoType = GetTopoType();
            CompoundStructure compoundStruct = topoType.GetCompoundStructure();
            CompoundStructureLayer topLayer = compoundStruct.GetLayers().First();

            // change material id
            topLayer.MaterialId = elementId;
            // Replaces all layers with the top one, which drops the membrane on a main toposolid's
            // type.
            compoundStruct.SetLayers(new List<CompoundStructureLayer>() { topLayer });
            topoType.SetCompoundStructure(compoundStruct);
        }

        public override void RemoveMaterial()
        {
            ToposolidType topoType = GetTopoType();
            CompoundStructure compoundStruct = topoType.GetCompoundStructure();
            // Clears the material of layer 0, the top layer, on the whole type.
            compoundStruct.SetMaterialId(0, ElementId.InvalidElementId);
            topoType.SetCompoundStructure(compoundStruct);
        }

        private SlabShapeEditor GetSlabEditor()
        {
            // only main toposolids can get slab editor, a subtopo will return parent slab editor
            if (IsSubElement())
            {
                // Recurses up through parents until it reaches a main toposolid.
                return ((PMTopoSolid)GetParentElement()).GetSlabEditor();
            }

            return Topo.GetSlabShapeEditor();
        }

        private ToposolidType GetTopoType()
        {
            if (_topoType != null)
            {
                return _topoType;
            }

            // Throws if no ToposolidType in the document matches the element's type id.
            _topoType = Element.Document.GetRevitElements<ToposolidType>().Where((type) => type.Id == Topo.GetTypeId()).First();

            return _topoType;
        }
    }
}
