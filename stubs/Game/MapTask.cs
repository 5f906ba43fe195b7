// Stand-in for the game's MapTask (Assembly-CSharp): a map event (altar, survive, kill-in-area), only
// the members the plug-in uses. The stage follows the calls made on it; each frame in progress, it
// updates.
using System;
using UnityEngine;

public class MapTask : MonoBehaviour
{
    public MapTask() { }
    public MapTask(IntPtr pointer) : base(pointer) { }

    public static ComponentList<MapTask> Instances { get; set; } = new ComponentList<MapTask>();

    public MapTaskCompletionStage Stage { get; set; }
    public MapTaskMetadata TaskMetadata = new MapTaskMetadata();
    public InteractableTriggerObject TaskTriggerObjectPrefab;
    public InteractableTriggerObject _taskTriggerObjectInstance;
    public WorldSpaceTextReferences WorldSpaceMapTaskIcon;

    public virtual void Setup() { }

    // Places the task and waits for a player at its trigger.
    public virtual void StartTaskAtPosition(Vector3 position, Quaternion rotation)
    {
        transform.SetPositionAndRotation(position, rotation);
        Stage = MapTaskCompletionStage.WAITING_PLAYER_INTERACTION;
    }

    public virtual void OnTriggerInteracted()
    {
        Stage = MapTaskCompletionStage.IN_PROGRESS;
        DoOnTrigger();
    }

    public virtual void CompleteTask()
    {
        Stage = MapTaskCompletionStage.MISSION_DONE;
        DoOnCompleteTask();
    }

    public virtual void CancelTask()
    {
        Stage = MapTaskCompletionStage.MISSION_FAILED;
        DoOnTaskCancelled();
    }

    // The game's task update: each frame while the task is in progress.
    public void Update() { if (Stage == MapTaskCompletionStage.IN_PROGRESS) DoOnUpdate(); }

    public virtual void DoOnTrigger() { }
    public virtual void DoOnUpdate() { }
    public virtual void DoOnCompleteTask() { }
    public virtual void DoOnTaskCancelled() { }

    public class MapTaskMetadata : Il2CppSystem.Object
    {
        public MapTaskMetadata() { }
        public string TaskAddress;
        public int Difficulty;
    }
}
