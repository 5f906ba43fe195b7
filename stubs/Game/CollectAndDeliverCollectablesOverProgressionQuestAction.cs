// Stand-in for the game's CollectAndDeliverCollectablesOverProgressionQuestAction (Assembly-CSharp):
// carry collectables to a receiver, only the members the plug-in uses.
using System;

public class CollectAndDeliverCollectablesOverProgressionQuestAction : SpawnCollectablesOverProgressionQuestAction
{
    public CollectAndDeliverCollectablesOverProgressionQuestAction() { }

    public int QuantityDelivered;
    public int QuantityToDeliverForCompletion;
    public int CurrentCarriedItemsQuantity;
    public int MaxObjectsPlayerCanCarry;
    public float PlayerSpeedDecreasePercentageModifier;
    public float PlayerMaxPercentageSpeedDecrease;
    public CollectableSecretObjectReceiver Receiver;
    public Entity ReceiverEntity;
    public ECM2.Characters.PlayerCharacter PlayerCharacter;

    // A collected object is one more carried.
    public void OnCollectableCollected(CollectableObject collectedObject) => CurrentCarriedItemsQuantity++;

    public void CheckForCompletion() { }
    public void DecreasePlayerSpeed() { }
    public void RestorePlayerSpeed() { }
    public void UpdateCurrentCarriedItemsText() { }
}
