/*
 * Labels a file kind, with None, the zero value, as the default.
 */
namespace ElviDor.Models
{
    public enum FileType
    {
        None,
        Ifc,
        Revit
    }
}
