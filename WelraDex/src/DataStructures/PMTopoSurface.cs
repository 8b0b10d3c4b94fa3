/*
 * Wraps a Revit TopographySurface, or one of its site subregions, behind the TopoElement contract
 * so callers can query heights, bounds, parent and subregion links, and can replace the surface's
 * points when terrain is imported. Static Create builds a new surface from points. TopoElement.Get
 * wraps existing elements, and GetParentElement also uses it to build the cached wrapper of a
 * subregion's host. ValidateTopoForTerrainImport rejects subregions and hosts that have subregions
 * by warning and throwing ImportCancelledException. CreateTerrain edits points inside a
 * TopographyEditScope that wraps a single transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace WelraDex.DataStructures
{
    public class PMTopoSurface : TopoElement
    {
        /// <summary>
        /// Caches the host wrapper once GetParentElement finds it; for a top-level surface it stays
        /// null, so each call re-runs IsSubElement.
        /// </summary>
        protected PMTopoSurface _parentElement;

        /// <summary>
        /// Create a new TopographySurface
        /// </summary>
        public static PMTopoSurface Create(Document doc, IList<XYZ> points, ElementId materialId)
        {
            TopographySurface topoSurface = TopographySurface.Create(doc, points);
            // A null materialId skips the assignment and leaves whatever material
            // TopographySurface.Create gave the surface.
            if (materialId != null)
            {
                topoSurface.MaterialId = materialId;
            }
            return new PMTopoSurface(topoSurface);
        }

        /// <summary>
        /// Return the revit topography surface
        /// </summary>
        public TopographySurface Topo => (TopographySurface)Element;

        public PMTopoSurface(Element topoElement) : base(topoElement) { }

        public override string TopoDisplayText() { return "Topography Surface"; }

        public override string SubElementDisplayText() { return "Subregion"; }

        public override GeometryElement GeoElement(Options geoOptions) { return Topo.get_Geometry(geoOptions); }

        public override bool IsSubElement()
        {
            return Topo.IsSiteSubRegion;
        }

        public override bool HasSubElements()
        {
            // A subregion reports true as well as a host with at least one subregion, so callers
            // see both sides of the link as having sub elements.
            if (IsSubElement())
            {
                return true;
            }

            return Topo.GetHostedSubRegionIds().Count > 0;
        }

        public override BoundingBoxXYZ GetBoundingBox()
        {
            // start with wide open positions
            BoundingBoxXYZ bbox = new BoundingBoxXYZ();
            // Min starts at MaxValue and Max at MinValue so the first boundary point sets both
            // corners; with no boundary points the box stays inverted.
            bbox.Min = new XYZ(double.MaxValue, double.MaxValue, double.MaxValue);
            bbox.Max = new XYZ(double.MinValue, double.MinValue, double.MinValue);

            foreach (XYZ pt in Topo.GetBoundaryPoints())
            {
                bbox.Min = new XYZ(Math.Min(bbox.Min.X, pt.X), Math.Min(bbox.Min.Y, pt.Y), Math.Min(bbox.Min.Z, pt.Z));
                bbox.Max = new XYZ(Math.Max(bbox.Max.X, pt.X), Math.Max(bbox.Max.Y, pt.Y), Math.Max(bbox.Max.Z, pt.Z));
            }

            return bbox;
        }

        public override TopoElement GetParentElement()
        {
            if (_parentElement != null)
            {
                return _parentElement;
            }

            if (IsSubElement())
            {
                // The subregion's HostId leads to the parent surface, which is wrapped through
                // TopoElement.Get and kept in _parentElement for later calls.
                TopographySurface topoSurface = (TopographySurface)Element.Document.GetElement(Topo.AsSiteSubRegion().HostId);
                _parentElement = (PMTopoSurface)Get(topoSurface);
                return _parentElement;
            }
            else
            {
                return null;
            }
        }

        public override double MaxHeight()
        {
            IList<XYZ> points = Topo.GetPoints();

            // Adds desiredHeight only to the top. Example: points at Z 10 and 14 give 14 + 0.5 =
            // 14.5 in internal feet. Enumerable.Max throws on an empty point list.
            return points.Max((p) => p.Z) + desiredHeight;
        }

        public override double MinHeight()
        {
            IList<XYZ> points = Topo.GetPoints();

            // The bottom gets no margin; it is just the lowest point's Z.
            return points.Min((p) => p.Z);
        }

        public override ReferenceIntersector GetIntersector()
        {
            // subregions are skipped intentionally as those are removed 
            // and recreated with the changes once geometry is updated
            IList<ElementId> ids = new List<ElementId>() { Element.Id };

            TopographySurface topoSurface = Topo;
            if (!IsSubElement())
            {
                foreach (ElementId subregionId in topoSurface.GetHostedSubRegionIds())
                {
                    ids.Add(subregionId);
                }
            }

            // ViewForMerge supplies a fine-detail 3D view with the section box off and this
            // element's category shown, since ReferenceIntersector casts rays in a 3D view.
            return new ReferenceIntersector(ids, FindReferenceTarget.All, ViewForMerge());
        }

        public override void ValidateTopoForTerrainImport()
        {
            TopographySurface topoSurface = Topo;
            
            if (IsSubElement())
            {
                // The warning is shown before the throw, so the user learns why the import
                // stopped.
                PMMessages.ShowWarning("Cannot import terrain on a Subregion.");
                throw new ImportCancelledException();
            }

            if (topoSurface.GetHostedSubRegionIds().Count > 0)
            {
                PMMessages.ShowWarning("Cannot import terrain on a Toposurface that contains Subregions.");
                throw new ImportCancelledException();
            }
        }

        /// <summary>
        /// Returns Continue without resolving or deleting any failure, so Revit goes on with its
        /// own handling of them when the edit scope commits.
        /// </summary>
        public class TopoPointsFailureProcessor : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
            {
                return FailureProcessingResult.Continue;
            }
        }

        public override void CreateTerrain(IList<XYZ> points)
        {
            Document doc = Element.Document;
            TopographySurface topoSurface = Topo;

            // EditScopes must be used to edit TopographySurfaces
            using (TopographyEditScope editScope = new TopographyEditScope(doc, "WelraDex Terrain Import"))
            {
                // The scope must be started on this surface before the transaction opens; point
                // edits made inside it apply to that surface.
                editScope.Start(topoSurface.Id);
                using (Transaction tx = new Transaction(doc, "WelraDex Terrain Import"))
                {
                    tx.Start();
                    IList<XYZ> oldPoints = topoSurface.GetPoints();
                    // New points are added before any old ones are removed; the old list is then
                    // pruned against the new one by X and Y.
                    topoSurface.AddPoints(points);
                    
                    // We need to get a true list of points that only have unique x and y values.
                    List<XYZ> uniqueOldPoints = oldPoints.Where((pt) => NotEqualXY(pt, points)).ToList();
                    
                    // Example: old (0,0,5) and (1,0,5) against new (0,0,7) leaves only (1,0,5) to
                    // delete. DeletePoints is skipped when nothing is left to remove.
                    if(uniqueOldPoints.Count > 0)
                    {
                        topoSurface.DeletePoints(uniqueOldPoints);
                    }

                    // This intentionally used the oldPoints object
                    // we will now move the z-value of the points which remain after the InnerList edge is removed.
                    // The new points don't appear to accept z-values any differently.
                    List<XYZ> remainingPts = oldPoints.Where((pt) => NotEqualXY(pt, uniqueOldPoints)).ToList();
                    // For each new point, the first old point with the same X and Y is found. Its
                    // elevation changes only when Z differs, so (0,0,5) becomes 7 while an equal Z
                    // is left alone.
                    foreach (XYZ newPt in points)
                    {
                        foreach (XYZ oldPt in remainingPts)
                        {
                            if(newPt.X == oldPt.X && newPt.Y == oldPt.Y)
                            {
                                if(newPt.Z == oldPt.Z)
                                {
                                    break;
                                }
                                topoSurface.ChangePointElevation(oldPt, newPt.Z);
                                break;
                            }
                        }
                    }
                    
                    tx.Commit();
                }
                // Commits the scope after the inner transaction and passes the preprocessor that
                // lets failures continue.
                editScope.Commit(new TopoPointsFailureProcessor());
            }
        }

        public override void SetSubElementMaterial(Material material) { SetSubElementMaterial(material.Id); }

        public override void SetSubElementMaterial(ElementId elementId)
        {
            // Sets the material directly on this surface, whether it is a host or a subregion.
            Topo.MaterialId = elementId;
        }

        public override void RemoveMaterial()
        {
            // InvalidElementId clears the surface's material.
            Topo.MaterialId = ElementId.InvalidElementId;
        }

        public override TopoElement CreateSubElement(IList<CurveLoop> bounds)
        {
            // Id is passed as the host for the new subregion; the returned wrapper is built from
            // the subregion's own TopographySurface.
            SiteSubRegion subRegion = SiteSubRegion.Create(Element.Document, bounds, Id);
            return Get(subRegion.TopographySurface);
        }
    }
}
