// Stand-in for AutoCAD's Autodesk.AutoCAD.Runtime: the interface AutoCAD calls on a loaded plug-in.
namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }
}
