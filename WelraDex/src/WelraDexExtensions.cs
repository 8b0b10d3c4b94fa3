/*
 * Extension methods for unit conversion and formatting against the project units in App.Units,
 * plus small geometry and string helpers and handling of a dedicated "PM View 3D" view. Methods
 * whose names end in Type use the project's display unit for a spec, which defaults to length; the
 * others take an explicit unit. GetOrCreate3dView finds or creates the view, applies its display
 * settings and calls FitToScreen, which zooms through the UI view found by GF.GetActiveUiView.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Globalization;

namespace WelraDex
{
    internal static class WelraDexExtensions
    {
        public static double ToInternalUnitsType(this double value, ForgeTypeId type = null)
        {
            if (type == null)
            {
                type = SpecTypeId.Length;
            }
            var formatOptions = App.Units.GetFormatOptions(type);
            // The source unit comes from the project's format for the spec, so in a millimeter
            // project 1000 becomes about 3.28 feet.
            return UnitUtils.ConvertToInternalUnits(value, formatOptions.GetUnitTypeId());
        }

        public static double ToInternalUnits(this double value, ForgeTypeId fromUnits)
        {
            return UnitUtils.ConvertToInternalUnits(value, fromUnits);
        }

        public static double ToInternalUnits(this float value, ForgeTypeId fromUnits)
        {
            return ((double)value).ToInternalUnits(fromUnits);
        }

        public static double FromInternalUnitsType(this double value, ForgeTypeId type = null)
        {
            if (type == null)
            {
                type = SpecTypeId.Length;
            }
            var formatOptions = App.Units.GetFormatOptions(type);
            return UnitUtils.ConvertFromInternalUnits(value, formatOptions.GetUnitTypeId());
        }

        public static double FromInternalUnits(this double value, ForgeTypeId toUnits)
        {
            return UnitUtils.ConvertFromInternalUnits(value, toUnits);
        }

        /// <summary>
        /// When isInternalUnit is false, the value is taken in the project's display unit for the
        /// spec.
        /// </summary>
        public static string ToDisplayUnits(this double value, bool isInternalUnit = true, ForgeTypeId type = null)
        {
            if (type == null)
            {
                type = SpecTypeId.Length;
            }
            // Input given in display units is converted to feet first, because Format expects
            // internal units; the false argument marks the text as not meant for editing.
            var val = isInternalUnit ? value : value.ToInternalUnitsType(type);
            var options = new FormatValueOptions()
            {
                AppendUnitSymbol = true
            };
            return UnitFormatUtils.Format(App.Units, type, val, false, options);
        }

        public static double FromDisplayUnitsType(this string value, ForgeTypeId type = null)
        {
            if (type == null)
            {
                type = SpecTypeId.Length;
            }
            // Parsed text comes back in internal units, and -1 is returned when parsing fails.
            if (UnitFormatUtils.TryParse(App.Units, type, value, out double val, out _))
            {
                return val;
            }
            else
            {
                return -1;
            }
        }

        public static double FromDisplayUnits(this string value, ForgeTypeId fromUnit, ForgeTypeId type = null)
        {
            if (type == null)
            {
                type = SpecTypeId.Length;
            }
            // A fresh metric Units object whose format for the spec is fromUnit makes text without
            // a unit symbol read in fromUnit, whatever units the project uses.
            var units = new Units(UnitSystem.Metric);
            var formatOptions = new FormatOptions(fromUnit);
            units.SetFormatOptions(type, formatOptions);
            if (UnitFormatUtils.TryParse(units, type, value, out double val, out _))
            {
                return val;
            }
            else
            {
                return -1;
            }
        }

        public static string ToStringInvariant(this double val, string format = null)
        {
            if (format == null)
            {
                return val.ToString(CultureInfo.InvariantCulture);
            }
            return val.ToString(format, CultureInfo.InvariantCulture);
        }

        public static UV ToUV(this XYZ point)
        {
            return new UV(point.X, point.Y);
        }

        public static XYZ ToXYZ(this UV uv)
        {
            return new XYZ(uv.U, uv.V, 0);
        }

        public static bool EqualsIgnoreCase(this string val, string compared)
        {
            // Throws when val is null; a null compared simply gives false.
            return val.Equals(compared, StringComparison.InvariantCultureIgnoreCase);
        }

        public static double ToRadians(this double degrees)
        {
            return degrees * Math.PI / 180;
        }

        public static double ToDegrees(this double radians)
        {
            return radians * 180 / Math.PI;
        }

        public static View3D Get3dView(this Document doc)
        {
            // Matches, case-sensitively, the exact name that GetOrCreate3dView gives the view it
            // creates.
            return GF.GetRevitElements<View3D>(doc)
                .Where(v => v.Name.Equals("PM View 3D"))
                .FirstOrDefault();
        }

        public static View3D GetOrCreate3dView(this Document doc, bool fitToScreen = true, bool resetView = true)
        {
            var view = doc.Get3dView();
            if (view == null)
            {
                // Uses the first 3D view family type; creating, naming and styling the view change
                // the document and need an open transaction.
                var viewFamilyType = GF.GetRevitElements<ViewFamilyType>(doc).FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional);
                view = View3D.CreateIsometric(doc, viewFamilyType.Id);
                view.Name = "PM View 3D";
                Autodesk.Revit.DB.Color sky = new Autodesk.Revit.DB.Color(189, 209, 208);
                Autodesk.Revit.DB.Color horizon = new Autodesk.Revit.DB.Color(242, 242, 242);
                Autodesk.Revit.DB.Color ground = new Autodesk.Revit.DB.Color(165, 165, 165);
                ViewDisplayBackground gradient = ViewDisplayBackground.CreateGradient(sky, horizon, ground);
                view.SetBackground(gradient);
                // A newly made view always gets the display settings and the fit, whatever the
                // caller passed.
                resetView = true;
                fitToScreen = true;
            }

            if (resetView)
            {
                // Unlocking first allows FitToScreen to change the view's orientation afterwards.
                view.Unlock();
                view.DetailLevel = ViewDetailLevel.Fine;
                view.DisplayStyle = DisplayStyle.Realistic;
                view.SunlightIntensity = 0;
                view.ShadowIntensity = 0;
                view.SunAndShadowSettings.Visible = false;
            }

            if (fitToScreen)
            {
                view.FitToScreen();
            }

            return view;
        }

        public static void FitToScreen(this View3D view)
        {
            var viewOrientation = view.GetOrientation();
            // Keeps the eye position but looks straight down with +Y as up, which gives a
            // plan-like view.
            view.SetOrientation(new ViewOrientation3D(viewOrientation.EyePosition, new XYZ(0, 1, 0), new XYZ(0, 0, -1)));

            // Zooms the UI view of the active document's active view, which need not be this view.
            UIView uiView = GF.GetActiveUiView(App.UIApplication.ActiveUIDocument);
            if (uiView != null)
            {
                uiView.ZoomToFit();
            }
        }

        public static void ZoomToBoundingBox(this View3D view, BoundingBoxXYZ bbox)
        {
            // Pads each side of the box by one foot, in internal units.
            var buffer = 1.0;
            var bottomLeft = new XYZ(bbox.Min.X - buffer, bbox.Min.Y - buffer, bbox.Min.Z - buffer);
            var topRight = new XYZ(bbox.Max.X + buffer, bbox.Max.Y + buffer, bbox.Max.Z + buffer);

            var uiView = GF.GetActiveUiView(App.UIApplication.ActiveUIDocument);
            if (uiView != null)
            {
                uiView.ZoomAndCenterRectangle(bottomLeft, topRight);
            }
        }

        public static IList<T> Rotate<T>(this IList<T> list, int offset)
        {
            // Moves the first offset items to the end: offset 2 turns [a,b,c,d,e] into
            // [c,d,e,a,b]; an offset of zero or less, or of at least the count, leaves the order
            // unchanged.
            return list.Skip(offset).Concat(list.Take(offset)).ToList();
        }
    }
}
