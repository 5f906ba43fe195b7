// Stand-in for the game's RuneExtraInventoryDataSO (Assembly-CSharp): a rune that adds to the run's
// inventory, only the members the plug-in uses.
using System;

public class RuneExtraInventoryDataSO : RuneDefinitionSO
{
    public RuneExtraInventoryDataSO() { }
    public RuneExtraInventoryDataSO(IntPtr pointer) : base(pointer) { }

    public int Rerolls;
    public int Banishes;
    public int Locks;
    public int DeathGuards;
}
