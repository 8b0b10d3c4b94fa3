/*
 * Shared helpers for a Revit add-in: element queries, unique names for toposolid types, materials
 * and groups, material creation with a colored appearance asset, color parsing, WPF window
 * ownership, zip extraction, opening URLs or folders, and a failure-processing handler that
 * silences chosen warnings. Most helpers take a Document and query it through
 * FilteredElementCollector. The ones that create or edit elements must run inside an open Revit
 * transaction. CreateMaterial duplicates the asset that GetDefaultAppearanceAssetElement finds or
 * creates, and GetUniqueToposolidType builds on GetRevitElements and the EqualsIgnoreCase
 * extension. TopoSelectionFilter limits interactive picking to topography surfaces and toposolids.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Newtonsoft.Json;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Windows;

namespace WelraDex
{
    public static class GF
    {
        public static IEnumerable<T> GetRevitElements<T>(this Document doc) where T : Element
        {
            // OfClass filters on the Revit side, and OfType then types the sequence as T; the
            // query is lazy, so each enumeration runs the collector again.
            return new FilteredElementCollector(doc).OfClass(typeof(T)).OfType<T>();
        }

        public static ToposolidType GetUniqueToposolidType(this Document doc, string append = "")
        {
            // Trim drops the trailing space when append is empty, which gives the base name "PM
            // Toposolid".
            var name = $"PM Toposolid {append}".Trim();
            var types = GetRevitElements<ToposolidType>(doc);
            string newName = "";
            bool unique;
            // Numbering starts at the current type count and goes up by one on each
            // case-insensitive clash: with 3 existing types it tries "PM Toposolid 3", then "PM
            // Toposolid 4" if that name is taken.
            var count = types.Count();
            do
            {
                unique = true;
                newName = $"{name} {count}";
                foreach (var type in types)
                {
                    if (type.Name.EqualsIgnoreCase(newName))
                    {
                        unique = false;
                        count++;
                        break;
                    }
                }
            } while (!unique);
            // The first existing toposolid type is the template, so First throws when the document
            // has none; Duplicate creates a new element and needs an open transaction.
            return (ToposolidType)types.First().Duplicate(newName);
        }

        public static void OpenURL(string url)
        {
            // UseShellExecute lets the OS open the URL in its default handler instead of treating
            // it as a program to run.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        public static void OpenFolder(string folderPath)
        {
            Process.Start("explorer.exe", folderPath);
        }

        public static string AppendVersionsToUrl(string url)
        {
            var pluginVersion = Constants.VERSION;
            var clientVersion = App.UIApplication.Application.VersionBuild;
            // The versions are joined with '&', so url is expected to carry a query string
            // already; VersionBuild is the running Revit's build string.
            return $"{url}&pluginVersion={pluginVersion}&clientVersion={clientVersion}";
        }

        public static string GetTempFileName(string name)
        {
            // The sortable "s" format loses its colons because Windows file names can't contain
            // them, and the process id separates names made by different Revit sessions in the
            // same second.
            var timestamp = DateTime.Now.ToString("s").Replace(":", "");
            return name + "-" + timestamp + "-" + Process.GetCurrentProcess().Id;
        }

        /// <summary>
        /// Tries name, then name1, name2 and so on with no separator, recursing once per taken name
        /// until Material.IsNameUnique accepts one.
        /// </summary>
        public static string UniqueMatName(Document doc, string name, int number = 0)
        {
            string newName;
            if (number != 0)
            {
                newName = name + number;
            }
            else
            {
                newName = name;
            }
            if (Material.IsNameUnique(doc, newName))
            {
                return newName;
            }
            else
            {
                return UniqueMatName(doc, name, number + 1);
            }
        }

        public static string UniqueGroupName(Document doc, string name)
        {
            var newName = name;
            int i = 1;
            // Every group type name is collected once into a case-sensitive set; candidates put a
            // space before the number, e.g. "Wall", then "Wall 1", then "Wall 2".
            var used = new FilteredElementCollector(doc).OfClass(typeof(GroupType)).ToElements().Select(g => g.Name).ToHashSet();
            while (used.Contains(newName))
            {
                newName = $"{name} {i++}";
            }
            return newName;
        }

        /// <summary>
        /// Returns null when the active view has no open UI view, so callers must check the result.
        /// </summary>
        public static UIView GetActiveUiView(UIDocument uidoc)
        {
            Autodesk.Revit.DB.View view = uidoc.Document.ActiveView;
            IList<UIView> uiviews = uidoc.GetOpenUIViews();
            UIView uiview = null;
            foreach (UIView uiv in uiviews)
            {
                if (uiv.ViewId.Equals(view.Id))
                {
                    uiview = uiv;
                    break;
                }
            }
            return uiview;
        }

        public static Material CreateMaterial(Document document, string matName, Autodesk.Revit.DB.Color color)
        {
            // An existing material is matched by exact name and returned unchanged, so the color
            // argument has no effect on it.
            var existingMat = new FilteredElementCollector(document)
                    .WherePasses(new ElementClassFilter(typeof(Material)))
                    .Where(element => element.Name == matName)
                    .FirstOrDefault();
            Material material;
            AppearanceAssetElement asset;

            if (existingMat == null)
            {
                var newMatId = Material.Create(document, matName);
                material = (Material)document.GetElement(newMatId);
                material.Color = color;
            }
            else
            {
                return (Material)existingMat;
            }

            // Appearance Asset will not persist if the material is deleted, but will remain if not in use.
            asset = AppearanceAssetElement.GetAppearanceAssetElementByName(document, matName);
            if (asset == null)
            {
                // A new asset is copied from the shared default asset and named after the
                // material. Its generic diffuse color is then set inside an edit scope, which has
                // to be started and committed for the change to take effect.
                asset = GetDefaultAppearanceAssetElement(document).Duplicate(matName);
                using (AppearanceAssetEditScope editScope = new AppearanceAssetEditScope(asset.Document))
                {
                    AssetPropertyDoubleArray4d assetProperty = (AssetPropertyDoubleArray4d)editScope.Start(asset.Id).FindByName(Generic.GenericDiffuse);
                    assetProperty.SetValueAsColor(color);
                    editScope.Commit(true);
                }
            }

            material.AppearanceAssetId = asset.Id;
            // Shaded views then draw the appearance asset's color as well as the render.
            material.UseRenderAppearanceForShading = true;
            return material;
        }

        /// <summary>
        /// Finds the add-in's own asset by name and creates it from the application's Generic
        /// appearance asset only on first use, so later calls in the same document reuse it; First
        /// throws if no asset named Generic in any case exists.
        /// </summary>
        public static AppearanceAssetElement GetDefaultAppearanceAssetElement(Document document)
        {
            var welradexAssetName = "Welradex Asset";
            var asset = AppearanceAssetElement.GetAppearanceAssetElementByName(document, welradexAssetName);
            if (asset != null)
            {
                return asset; // Found by name
            }
            else
            {
                // Create new with default generic asset
                var foundGenericAsset = document.Application.GetAssets(AssetType.Appearance).First(a => a.Name.EqualsIgnoreCase("Generic"));
                asset = AppearanceAssetElement.Create(document, welradexAssetName, foundGenericAsset);
                return asset;
            }
        }

        /// <summary>
        /// Returns null for any input it can't turn into a color, null included, because the
        /// exception from StartsWith is caught.
        /// </summary>
        public static Autodesk.Revit.DB.Color ParseColor(string colour)
        {
            System.Drawing.Color sysColor;
            try
            {
                if (colour.StartsWith("#"))
                {
                    // Hex strings such as "#FF8000" go through the HTML translator; a malformed
                    // one throws and ends in the catch.
                    sysColor = System.Drawing.ColorTranslator.FromHtml(colour);
                }
                else
                {
                    //safety check to avoid exceptions
                    colour = Regex.Replace(colour, "grey", "gray");
                    sysColor = System.Drawing.Color.FromName(colour);
                    // Unknown names give a color with zero alpha, and so does "Transparent", so
                    // both return null.
                    if (sysColor.A == 0)
                    {
                        return null;
                    }
                }
            }
            catch
            {
                return null;
            }
            // Alpha is dropped, because the Revit color holds only red, green and blue.
            return new Autodesk.Revit.DB.Color(sysColor.R, sysColor.G, sysColor.B);
        }

        public static Window GetWindow(Window window = null)
        {
            if (window == null)
            {
                window = new Window()
                {
                    SizeToContent = SizeToContent.WidthAndHeight
                };
            }
            var revitWindow = App.GetRevitWindow();
            if (revitWindow != null)
            {
                // Setting Revit's main window as owner keeps the dialog above Revit; without a
                // Revit window the dialog stays unowned.
                window.Owner = revitWindow;
            }
            return window;
        }

        public static void ExtractZip(string zipPath, string extractPath)
        {
            // The trailing separator stops the prefix check from accepting a sibling folder:
            // C:\out would otherwise match C:\output\file.
            string extractRoot = Path.GetFullPath(extractPath);
            if (!extractRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                extractRoot += Path.DirectorySeparatorChar;
            }
            using (ZipArchive archive = System.IO.Compression.ZipFile.OpenRead(zipPath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string sanitizedPath = Path.GetFullPath(Path.Combine(extractPath, entry.FullName));
                    // Entries whose resolved path falls outside the target folder, such as names
                    // containing "..", are skipped and not written.
                    if (!sanitizedPath.StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // An empty Name marks a directory entry whose full name ends in a slash, so
                    // only the folder is created.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(sanitizedPath);
                    }
                    else
                    {
                        string fileDirectory = Path.GetDirectoryName(sanitizedPath);
                        if (!Directory.Exists(fileDirectory))
                        {
                            Directory.CreateDirectory(fileDirectory);
                        }
                        // Existing files at the target path are overwritten.
                        entry.ExtractToFile(sanitizedPath, true);
                    }
                }
            }
        }

        /// <summary>
        /// Handler for the failures-processing event. Failures in the delete list are removed
        /// without a prompt, failures in the resolve list are resolved through the accessor, and
        /// any other failure is left to Revit's normal handling.
        /// </summary>
        public static void Application_FailuresProcessing(object sender, Autodesk.Revit.DB.Events.FailuresProcessingEventArgs e)
        {
            // Get failure information received from the event argument.

            FailuresAccessor failuresAccessor = e.GetFailuresAccessor();

            // Delete various kinds of warning.

            IList<FailureDefinitionId> failureIdsToDelete = new List<FailureDefinitionId>();

            failureIdsToDelete.Add(BuiltInFailures.InaccurateFailures.InaccurateRefPlane);
            failureIdsToDelete.Add(BuiltInFailures.InaccurateFailures.InaccurateSketchLine);
            failureIdsToDelete.Add(BuiltInFailures.AnalyticalModelFailures.AnalyticalModelIsIncorrect);
            failureIdsToDelete.Add(BuiltInFailures.GeneralFailures.ErrorInSymbolFamilyResolved);
            failureIdsToDelete.Add(BuiltInFailures.OverlapFailures.CurvesOverlap);
            failureIdsToDelete.Add(BuiltInFailures.InaccurateFailures.InaccurateLine);
            failureIdsToDelete.Add(BuiltInFailures.JoinElementsFailures.CannotJoinElementsWarn);
            failureIdsToDelete.Add(BuiltInFailures.OverlapFailures.DuplicateInstances);
            failureIdsToDelete.Add(BuiltInFailures.GroupFailures.AtomViolationWhenOnePlaceInstance);
            failureIdsToDelete.Add(BuiltInFailures.OverlapFailures.ToposolidOverlap);
            failureIdsToDelete.Add(BuiltInFailures.OverlapFailures.ToposolidSubregionOverlap);
            failureIdsToDelete.Add(BuiltInFailures.OverlapFailures.SubregionOverlap);

            IList<FailureDefinitionId> failureIdsToAccept = new List<FailureDefinitionId>();

            // Process errors which could not be deleted.

            IList<FailureDefinitionId> failureIdsToResolve = new List<FailureDefinitionId>();
            failureIdsToResolve.Add(BuiltInFailures.JoinElementsFailures.CannotJoinElementsError);
            failureIdsToResolve.Add(BuiltInFailures.SweepFailures.CannotDrawSweep);
            failureIdsToResolve.Add(BuiltInFailures.BlendFailures.CannotDrawBlend);

            // Loop each failure and obey the order of actions from the arrays.

            IList<FailureMessageAccessor> failureMessages = failuresAccessor.GetFailureMessages();

            int failuresToResolveCounter = 0;
            int failuresToAcceptCounter = 0;

            foreach (FailureMessageAccessor failure in failureMessages)
            {
                // Get the ID of the currently handled failure.

                var failureID = failure.GetFailureDefinitionId();

                // The failures could be prioritized as follows:

                if (failureIdsToDelete.Contains(failureID))
                {
                    failuresAccessor.DeleteWarning(failure);
                }
                else if (failureIdsToAccept.Contains(failureID))
                {
                    failuresToAcceptCounter += 1;
                    failuresAccessor.DeleteWarning(failure);
                }
                else if (failureIdsToResolve.Contains(failureID))
                {
                    failuresToResolveCounter += 1;
                    failuresAccessor.ResolveFailure(failure);
                }
            }

            // Make the decision on how to permit failure processing to proceed.
            if (0 < failuresToResolveCounter && FailureProcessingResult.Continue == e.GetProcessingResult())
            {
                // The result changes only when something was resolved and the result is still
                // Continue, so the resolved state is committed; with nothing resolved the result
                // stays Continue.
                e.SetProcessingResult(FailureProcessingResult.ProceedWithCommit);
            }
            if (0 < failuresToAcceptCounter)
            {
                e.SetProcessingResult(FailureProcessingResult.ProceedWithRollBack);
            }
        }
    }

    /// <summary>
    /// A class to filter only topography elements.
    /// </summary>
    public class TopoSelectionFilter : ISelectionFilter
    {
        /// <summary>
        /// Indicate whether the element is a topography element or not.
        /// </summary>
        /// <param name="element">A Revit element.</param>
        /// <returns>True if the Revit element is a topography element. False otherwise.</returns>
        public bool AllowElement(Element element)
        {
            var type = element.GetType();
            // Exact runtime types are compared, so only these two classes pass and their
            // subclasses do not.
            return type == typeof(Autodesk.Revit.DB.Architecture.TopographySurface) || type == typeof(Toposolid);
        }

        /// <summary>
        /// No need to override the AllowReference.
        /// </summary>
        /// <param name="refer"> </param>
        /// <param name="point"> </param>
        /// <returns></returns>
        public bool AllowReference(Reference refer, XYZ point)
        {
            // Rejecting every reference means only whole elements can be picked, never faces,
            // edges or points.
            return false;
        }
    }
}
