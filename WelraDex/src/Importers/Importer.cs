/*
 * Downloads or reuses a deliverable file for one transaction and turns it into Revit elements,
 * with subclasses picked by import type. Create chooses the subclass. The async Import reads a
 * cached path or downloads the file, optionally saving it to disk, and then raises an
 * ExternalEvent. The ExternalEvent makes ImportHandler.Execute do the model work later, inside a
 * Revit transaction. Subclasses customise the shared flow through virtual hooks: Format, the save
 * and prompt flags, the processing message, the failures processor, OnBeforeFileDownload, CleanUp
 * and the abstract OnImport. Execute also checks the document's geolocation, reports failures
 * recorded by PMFailuresProcessor, and afterwards frames the new element in a 3D view.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using WelraDex.DataStructures;
using WelraDex.Properties;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using Properties = WelraDex.Properties;

namespace WelraDex.Importers
{
    internal abstract class Importer
    {
        /// <summary>
        /// Transaction description read by both stages: the download uses its ID, type, source and
        /// URL, and Execute uses its type and Origin.
        /// </summary>
        protected TxnData txnData;

        /// <summary>
        /// _selectedTopo and _mergeValid are set together only by SetTopoSurface, and nothing in
        /// Importer clears them, so subclasses test _mergeValid before touching _selectedTopo.
        /// </summary>
        protected TopoElement _selectedTopo;
        protected bool _mergeValid;

        protected DeliverableObject _deliverableObject;


        /// <summary>
        /// Created once per importer in the constructor; Import stores the file on the handler and
        /// then raises the event.
        /// </summary>
        private ImportHandler _importerHandler;
        private ExternalEvent _externalEvent;

        /// <summary>
        /// Roads, Paths, Water and Rails all share GeoJsonImporter; any type not listed throws
        /// NotSupportedException before any download starts.
        /// </summary>
        public static Importer Create(TxnData txnData)
        {
            switch (txnData.Type)
            {
                case ImportType.Buildings:
                    return new BuildingImporter(txnData);
                case ImportType.Roads:
                case ImportType.Paths:
                case ImportType.Water:
                case ImportType.Rails:
                    return new GeoJsonImporter(txnData);
                case ImportType.SmartSite:
                    return new SmartsiteImporter(txnData);
                case ImportType.Trees:
                    return new TreeImporter(txnData);
                case ImportType.Terrain:
                    return new TerrainImporter(txnData);
                case ImportType.Imagery:
                    return new ImageryImporter(txnData);
                case ImportType.PointCloud:
                    return new PointCloudImporter(txnData);
                case ImportType.TexturedMesh:
                    return new TexturedMeshImporter(txnData);
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// A null result means Execute attaches no preprocessor and skips the ImportFailed check
        /// after commit.
        /// </summary>
        protected virtual PMFailuresProcessor GetFailuresProcessor()
        {
            return null;
        }

        // Some Importers override format
        protected virtual string Format
        {
            // Used twice: as the file extension in GetSaveFilePath and as the format query value
            // in the download URL, so an override changes both together.
            get
            {
                return "geojson";
            }
        }

        /// <summary>
        /// While false, GetSaveFilePath returns null, so the download stays in memory and no path
        /// is written to settings.
        /// </summary>
        protected virtual bool ShouldSaveDeliverable()
        {
            return false;
        }

        /// <summary>
        /// True means the user picks the path in a dialog and CleanUp keeps the file; false means a
        /// temp-folder path, which CleanUp deletes.
        /// </summary>
        protected virtual bool ShowDeliverableSavePrompt()
        {
            return false;
        }

        /// <summary>
        /// Returning null or empty makes Execute skip the OnStartProcessing call.
        /// </summary>
        protected virtual string StartProcessingMessage()
        {
            return "Generating and optimizing geometry...this can take time";
        }

        // Abstract
        protected abstract Element OnImport(DeliverableObject deliverableFile);



        // Initializer
        public Importer(TxnData txnData)
        {
            this.txnData = txnData;

            _importerHandler = new ImportHandler(this);
            _externalEvent = ExternalEvent.Create(_importerHandler);
        }



        public TopoElement GetTopoElement()
        {
            return _selectedTopo;
        }


        public void SetTopoSurface(TopoElement topo)
        {
            _selectedTopo = topo;
            _mergeValid = true;
        }


        /// <summary>
        /// Example: TxnID 42, Type Trees, Source OSM and Format geojson give the file name
        /// "42-Trees-OSM.geojson".
        /// </summary>
        protected virtual string GetSaveFilePath()
        {
            string filepath = null;

            if (ShouldSaveDeliverable())
            {
                string filename = $"{txnData.TxnID}-{txnData.Type}-{txnData.Source}.{Format}";

                if (ShowDeliverableSavePrompt())
                {
                    using (var sfd = new SaveFileDialog())
                    {
                        sfd.Title = "Select location to save data file";
                        sfd.FileName = filename;

                        if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            filepath = sfd.FileName;

                            // If the user types "site.txt" and Format is "zip", the extension is
                            // replaced, giving "<dir>\site.zip".
                            if (!filepath.EndsWith(Format))
                            {
                                filepath = Path.Combine(
                                        Path.GetDirectoryName(filepath),
                                        Path.GetFileNameWithoutExtension(filepath)) + "." + Format;
                            }
                        }
                        else
                        {
                            // Import's catch passes the exception to HandleError, so a cancel ends
                            // the import before any download.
                            throw new ImportCancelledException();
                        }
                    }
                }
                else
                {
                    // Without a prompt, the file goes to the temp folder under the generated name,
                    // and any existing file there is overwritten by Save.
                    filepath = Path.Combine(Path.GetTempPath(), filename);
                }
            }

            return filepath;
        }


        /// <summary>
        /// Called only when no cached file is usable, before the save path is chosen.
        /// </summary>
        protected virtual void OnBeforeFileDownload()
        {
        }


        /// <summary>
        /// Every exception, a cancelled save dialog included, is reported through HandleError and
        /// not rethrown. Import returns once the event is raised, before the model work runs.
        /// </summary>
        public async Task Import()
        {
            try
            {
                DeliverableObject deliverableFile;
                // Settings map a TxnID to a saved path, written below only when
                // ShouldSaveDeliverable is true. A path whose file has since been deleted makes
                // the code download the file again.
                string cachedPath = Properties.WelraDexSettings.Default.ReadDeliverablePath(txnData.TxnID);

                // Check that the file exist and the user has not selected a new version of the file
                if (!string.IsNullOrEmpty(cachedPath) && File.Exists(cachedPath))
                {
                    deliverableFile = new DeliverableObject(cachedPath);
                    PMMessages.ShowInfo("Loading from local file: " + cachedPath, System.Windows.MessageBoxButton.OK);
                }
                else
                {
                    OnBeforeFileDownload();

                    // Get filepath to save deliverable file, throws ImportCancelledException if user didn't select a file path
                    string filepath = GetSaveFilePath();

                    // Download file, updates progress via OnDownloadProgress
                    var progress = new Progress<ProgressData>(async p => await MainDialog.Window.UI.Handler.OnDownloadProgress(p));

                    // The format is appended with '&', so it is added as one more query parameter
                    // to the existing DownloadUrl.
                    string downloadURL = GF.AppendVersionsToUrl(txnData.DownloadUrl + $"&format={Format}");

                    deliverableFile = await MainDialog.Window.UI.DownloadToMemoryAsync(downloadURL, progress);

                    // A null path, when ShouldSaveDeliverable is false, means the data is only
                    // used in memory.
                    if (!string.IsNullOrEmpty(filepath))
                    {
                        // Save downloaded file to the filepath
                        deliverableFile.Save(filepath);

                        // If we're saving the file, remember the filepath
                        if (ShouldSaveDeliverable())
                        {
                            Properties.WelraDexSettings.Default.WriteDeliverablePath(txnData.TxnID, filepath);
                        }
                    }
                }

                // The file must be stored before Raise, because Execute reads DeliverableFile when
                // Revit later runs the handler.
                _importerHandler.DeliverableFile = deliverableFile;
                _externalEvent.Raise();
            }
            catch (Exception ex)
            {
                MainDialog.Window.UI.Handler.HandleError(ex);
            }
        }

        // Clean up deliverable file after import
        protected virtual void CleanUp(DeliverableObject deliverableObject)
        {
            // Delete file if it's NOT a user-selected file AND the file exists
            if (!string.IsNullOrEmpty(deliverableObject.OutputFile) &&
                File.Exists(deliverableObject.OutputFile) && 
                !ShowDeliverableSavePrompt())
            {
                // For a temp-folder file whose path was also cached, this delete makes the next
                // Import download again.
                File.Delete(deliverableObject.OutputFile);
            }
        }


        // Helper class for importing in the Revit thread
        // UI update functions will be executed in the UI thread in MainDialog
        private class ImportHandler : IExternalEventHandler
        {
            public string GetName()
            {
                return "Import Handler";
            }

            private Importer _importer;

            /// <summary>
            /// Set by Import just before the event is raised; also passed to CleanUp after the
            /// transaction.
            /// </summary>
            public DeliverableObject DeliverableFile { get; set; }

            public ImportHandler(Importer importer)
            {
                _importer = importer;
            }



            /// <summary>
            /// Runs in Revit's API context. The steps are: message, subscribe the failure handler,
            /// transaction with geolocation check and OnImport, commit and failure check, cleanup,
            /// then a view switch outside the transaction.
            /// </summary>
            public void Execute(UIApplication app)
            {
                try
                {
                    string processingMessage = _importer.StartProcessingMessage();
                    if (!string.IsNullOrEmpty(processingMessage))
                    {
                        MainDialog.Window.UI.Handler.OnStartProcessing(processingMessage);
                    }

                    Element elem = null;
                    View3D new3dView = null;

                    // The outer finally unsubscribes this handler even when an exception escapes,
                    // so repeated imports do not stack handlers.
                    App.UIApplication.Application.FailuresProcessing += GF.Application_FailuresProcessing;

                    using (Transaction transaction = new Transaction(App.UIApplication.ActiveUIDocument.Document, $"Import WelraDex: {_importer.txnData.Type}"))
                    {
                        // The preprocessor has to be attached to the failure options before Start
                        // so that it applies when this transaction commits.
                        PMFailuresProcessor failuresProcessor = _importer.GetFailuresProcessor();
                        if (failuresProcessor != null)
                        {
                            var failOpts = transaction.GetFailureHandlingOptions();
                            failOpts.SetFailuresPreprocessor(failuresProcessor);
                            transaction.SetFailureHandlingOptions(failOpts);
                        }

                        try
                        {
                            transaction.Start();


                            // With all the new building formats, we can assume that the model is currently targeted...
                            Document doc = App.UIApplication.ActiveUIDocument.Document;

                            // Origin is read as longitude first and latitude second;
                            // SetGeolocation and GetDistanceFromLatLng take them in the opposite
                            // order.
                            double long0 = _importer.txnData.Origin[0];
                            double lat0 = _importer.txnData.Origin[1];

                            // A document without geolocation is simply placed at the origin. Only
                            // an already geolocated one is checked for distance.
                            if (!LocationConverter.IsGeolocated(doc))
                            {
                                LocationConverter.SetGeolocation(doc, lat0, long0);
                            }
                            else
                            {
                                // Check that the downloaded file loads on-site, if not ask to proceed
                                double distance = LocationConverter.GetDistanceFromLatLng(doc, lat0, long0);
                                // 10E3 is 10,000 metres, converted to Revit internal units to
                                // match the 10 km in the warning.
                                double threshold = 10E3.ToInternalUnits(UnitTypeId.Meters);

                                if (distance > threshold)
                                {
                                    var message = "This model is located more than 10 km from the origin and may cause unexpected behavior if added to the document. Would you like to continue?";
                                    var result = PMMessages.ShowWarning(message, System.Windows.MessageBoxButton.YesNo);
                                    if (result == System.Windows.MessageBoxResult.No)
                                    {
                                        // Answering No throws, which the catch below turns into a
                                        // rollback and an error report.
                                        throw new ModelFarFromOriginException();
                                    }
                                }
                            }


                            // OnImport runs inside the open transaction; a null result, as
                            // PointCloudImporter returns, means no view is created or activated.
                            elem = _importer.OnImport(DeliverableFile);
                            if (elem != null)
                            {
                                new3dView = doc.GetOrCreate3dView();
                            }

                            // The failures preprocessor runs during commit, so ImportFailed is
                            // only meaningful after this call.
                            transaction.Commit();

                            if (failuresProcessor != null && failuresProcessor.ImportFailed)
                            {
                                // Thrown after the transaction has ended, so the catch skips the
                                // rollback and only reports the error.
                                throw new WelraDexException(failuresProcessor.FailureMessage);
                            }

                            // Reached only when nothing above threw.
                            MainDialog.Window.UI.Handler.ImportComplete(_importer.txnData, _importer.GetTopoElement());
                        }
                        catch (Exception e)
                        {
                            // Clearing the view stops the view switch below after any error.
                            new3dView = null;

                            // The transaction may already have ended, for example when the failure
                            // check throws after Commit, and rolling back an ended transaction is
                            // not allowed.
                            if (!transaction.HasEnded())
                            {
                                transaction.RollBack();
                            }

                            MainDialog.Window.UI.Handler.HandleError(e);
                        }
                        finally
                        {
                            // Runs on success and on failure, so a temp file is removed even when
                            // the import is rolled back.
                            _importer.CleanUp(DeliverableFile);
                        }
                    }


                    // Runs only after the transaction block has been disposed.
                    if (new3dView != null)
                    {
                        App.UIApplication.ActiveUIDocument.ActiveView = new3dView;

                        BoundingBoxXYZ boundingBox = null;
                        if (elem != null)
                        {
                            // The exact type is compared, so these two topography classes get
                            // their box through the TopoElement wrapper and not through
                            // get_BoundingBox.
                            if (elem.GetType() == typeof(Autodesk.Revit.DB.Architecture.TopographySurface) ||
                                elem.GetType() == typeof(Toposolid))
                            {
                                boundingBox = TopoElement.Get(elem).GetBoundingBox();
                            }
                            else
                            {
                                // The box for this view can be null; the fallback asks for the
                                // model-wide box by passing a null view.
                                boundingBox = elem.get_BoundingBox(new3dView);
                                if (boundingBox == null)
                                {
                                    boundingBox = elem.get_BoundingBox(null);
                                }
                            }
                        }

                        // With no usable box, the whole view is fitted instead.
                        if (boundingBox != null)
                        {
                            new3dView.ZoomToBoundingBox(boundingBox);
                        }
                        else
                        {
                            new3dView.FitToScreen();
                        }

                        App.UIApplication.ActiveUIDocument.RefreshActiveView();
                    }
                }
                finally
                {
                    App.UIApplication.Application.FailuresProcessing -= GF.Application_FailuresProcessing;
                }
            }
        }
    }

    /// <summary>
    /// Subclasses implement HandleFailures, and PreprocessFailures wraps it to record whether the
    /// transaction failed.
    /// </summary>
    internal abstract class PMFailuresProcessor : IFailuresPreprocessor
    {
        public abstract FailureProcessingResult HandleFailures(FailuresAccessor failuresAccessor);

        /// <summary>
        /// Only this class sets the flag to true and nothing resets it, so an instance stays failed
        /// once any call returns a result other than Continue.
        /// </summary>
        public bool ImportFailed { get; private set; } = false;

        /// <summary>
        /// Subclasses set this; Execute uses it as the message of the WelraDexException.
        /// </summary>
        public string FailureMessage { get; protected set; } = string.Empty;

        public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
        {
            FailureProcessingResult result = HandleFailures(failuresAccessor);

            // Any result other than Continue sets the flag, for example ProceedWithRollBack.
            if (result != FailureProcessingResult.Continue)
            {
                // If we return an error result, the failuresProcessor flag will be used
                ImportFailed = true;
            }

            return result;
        }
    }
}
