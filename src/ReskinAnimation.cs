using UnityEngine;

public class ReskinAnimation : MonoBehaviour
{
    public static ReskinAnimation e;

    SpriteRenderer spriteRenderer;
    Sprite[] sheet = new Sprite[0];

    void Awake()
    {
        e = this;
        spriteRenderer = GetComponent<SpriteRenderer>();
    }

    public void To(string sheetName)
    {
        sheet = Resources.LoadAll<Sprite>(sheetName);
    }

    /// <summary>
    /// Runs after the animation has picked its sprite and swaps in the sprite of the same name from
    /// the sheet worn.
    /// </summary>
    void LateUpdate()
    {
        if (!spriteRenderer.sprite)
        {
            return;
        }
        foreach (Sprite s in sheet)
        {
            if (s.name == spriteRenderer.sprite.name)
            {
                spriteRenderer.sprite = s;
                return;
            }
        }
    }
}
