// Stand-in for the game's MinimapIconType (Assembly-CSharp): the kinds of minimap icon the plug-in
// names (it also casts numbers from 50 up to task icons).
public enum MinimapIconType
{
    Enemy,
}
