// Stand-in for the game's SpritePlaceholderType (Assembly-CSharp): what an image shows while its sprite
// loads, with the members the plug-in names.
public enum SpritePlaceholderType
{
    UIFeedback,
}
