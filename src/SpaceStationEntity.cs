/*
 * Holds a station's scene references and swaps between two look objects, keeping isAbandoned true
 * exactly when the abandoned look is the one switched on. Awake stores the instance in the static
 * e, so e holds whichever instance woke last.
 */
using UnityEngine;

public class SpaceStationEntity : MonoBehaviour
{
    public static SpaceStationEntity e;

    public Transform[] itemPivots;
    public GameObject text;
    public Transform textPivot;
    public Transform approaching;
    public Transform verticalPivot;
    public Transform doorPos;
    public Transform shadowPos;
    public bool isAbandoned;

    [Header("Looks")]
    public GameObject tradeLook;
    public GameObject abandonedLook;

    void Awake()
    {
        e = this;
    }

    public void SwitchToTrade()
    {
        isAbandoned = false;
        tradeLook.SetActive(true);
        abandonedLook.SetActive(false);
    }

    public void SwitchToAbandoned()
    {
        isAbandoned = true;
        tradeLook.SetActive(false);
        abandonedLook.SetActive(true);
    }
}
