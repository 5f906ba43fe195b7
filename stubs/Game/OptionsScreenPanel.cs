// Stand-in for the game's OptionsScreenPanel (Assembly-CSharp): the options screen with its tabs and
// pages; only the members the plug-in uses.
using System;
using GameSmithing;
using UnityEngine;

public class OptionsScreenPanel : MonoBehaviour
{
    public OptionsScreenPanel() { }
    public OptionsScreenPanel(IntPtr pointer) : base(pointer) { }

    public GeneralOptionsScreenPanel GeneralPanel;
    public InterfaceOptionsScreenPanel InterfacePanel;
    public StatusEffectsOptionsScreenPanel StatusEffectsPanel;
    public CameraOptionsScreenPanel CameraPanel;
    public UIDeltaTimeAnimationGroup AnimationGroup;
    public OptionsType CurrentOptionsType;
    // The marker under the current tab (a game field of this name; it hides the interop pointer).
    public new Transform Pointer;

    public void Open() { }

    public void Close() { }

    public void OnUpdate() { }

    public void OpenOptionsType(OptionsType optionsType) => CurrentOptionsType = optionsType;

    public void CloseOptionsType(OptionsType optionsType) { }

    // The tabs' click handlers, one per page.
    public void OnGeneralSelected() => OpenOptionsType(OptionsType.General);

    public void OnInterfaceSelected() => OpenOptionsType(OptionsType.Interface);

    public void OnStatusEffectsSelected() => OpenOptionsType(OptionsType.StatusEffects);

    public void OnCameraSelected() => OpenOptionsType(OptionsType.Camera);
}
