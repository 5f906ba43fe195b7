// Stand-in for the game's ModifiedCharacter (its character controller, in namespace ECM2.Characters of
// Assembly-CSharp): only the members the plug-in uses. Moves are applied to the transform at once.
using System;
using UnityEngine;

namespace ECM2.Characters
{
    public class ModifiedCharacter : MonoBehaviour
    {
        public ModifiedCharacter() { }
        public ModifiedCharacter(IntPtr pointer) : base(pointer) { }

        public MovementMode _movementMode = MovementMode.Walking;
        public RotationMode _rotationMode = RotationMode.OrientToMovement;
        public Vector3 MovementDirection;
        public float ExternalSpeedModifier;
        public float MaxSpeed = 1f;
        /// <summary>Where MoveToLocation sends the character; null when it is not path-following.</summary>
        public Vector3? Destination;
        public Vector3 LastForce;
        public ForceMode LastForceMode;
        public bool _isDashing;
        /// <summary>The dash charges ready now, and how many the character can hold.</summary>
        public int CurrentDashCharges;
        public int MaxDashCharges;
        /// <summary>What SetRotationMode was last given to turn toward.</summary>
        public Transform LookAtTarget;

        public void SetMovementMode(MovementMode newMovementMode) { _movementMode = newMovementMode; }
        public void SetRotationMode(RotationMode rotationMode, Transform lookAtTarget) { _rotationMode = rotationMode; LookAtTarget = lookAtTarget; }
        public float GetMaxSpeed() => MaxSpeed;
        public bool IsDashing() => _isDashing;
        public void Teleport(Vector3 newPosition) { transform.position = newPosition; }
        public void SetPosition(Vector3 newPosition) { transform.position = newPosition; }
        public void MoveToLocation(Vector3 location) { Destination = location; }
        public void StopMovement() { Destination = null; MovementDirection = Vector3.zero; }
        public void RotateTowards(Vector3 worldDirection, bool isPlanar, bool instant)
        {
            if (worldDirection.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(worldDirection);
        }
        public void AddForce(Vector3 force, ForceMode forceMode) { LastForce = force; LastForceMode = forceMode; }
    }
}
