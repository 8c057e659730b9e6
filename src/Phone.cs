/*
 * Plays the ring AudioSource on loop while the ringing flag is set and stops it when ringing ends;
 * Awake stores the instance in e.
 */
using UnityEngine;

public class Phone : MonoBehaviour
{
    public static Phone e;

    public AudioSource ring;
    public bool ringing;

    void Awake()
    {
        e = this;
    }

    public void StartRinging()
    {
        ringing = true;
        ring.loop = true;
        ring.Play();
    }

    public void EndRinging()
    {
        ringing = false;
        ring.Stop();
    }
}
