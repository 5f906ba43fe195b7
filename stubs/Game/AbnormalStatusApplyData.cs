// Stand-in for the game's AbnormalStatusApplyData (Assembly-CSharp): how many stacks of each abnormal
// status a hit applies. A value type, as src copies it and passes it by ref/in.

public struct AbnormalStatusApplyData
{
    public StatusApplyData ShatteredApplyData;
    public StatusApplyData SlowApplyData;
    public StatusApplyData FragilityApplyData;
    public StatusApplyData weaknessApplyData;
    public StatusApplyData DazedApplyData;
    public StatusApplyData DisorientedApplyData;
    public StatusApplyData ExposedApplyData;
    public StatusApplyData DistractedApplyData;
    public BrittleStatusApplyData BrittleApplyData;
    public StatusApplyData DebilitatedApplyData;
    public StatusApplyData CrippledApplyData;
    public StatusApplyData DisarrayApplyData;
    public StatusApplyData WoundApplyData;
    public StatusApplyData CondemnedApplyData;

    public struct StatusApplyData
    {
        public int StacksToApply;
    }

    public struct BrittleStatusApplyData
    {
        public int StacksToApply;
        public float ExtraDamageToTake;
    }
}
