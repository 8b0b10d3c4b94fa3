/*
 * Requests the deliverable as "glb", saves it to the temp folder and caches its path. OnImport
 * throws NotSupportedException, so Execute rolls back and reports the error, and CleanUp then
 * deletes the temp file.
 */
using Autodesk.Revit.DB;
using WelraDex.Properties;
using System;

namespace WelraDex.Importers
{
    internal class TexturedMeshImporter : Importer
    {
        protected override string Format
        {
            get
            {
                return "glb";
            }
        }

        protected override bool ShouldSaveDeliverable()
        {
            // Always save these files
            return true;
        }

        public TexturedMeshImporter(TxnData txnData) : base(txnData)
        {

        }

        protected override Element OnImport(DeliverableObject deliverableFile)
        {
            throw new NotSupportedException();
        }
    }
}
