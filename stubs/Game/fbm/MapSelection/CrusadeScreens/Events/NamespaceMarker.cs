// Stand-in for the game's namespace fbm.MapSelection.CrusadeScreens.Events (Assembly-CSharp): the plug-in imports it but names none
// of its types, so this internal marker only keeps the namespace present.
namespace fbm.MapSelection.CrusadeScreens.Events
{
    internal static class NamespaceMarker { }
}
