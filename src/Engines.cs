/*
 * Keeps the most recently awakened instance in e and sets its animator's integer state; Meatspace
 * restores the value PowerUp sets.
 */
using UnityEngine;

public class Engines : MonoBehaviour
{
    public static Engines e;

    public Animator animator;

    void Awake()
    {
        e = this;
    }

    // The animator's "state": 0 off, 1 running, 2 hyperspace.
    public void PowerUp()
    {
        animator.SetInteger("state", 1);
    }

    public void ShutDown()
    {
        animator.SetInteger("state", 0);
    }

    public void Hyperspace()
    {
        animator.SetInteger("state", 2);
    }

    public void Meatspace()
    {
        animator.SetInteger("state", 1);
    }
}
