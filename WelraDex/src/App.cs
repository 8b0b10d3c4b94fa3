/*
 * Connects a Revit add-in to a dialog whose page runs in a WebView2 browser. App captures the
 * UIApplication at startup, adds a ribbon split button whose two push buttons run MainDialog and
 * AutoUpdateCommand, and closes the dialog when the active view moves to another document.
 * MainDialog lazily creates a single MainWindow, restores its saved position and stores that
 * position again on close. Requests arrive as ActionData items queued on MainDialogEventHandler.
 * Its Execute drains that queue inside Revit's API context, reads or writes the target terrain id
 * in the document's stored data, runs imports, and answers the page by calling named JavaScript
 * functions through ExecuteJs.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WelraDex.DataStructures;

namespace WelraDex
{
    /// <summary>
    /// Revit entry point for the add-in. Its static UIApplication is shared by every other class
    /// here, so they all assume OnStartup has already run.
    /// </summary>
    class App : IExternalApplication
    {
        /// <summary>
        /// Set once in OnStartup. The helpers and handlers below read the active document through
        /// it rather than through command data.
        /// </summary>
        public static UIApplication UIApplication { get; private set; }

        /// <summary>
        /// Read fresh on each access, so it always reflects whichever document is active at that
        /// moment.
        /// </summary>
        public static Units Units => UIApplication.ActiveUIDocument.Document.GetUnits();

        /// <summary>
        /// Returns the WPF Window that wraps Revit's main window handle, or null when there is
        /// none.
        /// </summary>
        public static System.Windows.Window GetRevitWindow()
        {
            try
            {
                // FromHwnd returns null when the handle has no WPF source, and the "as" cast
                // yields null when the root visual is not a Window.
                System.Windows.Interop.HwndSource hwndSource = System.Windows.Interop.HwndSource.FromHwnd(UIApplication.MainWindowHandle);
                if(hwndSource != null)
                    return hwndSource.RootVisual as System.Windows.Window;
            }
            catch(Exception)
            {;}

            return null;
        }

        public static void OpenBrowser(string url)
        {
            try
            {
                // A bare URL works with Process.Start only when shell execution is the default.
                // Otherwise the call throws and the catch retries with UseShellExecute set
                // explicitly.
                System.Diagnostics.Process.Start(url);
            }
            catch
            {          
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
        }

        /// <summary>
        /// Path of the add-in DLL. PushButtonData needs it so that Revit can load the command
        /// classes by their full names.
        /// </summary>
        static readonly String AssemblyPath = Assembly.GetExecutingAssembly().Location;
        /// <summary>
        /// Detaches the ViewActivated handler attached in OnStartup.
        /// </summary>
        public Result OnShutdown(UIControlledApplication application)
        {
            UIApplication.ViewActivated -= UIApplication_ViewActivated;

            return Result.Succeeded;
        }

        public Result OnStartup(UIControlledApplication application)
        {
            // UIControlledApplication does not expose a UIApplication, so the private field
            // m_uiapplication is read through reflection. If the loaded API has no field by that
            // name, GetField returns null and the chained GetValue throws.
            UIApplication = typeof(UIControlledApplication)
                .GetField("m_uiapplication", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(application) as UIApplication;

            // Subscribes before building the ribbon, so the handler is in place before either
            // button can be used.
            UIApplication.ViewActivated += UIApplication_ViewActivated;
            AddRibbonPanel(application);
            return Result.Succeeded;
        }

        /// <summary>
        /// Closes the dialog only when there was a previous view and its document differs from the
        /// new one. The first activation has no previous view and is ignored.
        /// </summary>
        private void UIApplication_ViewActivated(object sender, ViewActivatedEventArgs e)
        {
            Document previousDocument = e.PreviousActiveView?.Document;
            Document currentDocument = e.CurrentActiveView.Document;

            // Switching between views of the same document leaves the dialog open.
            if(previousDocument != null && !previousDocument.Equals(currentDocument))
            {
                // Checking IsVisible first avoids the lazy Window getter building a new window
                // only to close it at once.
                if(MainDialog.IsVisible)
                    MainDialog.Window.Close();
            }
        }

        void AddRibbonPanel(UIControlledApplication application)
        {
            // The panel goes on the Add-Ins tab and uses the plugin name as its title.
            string panelName = Constants.PLUGIN_NAME;

            RibbonPanel pmPanel = application.CreateRibbonPanel(Tab.AddIns, panelName);

            // The class-name string must match the fully qualified name of an IExternalCommand in
            // this assembly, because Revit creates the command by name from AssemblyPath.
            var dialogBtnData = new PushButtonData("cmdMainUI", "Open Dialog", AssemblyPath, "WelraDex.MainDialog")
            {
                LargeImage = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/WelraDex;component/Resources/Icons/logo-32x32.png")),
                Image = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/WelraDex;component/Resources/Icons/logo-16x16.png")),
                ToolTip = "Open the dialog for WelraDex."
            };

            // Unlike the dialog button, this button is given no images.
            var updateBtnData = new PushButtonData("cmdUpdate", "Check For" + Environment.NewLine + "Update", AssemblyPath, "WelraDex.AutoUpdateCommand")
            {
                ToolTip = "Check if there is an update for WelraDex."
            };

            // The first push button added becomes the face of the split button.
            var splitButtonData = new SplitButtonData("splitButtonMain", "Split");

            SplitButton splitButton = pmPanel.AddItem(splitButtonData) as SplitButton;
            // The split button and both push buttons point to the same contextual help page.
            splitButton.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, "https://support.welradex-help.example/hc/en-us/categories/360001306054-WelraDex"));
            dialogBtnData.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, "https://support.welradex-help.example/hc/en-us/categories/360001306054-WelraDex"));
            updateBtnData.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, "https://support.welradex-help.example/hc/en-us/categories/360001306054-WelraDex"));

            splitButton.AddPushButton(dialogBtnData);
            splitButton.AddPushButton(updateBtnData);

            // With this set to false, the split button keeps showing its first button instead of
            // switching to whichever button was clicked last.
            splitButton.IsSynchronizedWithCurrentItem = false;
        }
    }

    /// <summary>
    /// In manual transaction mode Revit opens no transaction around Execute, so any code that
    /// changes the document must start its own Transaction.
    /// </summary>
    [TransactionAttribute(TransactionMode.Manual)]
    public class AutoUpdateCommand : IExternalCommand
    {
        /// <summary>
        /// Refuses to run while the dialog is open and returns false, which Execute turns into
        /// Failed. Otherwise it forgets any ignored version and opens the dialog with
        /// ForceUpdateCheck already set.
        /// </summary>
        public static bool CheckForUpdate()
        {
            if(MainDialog.IsVisible)
            {
                System.Windows.MessageBox.Show("Please close the WelraDex dialog before checking for updates.");
                return false;
            }

            // Clears the version stored by the onIgnorePluginUpdate action. The setting is written
            // to disk later, when the window's Closed handler calls Save.
            WelraDex.Properties.WelraDexSettings.Default.IgnorePluginUpdate = string.Empty;


            // Must be set before ShowWindow so the flag is in place when the window appears.
            MainUI.ForceUpdateCheck = true;
            
            MainDialog.ShowWindow();

            return true;
        }
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            return CheckForUpdate() ? Result.Succeeded : Result.Failed;
        }
    }


    /// <summary>
    /// The window's only content is a MainUI, which receives this window so that it can refer back
    /// to it.
    /// </summary>
    public class MainWindow : System.Windows.Window
    {
        public MainUI UI { get; private set; }
        public MainWindow()
        {
            UI = new MainUI(this);
            this.Content = UI;
        }
    }

    /// <summary>
    /// Ribbon command and static holder of the single dialog window. Other classes reach the window
    /// through Window and IsVisible.
    /// </summary>
    [TransactionAttribute(TransactionMode.Manual)]
    [RegenerationAttribute(RegenerationOption.Manual)]
    public class MainDialog : IExternalCommand
    {
        /// <summary>
        /// Null until the first access, and set back to null each time the window closes.
        /// </summary>
        private static MainWindow _Window;
        public static MainWindow Window
        {
            get
            {
                if (_Window == null)
                {
                    // Created on first access, with its width sized to the content and a resize
                    // grip.
                    _Window = GF.GetWindow(new MainWindow()
                    {
                        SizeToContent = System.Windows.SizeToContent.Width,
                        ResizeMode = System.Windows.ResizeMode.CanResizeWithGrip
                    }) as MainWindow;
                    // A closed WPF Window cannot be shown again. The handler therefore saves the
                    // position and clears the field, so that the next access builds a fresh
                    // window.
                    _Window.Closed += (o, e) =>
                    {
                        WelraDex.Properties.WelraDexSettings.Default.DialogLeft = _Window.Left;
                        WelraDex.Properties.WelraDexSettings.Default.DialogTop = _Window.Top;
                        WelraDex.Properties.WelraDexSettings.Default.Save();
                        _Window = null;
                    };
                }
                return _Window;
            }
        }

        /// <summary>
        /// Reads the field directly, so a query on a closed dialog returns false without creating a
        /// window.
        /// </summary>
        public static bool IsVisible
        {
            get
            {
                if (_Window == null)
                    return false;
                else
                    return Window.IsVisible;
            }
        }

        /// <summary>
        /// Any exception becomes Failed, and its text is passed back to Revit through message.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                ShowWindow();
                return Result.Succeeded;
            }
            catch (Exception e)
            {
                message = e.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// Brings an open window to the front, or shows a new or hidden window at its saved
        /// position.
        /// </summary>
        public static void ShowWindow()
        {
            if (Window.IsVisible)
            {
                Window.Activate();
                // Activate alone does not restore a minimized window, so the state is reset as
                // well.
                if (Window.WindowState == System.Windows.WindowState.Minimized)
                    Window.WindowState = System.Windows.WindowState.Normal;
            }
            else
            {
                double left = WelraDex.Properties.WelraDexSettings.Default.DialogLeft;
                double top = WelraDex.Properties.WelraDexSettings.Default.DialogTop;

                // Builds a rectangle from the saved top-left corner, MAIN_UI_WIDTH wide and 1000
                // high. For example, a saved left of 2500 on a single screen whose working area is
                // 1920 wide overlaps no screen, so the default position is used.
                var dialogRect = new System.Drawing.Rectangle((int)left, (int)top, Constants.MAIN_UI_WIDTH, 1000);

                bool intersectFound = System.Windows.Forms.Screen.AllScreens.Any(
                    screen => screen.WorkingArea.IntersectsWith(dialogRect));

                if (!intersectFound)
                {
                    left = Constants.DEFAULT_DIALOG_LEFT;
                    top = Constants.DEFAULT_DIALOG_TOP;
                }
                    
                // Position is assigned before Show so the window opens in that spot rather than
                // moving after it appears.
                Window.Left = left;
                Window.Top = top;
                Window.Show();
            }
        }
    }

    /// <summary>
    /// Pairs an action with the web message that carries its payload, using a primary constructor
    /// to set both properties.
    /// </summary>
    public class ActionData(MainAPIAction action, WebMessage message)
    {
        public MainAPIAction ActionToPerform { get; set; } = action;

        public WebMessage Message { get; set; } = message;
    }

    /// <summary>
    /// Raised through an ExternalEvent, so Revit calls Execute at a point where the API may be
    /// used.
    /// </summary>
    [TransactionAttribute(TransactionMode.Manual)]
    public class MainDialogEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// A concurrent queue lets items be added while Execute is draining it.
        /// </summary>
        public System.Collections.Concurrent.ConcurrentQueue<ActionData> ActionsToPerform { get; private set; }
            = new System.Collections.Concurrent.ConcurrentQueue<ActionData>();

        ExternalCommandData _commandData;
        /// <summary>
        /// Surface last passed to LoadTargetSurface. It is handed to the importer only when
        /// _mergeValid is true.
        /// </summary>
        TopoElement _selectedTopo;
        /// <summary>
        /// Set by ValidateClientOptions. It is cleared before history imports and at the start of
        /// GetTargetTerrainSurfaceAndImport.
        /// </summary>
        bool _mergeValid;
        /// <summary>
        /// Tells HandleError whether to show the hint about re-importing from the History tab.
        /// </summary>
        bool _isFromHistory;
        public MainDialogEventHandler(ExternalCommandData cmdData = null)
        {
            _commandData = cmdData;
        }

        /// <summary>
        /// Drains every queued action in one call. Each action runs in its own try, so a failing
        /// action goes to HandleError and the rest still run.
        /// </summary>
        public void Execute(UIApplication app)
        {
            // The Window getter builds a new window when none exists, so actions handled after the
            // dialog closes act on a fresh, hidden window.
            MainUI mainUi = MainDialog.Window.UI;
            
            while (ActionsToPerform.TryDequeue(out ActionData nextAction))
            {
                try
                {
                    // A null message gives a null payload. Cases that index payload[0] then throw,
                    // and the catch sends the exception to HandleError.
                    JArray payload = nextAction.Message?.Payload;
                    // A TxnData is built for every action, even for actions that never use it.
                    var txnData = new TxnData(payload);
                    switch (nextAction.ActionToPerform)
                    {
                        case MainAPIAction.onSignout: { mainUi.SignOut(); break; }
                        case MainAPIAction.onSessionExpired: { mainUi.SessionExpired(); break; }
                        case MainAPIAction.onCesiumInitialized: { LoadTargetSurfaceFromModel(); break; }
                        case MainAPIAction.importFromHistory: 
                        { 
                            // Clears the merge flag first. ImportFromHistory then works it out
                            // again from the transaction's options.
                            _mergeValid = false;
                            ImportFromHistory(txnData, true); 
                            break; 
                        }
                        case MainAPIAction.getTargetTerrainSurfaceAndImport: { GetTargetTerrainSurfaceAndImport(); break; }
                        // Passing false marks the import as not coming from the History tab, so a
                        // cancellation shows the re-import hint.
                        case MainAPIAction.geojson_ready: { ImportFromHistory(txnData, false); break; }
                        case MainAPIAction.onShowPreview: { ShowPreview(); break; }
                        case MainAPIAction.onHidePreview: { HidePreview(); break; }
                        case MainAPIAction.onTransactionConfirmed:
                        {
                            // The cast throws if the first payload item is not a JSON object, and
                            // that exception reaches HandleError.
                            var optionsPayload = (JObject)payload[0];
                            ValidateClientOptionsAndConfirm(optionsPayload);                            
                            break;
                        }
                        case MainAPIAction.onTransactionCompleted: { TransactionCompleted(txnData); break; }
                        case MainAPIAction.onLinkClicked: { OpenWebLink(payload[0].ToString()); break; }
                        case MainAPIAction.pickSurfaceTool:
                        {
                            // The finally block resets topoPicking and refocuses the dialog even
                            // when picking fails or is cancelled.
                            try
                            {
                                HidePreview();
                                // GetRevitWindow can return null; the pick then starts without
                                // focusing Revit's window.
                                App.GetRevitWindow()?.Focus();
                                SetAoiFromSelection();
                            }
                            finally
                            {
                                MainDialog.Window.UI.topoPicking = false;
                                MainDialog.Window.Focus();
                            }
                            break;
                        }
                        case MainAPIAction.onTargetSurfaceRemoved:
                        {
                            // RemoveTargetTerrainFromModel writes to the document without opening
                            // a transaction, so this case wraps it in one.
                            using (Transaction txn = new Transaction(App.UIApplication.ActiveUIDocument.Document, "WelraDex: Clear Target Terrain"))
                            {
                                txn.Start();
                                RemoveTargetTerrainFromModel();
                                txn.Commit();
                            }
                            break;
                        }
                        case MainAPIAction.onClientNotCompatible: { ClientNotCompatible(payload[0].ToString()); break; }
                        case MainAPIAction.onPluginUpdateRequired:
                        {
                            string minVersion = payload[0].ToString();
                            PluginUpdateRequired(minVersion);
                            break;
                        }
                        case MainAPIAction.onInstallPluginUpdate:
                        {
                            string url = payload[0].ToString();
                            InstallPluginUpdate(url);
                            break;
                        }
                        case MainAPIAction.onIgnorePluginUpdate:
                        {
                            string clientVersion = payload[0].ToString();
                            // The value is kept in settings but is not saved here. It is written
                            // to disk when the window's Closed handler calls Save.
                            WelraDex.Properties.WelraDexSettings.Default.IgnorePluginUpdate = clientVersion;
                            break;
                        }
                    }
                }
                catch (Exception e)
                {
                    HandleError(e);
                }
            }
        }

        /// <summary>
        /// Closing the window first lets CheckForUpdate pass its visibility check and reopen the
        /// dialog in update mode.
        /// </summary>
        private void PluginUpdateRequired(string minVersion)
        {
            string message = $"You must update your WelraDex plugin to import this data into SketchUp. Would you like to close WelraDex and check for available updates?";
            if (System.Windows.MessageBoxResult.Yes == System.Windows.MessageBox.Show(message, "Error", System.Windows.MessageBoxButton.YesNo))
            {
                MainDialog.Window.Close();
                AutoUpdateCommand.CheckForUpdate();
            }
        }

        private void ClientNotCompatible(string message)
        {
            System.Windows.MessageBox.Show(message, "Error", System.Windows.MessageBoxButton.OK);
        }

        /// <summary>
        /// Only absolute http and https URLs are opened. Anything else is ignored without a
        /// message.
        /// </summary>
        private static void OpenWebLink(string url)
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                GF.OpenURL(url);
            }
        }

        /// <summary>
        /// Opens the download link, tells the user to finish installing outside Revit, then closes
        /// the dialog.
        /// </summary>
        private void InstallPluginUpdate(string url)
        {
            OpenWebLink(url);
            System.Windows.MessageBox.Show("The update is not finished yet. Please close Revit and run the installer (.msi) that was just downloaded.");

            MainDialog.Window.Close();
        }

        /// <summary>
        /// Selects the stored target surface in Revit and sends its extent to the page without the
        /// extra prompts. Nothing happens if no target is stored or the element no longer exists.
        /// </summary>
        private void LoadTargetSurfaceFromModel()
        {
            TopoElement topo = GetAndSelectTerrainTargetSurface();
            if (topo != null)
                LoadTargetSurface(topo, false);
        }

        void ImportFromHistory(TxnData txnData, bool fromHistoryTab)
        {
            // Runs outside the try below, so an ImportCancelledException still reaches HandleError
            // through the catch in Execute.
            ValidateClientOptions(txnData.GetOptions());

            try
            {
                // Set before importing so that HandleError, if the import fails, knows where the
                // import came from.
                _isFromHistory = fromHistoryTab;
                var importer = WelraDex.Importers.Importer.Create(txnData);
                // The importer receives the target surface only when merging was requested and the
                // stored target was found.
                if(_mergeValid)
                    importer.SetTopoSurface(_selectedTopo);

                importer.Import();

            }
            catch (Exception e)
            {
                HandleError(e);
            }
        }

        /// <summary>
        /// Branches on the exact runtime type, so subclasses of these exceptions fall through to
        /// the generic branch. Every path ends by sending errorStartImportFromPlugin to the page.
        /// </summary>
        public void HandleError(Exception error)
        {
            Type exType = error.GetType();
            if (exType == typeof(ImportCancelledException))
            {
                if (!_isFromHistory)
                    System.Windows.MessageBox.Show("You can re-import this data using the History tab after setting a new target terrain.");
            }
            else if (exType == typeof(DownloadException))
            {
                string message = ((DownloadException)error).Message;
                string body = ((DownloadException)error).Body;
                int httpCode = (int)((DownloadException)error).StatusCode;
                bool showMessageBox = true;

                // For status 422, the body is read as JSON with "error" and "msg" fields. An
                // unknown error code or a parse failure throws inside the try and leaves
                // showMessageBox true.
                if(httpCode == 422)
                {
                    try
                    {
                        JObject json = JsonConvert.DeserializeObject<JObject>(body);
                        string errorString = json.GetValue("error").ToString();
                        string errorMsg = json.GetValue("msg").ToString();

                        if (errorString.Equals("PluginUpdateRequired"))
                            PluginUpdateRequired(errorMsg);
                        else if (errorString.Equals("ClientNotCompatible") || errorString.Equals("ClientUpdateRequired"))
                            ClientNotCompatible(errorMsg);
                        else
                            throw new Exception();

                        showMessageBox = false;
                    }
                    catch { }
                }                     

                // Sends the status and body to the page. The flag is false when the plugin has
                // already shown its own dialog for the error.
                _ = ExecuteJs(WebResponse.deliverableFailed, httpCode, body, showMessageBox);
            }
            else if(exType == typeof(ModelFarFromOriginException) || exType == typeof(Autodesk.Revit.Exceptions.OperationCanceledException))
            {
            }
            else
            {
                Logger.Log(error, Logger.Type.DEBUG);
                System.Windows.MessageBox.Show(error.Message, "Error", System.Windows.MessageBoxButton.OK);
            }

            _ = ExecuteJs(WebResponse.errorStartImportFromPlugin);
        }

        /// <summary>
        /// When the targeted element was deleted during the import, it clears the target and tells
        /// the page. A null _selectedTopo gives null, not false, so no warning is shown then.
        /// </summary>
        public void ImportComplete(TxnData txnData, TopoElement topo)
        {
            _ = ExecuteJs(WebResponse.pluginImportComplete);

            if (_selectedTopo?.Element.IsValidObject == false)
            {
                _selectedTopo = null;
                _ = ExecuteJs(WebResponse.removeTargetSurface);
                System.Windows.MessageBox.Show("Import successful. Your targeted terrain is no longer valid. Please use 'Set Target Terrain' to select a new target.", "Warning", System.Windows.MessageBoxButton.OK);
            }
        }
        /// <summary>
        /// Execute does not await the returned Task. Code up to the first await runs inside
        /// Execute, and the page call finishes later.
        /// </summary>
        async System.Threading.Tasks.Task GetTargetTerrainSurfaceAndImport()
        {
            _mergeValid = false;
            try
            {
                LoadTargetSurfaceFromModel();
                Document doc = App.UIApplication.ActiveUIDocument.Document;
                // SiteLocation stores latitude and longitude in radians, so both are converted to
                // degrees before they are sent to the page.
                var location = new
                {
                    isGeoRef = LocationConverter.IsGeolocated(doc),
                    latitude = doc.SiteLocation.Latitude.ToDegrees(),
                    longitude = doc.SiteLocation.Longitude.ToDegrees()
                };
                await ExecuteJs(WebResponse.startImportFromPlugin, location);
            }
            catch (Exception)
            {
                await ExecuteJs(WebResponse.errorStartImportFromPlugin);
            }
        }

        void ShowPreview()
        {
            MainDialog.Window.SizeToContent = System.Windows.SizeToContent.Width;
            MainDialog.Window.UI.MinWidth = Constants.MAIN_UI_EXTENDED_WIDTH;
            Properties.WelraDexSettings.Default.ViewportOpened = true;
        }
        void HidePreview()
        {
            MainDialog.Window.SizeToContent = System.Windows.SizeToContent.Width;
            MainDialog.Window.UI.MinWidth = Constants.MAIN_UI_WIDTH;
            Properties.WelraDexSettings.Default.ViewportOpened = false;
        }

        /// <summary>
        /// On success the page is told to confirm the transaction. On cancellation it is told to
        /// cancel. Any other exception propagates to HandleError in Execute.
        /// </summary>
        void ValidateClientOptionsAndConfirm(JObject client_options)
        {
            try
            {
                ValidateClientOptions(client_options);
                _ = ExecuteJs(WebResponse.pluginConfirmTxn);
            }
            catch (ImportCancelledException)
            {
                System.Windows.MessageBox.Show("The import transaction has been cancelled. No credits were consumed.");
                _ = ExecuteJs(WebResponse.pluginCancelTxn);
            }
        }

        /// <summary>
        /// A missing or null options object, or one without a "merge" key, means no merge, and the
        /// flag stays false.
        /// </summary>
        void ValidateClientOptions(JObject client_options)
        {
            bool doMerge = false;
            _mergeValid = false;
            if (client_options != null && client_options.TryGetValue("merge", out JToken merge_object))
            {
                // Value<bool> throws if the token cannot be converted to a boolean.
                doMerge = merge_object.Value<bool>();
            }

            if (doMerge == true)
            {
                try
                {
                    // Merging is valid only when the stored target id still resolves to an
                    // element, which also becomes selected in Revit.
                    if(GetAndSelectTerrainTargetSurface() != null)
                    {
                        _mergeValid = true;
                    }
                    else
                        throw new InvalidSurfaceException();
                }
                catch (InvalidSurfaceException)
                {
                    _mergeValid = false;
                    _ = ExecuteJs(WebResponse.removeTargetSurface);
                    RemoveTargetTerrainFromModel();
                    // Answering No cancels the whole import. ImportFromHistory and
                    // ValidateClientOptionsAndConfirm react to that exception differently.
                    if (PMMessages.ShowWarning("The target terrain is not valid or has been deleted. Would you like to continue the import without merging?", System.Windows.MessageBoxButton.YesNo) == System.Windows.MessageBoxResult.No)
                    {
                        throw new ImportCancelledException();
                    }
                }
            }
        }

        /// <summary>
        /// Clears the stored id by writing an empty string, and only while the id still resolves.
        /// The caller must have a transaction open.
        /// </summary>
        void RemoveTargetTerrainFromModel()
        {
            if (GetTargetTerrainFromModel() != null)
                WelraDexStorage.WriteData(App.UIApplication.ActiveUIDocument.Document.SiteLocation, StorageParameters.TargetTopoID, string.Empty);
        }

        TopoElement GetAndSelectTerrainTargetSurface()
        {
            TopoElement targetSurface = GetTargetTerrainFromModel();
            if (targetSurface != null)
            {
                // Replaces the current Revit selection with the target surface alone.
                App.UIApplication.ActiveUIDocument.Selection.SetElementIds(new System.Collections.Generic.List<ElementId>() { targetSurface.Id });
                return targetSurface;
            }
            return null;
        }

        /// <summary>
        /// Skips the write when the stored target is the same valid element, matched by UniqueId.
        /// Pass isInTransaction as true only when the caller already has a transaction open. Either
        /// way, it selects the surface and refreshes the view.
        /// </summary>
        public void SetTargetTerrainToModel(TopoElement topo, bool isInTransaction = false)
        {
            TopoElement currentTopo = GetTargetTerrainFromModel();
            bool writeNewData = true;
            if (currentTopo != null)
            {
                Element elem = topo.Element;
                Element elem2 = currentTopo.Element;
                if (elem.IsValidObject && elem2.IsValidObject && elem.UniqueId.Equals(elem2.UniqueId))
                {
                    writeNewData = false;
                }
            }

            var doc = App.UIApplication.ActiveUIDocument.Document;
            if (writeNewData)
            {
                if (isInTransaction == true)
                {
                    WelraDexStorage.WriteData(doc.SiteLocation, StorageParameters.TargetTopoID, topo.Element.UniqueId);
                }
                else
                {
                    using (var txn = new Transaction(doc, "WelraDex: Set Target Terrain"))
                    {
                        txn.Start();
                        WelraDexStorage.WriteData(doc.SiteLocation, StorageParameters.TargetTopoID, topo.Element.UniqueId);
                        txn.Commit();
                    }
                }
            }
            
            App.UIApplication.ActiveUIDocument.Selection.SetElementIds(new System.Collections.Generic.List<ElementId>() { topo.Id });
            App.UIApplication.ActiveUIDocument.RefreshActiveView();
        }

        /// <summary>
        /// The stored value is a UniqueId string, which GetElement(string) resolves. Returns null
        /// when the id is empty or no element matches it.
        /// </summary>
        TopoElement GetTargetTerrainFromModel()
        {
            Document doc = App.UIApplication.ActiveUIDocument.Document;
            string id = WelraDexStorage.ReadData<string>(doc.SiteLocation, StorageParameters.TargetTopoID);
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            Element element = doc.GetElement(id);
            if (element == null)
            {
                return null;
            }
            return TopoElement.Get(element);
        }

        /// <summary>
        /// On completion, only Imagery and TexturedMesh transactions are imported. GeoJSON data
        /// arrives through the geojson_ready action, and TIN needs nothing here.
        /// </summary>
        void TransactionCompleted(TxnData txnData)
        {
            if (!txnData.IsEmpty())
            {
                switch (txnData.Type)
                {
                    case ImportType.GeoJSON: break;
                    case ImportType.TIN: break;
                    case ImportType.Imagery:
                    case ImportType.TexturedMesh: ImportFromHistory(txnData, false); break;
                    default: break;
                }
            }
        }

        /// <summary>
        /// Requires a geolocated project. The dialog is hidden during the pick so the user can
        /// click in the model. Pressing Escape raises OperationCanceledException, which shows the
        /// dialog again and returns false.
        /// </summary>
        bool SetAoiFromSelection()
        {
            try
            {
                Document doc = App.UIApplication.ActiveUIDocument.Document;
                if (!LocationConverter.IsGeolocated(doc))
                {
                    PMMessages.ShowWarning("First, geolocate your project by performing a WelraDex import.", System.Windows.MessageBoxButton.OK);
                    return false;
                }

                Autodesk.Revit.UI.Selection.Selection selection = App.UIApplication.ActiveUIDocument.Selection;
                var filter = new TopoSelectionFilter();

                MainDialog.Window.Hide();
                Reference refGeometry = selection.PickObject(Autodesk.Revit.UI.Selection.ObjectType.Element, filter, "Select a Topo element");
                TopoElement topoSelected = TopoElement.Get(doc, refGeometry.ElementId);
                MainDialog.Window.Show();

                // When a sub-element is picked, the user may switch to its parent terrain.
                // Answering No keeps the sub-element.
                if (topoSelected.IsSubElement() &&
                    PMMessages.ShowWarning(string.Format("You have selected a {0}. Would you prefer to import on the target {1}?\n\nClick 'Yes' to use the {1}. Otherwise 'No' to continue with the {0}.",
                    topoSelected.SubElementDisplayText(),
                    topoSelected.TopoDisplayText()),
                    System.Windows.MessageBoxButton.YesNo) == System.Windows.MessageBoxResult.Yes)
                {
                    topoSelected = topoSelected.GetParentElement();
                }

                // Stores the target first, then sends its extent to the page with the extra
                // prompts, then turns merging on in the page.
                SetTargetTerrainToModel(topoSelected);
                LoadTargetSurface(topoSelected, true);
                SetTerrainMerge();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                MainDialog.Window.Show();
                return false;
            }
            return true;
        }

        public void SetTerrainMerge()
        {
            _ = ExecuteJs(WebResponse.setTerrainMerge, "true");
        }
        /// <summary>
        /// Turns the surface's bounding box into a latitude and longitude extent and a closed
        /// GeoJSON ring. For example, if min maps to (45.00, -73.60) and max to (45.01, -73.59),
        /// the ring is [-73.60,45.00], [-73.59,45.00], [-73.59,45.01], [-73.60,45.01],
        /// [-73.60,45.00].
        /// </summary>
        public bool LoadTargetSurface(TopoElement topo, bool extra_options)
        {
            Document doc = App.UIApplication.ActiveUIDocument.Document;
            _selectedTopo = topo;

            bool setAoi = false;
            bool linkTerrain = false;
            if (extra_options == true)
            {
                linkTerrain = true;
                if (PMMessages.ShowInfo("Create a region to cover the selected terrain?", System.Windows.MessageBoxButton.YesNo) == System.Windows.MessageBoxResult.Yes)
                    setAoi = true;
            }

            BoundingBoxXYZ bb = topo.GetBoundingBox();
            XYZ[] corners = new XYZ[4];
            XYZ min = bb.Min;
            XYZ max = bb.Max;
            corners[0] = new XYZ(min.X, min.Y, 0);
            corners[1] = new XYZ(min.X, max.Y, 0);
            corners[2] = new XYZ(max.X, max.Y, 0);
            corners[3] = new XYZ(max.X, min.Y, 0);

            // The array is indexed as latitude first and longitude second.
            double[] llCorner = LocationConverter.LatLngFromPoint(doc, min);
            double minLat = llCorner[0];
            double minLon = llCorner[1];

            double[] urCorner = LocationConverter.LatLngFromPoint(doc, max);
            double maxLat = urCorner[0];
            double maxLon = urCorner[1];

            var sizeCoords = new
            {
                southwestLongitude = minLon,
                southwestLatitude = minLat,
                northeastLongitude = maxLon,
                northeastLatitude = maxLat
            };

            // GeoJSON positions are longitude then latitude. The fifth point repeats the first,
            // which closes the ring.
            var coordinates = new double[][] {
                new double[] { minLon, minLat },
                new double[] { maxLon, minLat },
                new double[] { maxLon, maxLat },
                new double[] { minLon, maxLat },
                new double[] { minLon, minLat },
            };

            // One Feature with a MultiPolygon that holds one polygon made of one ring.
            var geojson = new
            {
                type = "FeatureCollection",
                features = new[] {
                    new
                    {
                        type = "Feature",
                        geometry = new
                        {
                            type = "MultiPolygon",
                            coordinates = new double[][][][] {
                                new double[][][] {
                                    coordinates
                                },
                            },
                        },
                    },
                },
            };

            var ObjToExecute = new
            {
                sizeCoords,
                geojson
            };

            // With extra_options true, linkTerrain is always true, and setAoi follows the user's
            // answer to the region prompt.
            _ = ExecuteJs(WebResponse.loadTargetSurface, ObjToExecute, setAoi, linkTerrain);

            return true;
        }

        /// <summary>
        /// Execute a JavaScript function in the web page from the plugin
        /// </summary>
        /// <param name="script">function name to call</param>
        /// <param name="args">any number of objects in a comma-separated list</param>
        public async System.Threading.Tasks.Task ExecuteJs(string script, params object[] args)
        {
            // Does nothing while the browser has not yet created its CoreWebView2.
            var corewebview = MainDialog.Window.UI.Browser.CoreWebView2;

            if (corewebview != null)
            {
                try
                {
                    // Each argument is serialized to JSON, so ExecuteJs("f", 5, "a") runs f(5,
                    // "a"). SetTerrainMerge therefore passes the string "true", not a boolean.
                    string argsString = string.Join(", ", args.Select(a => JsonConvert.SerializeObject(a)));
                    string scriptstring = $"{script}({argsString});";
                    await corewebview.ExecuteScriptAsync(scriptstring);
                }
                catch(Exception ex)
                {
                    // Errors are shown to the user and not rethrown, which matters because most
                    // callers discard the returned Task.
                    System.Windows.MessageBox.Show($"Error executing script: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// A TotalBytes of -1 sends the raw byte count. Otherwise a rounded percentage is sent:
        /// 512000 of 2048000 bytes gives 25.
        /// </summary>
        public async System.Threading.Tasks.Task OnDownloadProgress(ProgressData progressData)
        {
            if (progressData.TotalBytes == -1)
            {
                await ExecuteJs(WebResponse.downloadDeliverableBytes, progressData.BytesDownloaded);
            }
            else
            {
                double percent = Math.Round((double)progressData.BytesDownloaded / progressData.TotalBytes * 100);
                await ExecuteJs(WebResponse.downloadDeliverablePercent, percent);
            }
        }

        public async System.Threading.Tasks.Task OnStartProcessing(string startProcessingMessage)
        {
            await ExecuteJs(WebResponse.pluginStartProcessing, startProcessingMessage);
        }


        string IExternalEventHandler.GetName()
        {
            return "WelraDex";
        }
    }


    /// <summary>
    /// Exposed to COM. The constructor keeps references to the document, window, browser and
    /// application, and sets the window's title, icon and starting size (height 940).
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public class MainScriptingHelper
    {
        Document doc;
        UIDocument uiDoc;
        System.Windows.Window win;
        Autodesk.Revit.ApplicationServices.Application app;
        Microsoft.Web.WebView2.Wpf.WebView2 browser;


        public MainScriptingHelper(MainUI main, Document document, System.Windows.Window window, UIApplication uiApp)
        {
            app = uiApp.Application;
            uiDoc = uiApp.ActiveUIDocument;
            doc = document;
            win = window;
            browser = main.Browser;

            win.Title = "WelraDex";
            // The pack URI is built from the assembly's name at runtime instead of a fixed name.
            win.Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri($"pack://application:,,,/{Assembly.GetExecutingAssembly().GetName().Name};component/Resources/Icons/logo-16x16.png"));
            win.Width = Constants.MAIN_UI_WIDTH; win.Height = 940;
        }

        
    }

    /// <summary>
    /// Each callback queues an action that sets the properties. Execute runs the actions in order
    /// and raises OnExecute with the current Url and Source, skipping any whose Url is empty.
    /// </summary>
    public class DispatchEventHandler : IExternalEventHandler
    {

        public string RequestID { get; set; }
        public string ContentType { get; set; }
        public string Body { get; set; }
        public string Url { get; set; }
        public DispatchSource Source { get; set; }
        public event Action<string, DispatchSource> OnExecute;
        /// <summary>
        /// Each callback queues the setting of its values, so callbacks that arrive before Execute
        /// runs are each dispatched with their own values.
        /// </summary>
        public System.Collections.Concurrent.ConcurrentQueue<Action> Pending { get; } = new System.Collections.Concurrent.ConcurrentQueue<Action>();
        public void Execute(UIApplication uiapp)
        {
            while (Pending.TryDequeue(out Action setValues))
            {
                setValues();
                // Url keeps its last value, so a queued action that does not assign Url fires with
                // the previous one.
                if (!string.IsNullOrEmpty(Url))
                    OnExecute?.Invoke(Url, Source);
            }
        }

        public string GetName()
        {
            return "Dispatch Handler";
        }
    }

    public struct ProgressData
    {
        public long BytesDownloaded { get; set; }
        public long TotalBytes { get; set; } // -1 if not set
    }

    /// <summary>
    /// Holds downloaded bytes. OutputFile is known when the object is loaded from a file or after
    /// Save.
    /// </summary>
    public class DeliverableObject
    {
        public byte[] Bytes { get; private set; }
        public string OutputFile { get; private set; }

        /// <summary>
        /// Built from memory, so OutputFile stays null until Save is called.
        /// </summary>
        public DeliverableObject(byte[] filedata)
        {
            this.Bytes = filedata;
        }

        public DeliverableObject(string filePath)
        {
            this.Bytes = File.ReadAllBytes(filePath);
            this.OutputFile = filePath;
        }

        /// <summary>
        /// Decodes the bytes as UTF-8.
        /// </summary>
        public string AsString() => Encoding.UTF8.GetString(this.Bytes);

        public void Save(string outputPath)
        {
            // OutputFile is updated before the write, so it already names the new path if
            // WriteAllBytes throws.
            this.OutputFile = outputPath;
            File.WriteAllBytes(outputPath, this.Bytes);
        }
    }
}
