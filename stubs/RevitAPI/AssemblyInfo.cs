// Stand-in for Revit's API (RevitAPI.dll): assembly attributes. RevitAPIUI reaches the model
// state it drives (active view, active document, elements) through internal members.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("RevitAPIUI")]
