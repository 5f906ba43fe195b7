// Stand-in for the Unity.Entities package: the plug-in imports the namespace but uses none of its
// types; World, the package's entry point, stands for it.
namespace Unity.Entities
{
    public class World : Il2CppSystem.Object
    {
    }
}
