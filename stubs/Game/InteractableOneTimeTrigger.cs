// Stand-in for the game's InteractableOneTimeTrigger (Assembly-CSharp): a spot a player holds for a
// while to fire it once, only the members the plug-in uses.
using System;
using UnityEngine;

public class InteractableOneTimeTrigger : MonoBehaviour
{
    public InteractableOneTimeTrigger() { }
    public InteractableOneTimeTrigger(IntPtr pointer) : base(pointer) { }

    public InteractableTriggerState State;
    public float InteractionTime;
    public float TimeInteracting;
    public float _progressBarTimeThreshold;
    public Entity InteractingEntity;
    public Transform InteractingEntityTargetTransform;
    public GameObject ColliderHolder;
    public Renderer ProgressBarRenderer;

    // How far the hold is, 0..1.
    public float GetInteractionPercent() => InteractionTime > 0f ? Mathf.Clamp01(TimeInteracting / InteractionTime) : 0f;

    public void OnUpdate() { }
}
