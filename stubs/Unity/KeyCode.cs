// Stand-in for UnityEngine.KeyCode (the old input manager's key codes): the plug-in names the type in
// a using alias but reads no key through it.
namespace UnityEngine
{
    public enum KeyCode { None = 0 }
}
