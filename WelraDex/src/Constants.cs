/*
 * Holds the add-in's fixed names, version, dialog sizes and positions, help link and a
 * degree-to-radian factor, plus two values computed on each read.
 */
using Autodesk.Revit.DB;
using System;
using System.IO;
using System.Reflection;

namespace WelraDex
{
    public class Constants
    {
        /// <summary>
        /// Adds 2000 to the number before the first dot of the build string, so a build beginning
        /// "24." gives "2024".
        /// </summary>
        public static string REVIT_VERSION => (2000 + int.Parse(App.UIApplication.Application.VersionBuild.Split('.')[0])).ToString();
        public const string VERSION = "4.1.1";
        public const string PLUGIN_NAME = "WelraDex";  
        public const string PRODUCT_NAME = "WelraDex Revit";
        public static string DEFAULT_WELRADEX_REVIT_DIR => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        public const int MAIN_UI_WIDTH = 400;
        public const int MAIN_UI_EXTENDED_WIDTH = 1200;
        public const Double DEFAULT_DIALOG_TOP = 50;
        public const Double DEFAULT_DIALOG_LEFT = 50;
        public const string F1HELP = "https://support.tellerastudios.com/hc/en-us/categories/360001306054-WelraDex";
        /// <summary>
        /// Multiply degrees by this to get radians, e.g. 90 × π/180 ≈ 1.5708.
        /// </summary>
        public const double RADIAN_DEGREE = Math.PI / 180.0;
    }
}
