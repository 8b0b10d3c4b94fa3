using Autodesk.Revit.DB;
using WelraDex.Properties;
using System.IO;
using System.Windows;

namespace WelraDex.Importers
{
    /// <summary>
    /// Point clouds are not converted into model elements; the zip is saved where the user chooses
    /// and can be extracted for use in ReCap.
    /// </summary>
    internal class PointCloudImporter : Importer
    {
        protected override string Format
        {
            get
            {
                return "zip";
            }
        }

        protected override bool ShouldSaveDeliverable()
        {
            // Always save the zipped format
            return true;
        }

        protected override bool ShowDeliverableSavePrompt()
        {
            return true;
        }

        protected override string StartProcessingMessage()
        {
            // We don't process the point cloud in WelraDex
            // Just show a message to ReCap to the user
            return null;
        }

        public PointCloudImporter(TxnData txnData) : base(txnData)
        {

        }


        /// <summary>
        /// Always returns null, so no 3D view is opened and the transaction commits nothing of its
        /// own.
        /// </summary>
        protected override Element OnImport(DeliverableObject deliverableFile)
        {
            string message = "Please use Autodesk ReCap to convert and import the point cloud data.";
            message += "\r\n\r\n";
            message += "Would you like to open the LAS folder?";

            if (PMMessages.ShowInfo(message, System.Windows.MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                MainDialog.Window.UI.Handler.OnStartProcessing("Extracting zip...");

                // Expected folder path
                string extractedLasFolderPath = Path.Combine(
                        Path.GetDirectoryName(deliverableFile.OutputFile),
                        Path.GetFileNameWithoutExtension(deliverableFile.OutputFile)
                        );

                // Overwrite the LAS folder contents
                GF.ExtractZip(deliverableFile.OutputFile, extractedLasFolderPath);

                // Show the user the LAS folder
                GF.OpenFolder(extractedLasFolderPath);
            }

            return null;
        }
    }
}
