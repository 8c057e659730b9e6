/*
 * Walks the player left or right from the horizontal axis while input is set, and turns each
 * Confirm press into one action. The action depends on the spot entered last. Trigger enter and
 * exit keep an ordered list of touched spots. CheckTriggers reads the last entry, sets interaction
 * and shows or hides the Writer prompt. Act then sends that interaction to StarMap or Story. Item
 * spots map back to station slots by matching colliders against SpaceStationEntity's item pivots.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class Movement : MonoBehaviour
{
    public static Movement e;
    /// <summary>
    /// Set on any frame in which the player walks.
    /// </summary>
    public static bool firstAct;

    public bool input;
    public float speed = 3f;
    public Animator animator;
    public Transform handPivot;

    [Header("Spots")]
    public Collider2D cockpit;
    public Collider2D starMapConsole;
    public Collider2D wardrobe;
    public Collider2D shipDoor;
    public Collider2D infoBooth;
    public Collider2D stationExit;

    public enum Interaction { None, Cockpit, StarMap, Wardrobe, ShipDoor, InfoBooth, Item, StationExit }
    public Interaction interaction;

    List<Collider2D> touching = new List<Collider2D>();

    void Awake()
    {
        e = this;
    }

    void Update()
    {
        if (!input)
        {
            return;
        }

        float axis = Input.GetAxis("Horizontal");
        // Dead zone of 0.1: an axis of 0.05 gives 0, while 1 and -1 give 1 and -1.
        int walk = axis > 0.1f ? 1 : (axis < -0.1f ? -1 : 0);
        animator.SetInteger("walk", walk);
        if (walk != 0)
        {
            firstAct = true;
            // At speed 3, a 1/30 s frame moves the player 0.1 unit.
            transform.position += Vector3.right * walk * speed * Time.deltaTime;
        }

        if (Input.GetButtonDown("Confirm"))
        {
            Act();
        }
    }

    void Act()
    {
        switch (interaction)
        {
            case Interaction.Cockpit:
                StarMap.e.UseCockpit();
                break;
            case Interaction.StarMap:
                StarMap.e.Show();
                break;
            case Interaction.Wardrobe:
                StarMap.e.SwitchClothes();
                break;
            case Interaction.ShipDoor:
                StarMap.e.AttemptToLeaveShip();
                break;
            case Interaction.InfoBooth:
                Story.e.UseInfoBooth();
                break;
            case Interaction.Item:
                StarMap.e.AttemptToTrade();
                // A bought item leaves its slot empty and the station text cleared, so the spot has
                // nothing left to barter. A refused barter keeps the game's own message.
                if (SpaceStationEntity.e.text.GetComponent<Text>().text.Length == 0)
                {
                    CheckTriggers();
                }
                break;
            case Interaction.StationExit:
                StarMap.e.AttemptToLeaveStation();
                break;
        }
    }

    void OnTriggerEnter2D(Collider2D other)
    {
        // Removing first moves a re-entered spot to the end, so it wins in CheckTriggers, and the
        // list never holds duplicates.
        touching.Remove(other);
        touching.Add(other);
        CheckTriggers();
    }

    void OnTriggerExit2D(Collider2D other)
    {
        touching.Remove(other);
        // Leaving an item slot clears StarMap's detected item before the remaining spots are
        // checked again.
        if (ItemNum(other) >= 0)
        {
            StarMap.e.DeDetect();
        }
        CheckTriggers();
    }

    int ItemNum(Collider2D c)
    {
        // Returns the slot index whose pivot carries this collider, for example 2 for Item2, and
        // -1 for any spot that is not a slot.
        Transform[] pivots = SpaceStationEntity.e.itemPivots;
        for (int i = 0; i < pivots.Length; i++)
        {
            if (pivots[i].GetComponent<Collider2D>() == c)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// The spot touched last decides the interaction and its prompt.
    /// </summary>
    public void CheckTriggers()
    {
        // Reset first, so touching nothing leaves None and hides the prompt.
        interaction = Interaction.None;
        Collider2D spot = touching.Count > 0 ? touching[touching.Count - 1] : null;
        int item = spot != null ? ItemNum(spot) : -1;
        string prompt = null;

        if (spot == cockpit)
        {
            interaction = Interaction.Cockpit;
            prompt = "pilot the ship";
        }
        else if (spot == starMapConsole)
        {
            interaction = Interaction.StarMap;
            prompt = "star map";
        }
        else if (spot == wardrobe)
        {
            interaction = Interaction.Wardrobe;
            prompt = "change clothes";
        }
        else if (spot == shipDoor)
        {
            interaction = Interaction.ShipDoor;
            prompt = "go outside";
        }
        else if (spot == infoBooth)
        {
            interaction = Interaction.InfoBooth;
            // Chosen at check time, so the prompt changes only on the next trigger change.
            prompt = Phone.e.ringing ? "answer the phone" : "info";
        }
        else if (spot == stationExit)
        {
            interaction = Interaction.StationExit;
            prompt = "back to the ship";
        }
        else if (item >= 0 && StarMap.e.DetectItemForSale(item))
        {
            interaction = Interaction.Item;
            prompt = "barter";
        }

        if (prompt != null)
        {
            Writer.e.Display("_CONFIRM_ - " + prompt);
        }
        else
        {
            Writer.e.Hide();
        }
    }
}
