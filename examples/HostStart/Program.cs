// The host's part and no more, as Revit does it: a project document on the Revit stand-in, the
// add-in loaded from its manifest and started, the ribbon's Open Dialog button run, and the WPF
// dispatcher kept running until the dialog closes.
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace HostStart
{
    /// <summary>
    /// Starts a WPF host and, inside its Startup handler, makes a Revit application with an active
    /// imperial project, loads the add-in class named in WelraDex.addin, runs its OnStartup, then
    /// executes the command behind the first Open Dialog button found in a split button on the
    /// Add-Ins tab. The process returns 0, or 1 when that command does not succeed.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main()
        {
            // Run returns only once a window has been closed, so a dialog the command opens keeps
            // the process alive.
            var host = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnLastWindowClose };
            int exitCode = 0;
            // The add-in runs here, after Run has installed the dispatcher's
            // SynchronizationContext, so external events it creates post to this thread.
            host.Startup += (sender, e) =>
            {
                var application = new Autodesk.Revit.ApplicationServices.Application();
                application.NewProjectDocument(UnitSystem.Imperial);
                var uiApplication = new UIApplication(application);
                var controlled = new UIControlledApplication(uiApplication);

                XElement addIn = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "WelraDex.addin")).Root.Element("AddIn");
                Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, addIn.Element("Assembly").Value));
                var addInApp = (IExternalApplication)Activator.CreateInstance(assembly.GetType(addIn.Element("FullClassName").Value));
                addInApp.OnStartup(controlled);

                PushButton openDialog = controlled.GetRibbonPanels(Tab.AddIns)
                    .SelectMany(panel => panel.GetItems()).OfType<SplitButton>()
                    .SelectMany(split => split.GetItems())
                    .First(button => button.ItemText == "Open Dialog");
                var command = (IExternalCommand)Assembly.LoadFrom(openDialog.AssemblyName).CreateInstance(openDialog.ClassName);
                string message = string.Empty;
                if (command.Execute(new ExternalCommandData(uiApplication), ref message, new ElementSet()) != Result.Succeeded)
                {
                    Console.Error.WriteLine(message);
                    exitCode = 1;
                    // No window may be open to close, so the host is shut down explicitly.
                    host.Shutdown(exitCode);
                }
            };
            host.Run();
            return exitCode;
        }
    }
}
