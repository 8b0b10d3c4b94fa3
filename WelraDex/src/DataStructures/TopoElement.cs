/*
 * Abstract base that holds one Revit element and defines the operations PMTopoSurface and
 * PMTopoSolid implement for terrain handling. Static Get is the factory: it compares the exact
 * runtime type and wraps a TopographySurface or a Toposolid, throwing for anything else. Shared
 * helpers find or create a named ground level, prepare a 3D view for ray casting, and compare
 * points by X and Y only. The static desiredHeight is shared by every subclass.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace WelraDex.DataStructures
{
    /// <summary>
    /// PMTopoElement is intended to get additional data and functions from a TopographySurface
    /// </summary>
    public abstract class TopoElement
    {
        /// <summary>
        /// Equals 0.5 internally, since Revit's internal length unit is feet. As a public static
        /// field, a change here alters heights and subdivision thickness for every subclass.
        /// </summary>
        public static double desiredHeight = UnitUtils.ConvertToInternalUnits(0.5, UnitTypeId.Feet);

        public abstract string TopoDisplayText();

        public abstract string SubElementDisplayText();

        public abstract bool IsSubElement();

        public abstract bool HasSubElements();

        public abstract GeometryElement GeoElement(Options geoOptions);

        public abstract TopoElement GetParentElement();

        public abstract BoundingBoxXYZ GetBoundingBox();

        public abstract ReferenceIntersector GetIntersector();

        public abstract void ValidateTopoForTerrainImport();

        public abstract void CreateTerrain(IList<XYZ> points);

        public abstract TopoElement CreateSubElement(IList<CurveLoop> bounds);

        public abstract void SetSubElementMaterial(Material material);

        public abstract void SetSubElementMaterial(ElementId elementId);

        public abstract void RemoveMaterial();

        public abstract double MaxHeight();

        public abstract double MinHeight();

        public static Level CreateLevel(Document doc, double minHeight, string name)
        {
            Level level = Level.Create(doc, minHeight);
            level.Name = name;
            return level;
        }

        public static Level GetLevel(Document doc, string name)
        {
            // Uses an exact, case-sensitive name match; when several levels share the name the
            // first one wins, and null means none was found.
            IEnumerable<Level> levels = doc.GetRevitElements<Level>().Where((l) => l.Name.Equals(name));
            if (!levels.Any())
            {
                return null;
            }

            return levels.First();
        }

        public static Level GetGroundLevel(Document doc)
        {
            // The level is found by this exact name on every call, so renaming it makes the next
            // call create a new level at elevation 0.
            string groundKey = "PM Ground Level";
            Level groundLevel = GetLevel(doc, groundKey);
            if (groundLevel == null)
            {
                groundLevel = CreateLevel(doc, 0, groundKey);
            }

            return groundLevel;
        }

        public static TopoElement Get(Document document, ElementId elementId)
        {
            return Get(document.GetElement(elementId));
        }

        public Element Element { get; }

        public ElementId Id => Element.Id;

        protected TopoElement(Element topoElement)
        {
            Element = topoElement;
        }

        protected View3D ViewForMerge()
        {
            // These settings are written onto the shared 3D view itself and stay changed after the
            // call.
            View3D view3D = Element.Document.GetOrCreate3dView();
            view3D.DetailLevel = ViewDetailLevel.Fine;

            // no 3d views should have a section box, but we saw one submission from one client that had
            // the section box active and fatal fire would be thrown when the bounding box was not in the view
            if (view3D.IsSectionBoxActive)
            {
                view3D.IsSectionBoxActive = false;
            }

            // the category cannot be hidden either, it has to be unhidden, otherwise fatal fire errors occur or terrains
            // are not imported
            Category category = Element.Category;
            if (category != null && view3D.GetCategoryHidden(category.Id))
            {
                view3D.SetCategoryHidden(category.Id, false);
            }

            return view3D;
        }


        /// <summary>
        /// True only when no point in otherPts has exactly the same X and Y, with no tolerance and
        /// Z ignored. Example: (1,2,5) against [(1,2,9)] gives false.
        /// </summary>
        protected bool NotEqualXY(XYZ point, IList<XYZ> otherPts)
        {
            foreach (XYZ pt2 in otherPts)
            {
                if (point.X == pt2.X && point.Y == pt2.Y)
                {
                    return false;
                }
            }

            return true;
        }

        public static TopoElement Get(Element topo)
        {
            // Compares exact types rather than using is, so a subclass of either Revit type falls
            // through to the exception.
            if (topo.GetType() == typeof(TopographySurface))
            {
                return new PMTopoSurface((TopographySurface)topo);
            }
            else if (topo.GetType() == typeof(Toposolid))
            {
                return new PMTopoSolid((Toposolid)topo);
            }
            else
            {
                throw new InvalidOperationException("Element topo is not a valid TopographySurface or Toposolid");
            }
        }
    }
}
