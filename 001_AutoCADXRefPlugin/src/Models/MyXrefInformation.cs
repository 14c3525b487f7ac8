/*
 * A property bag for one x-ref entry: its name, several file and parent paths, a MyXrefStatus,
 * nesting, overlay and tree flags, and arrays of child and owner names, with no logic.
 */
namespace ElviDor.Models
{
    public class MyXrefInformation
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public string Filename { get; set; }
        public string DrawingPath { get; set; }
        public string ParentFilename { get; set; }
        public string ImmParentFileName { get; set; }
        public string FoundAtPath { get; set; }
        public MyXrefStatus Status { get; set; }
        public bool IsNested { get; set; }
        public bool IsOverlay { get; set; }
        public bool isCreatedInTree { get; set; }
        public string[] ChildrenNames { get; set; }
        public string[] OwnerNames { get; set; }
    }
}
