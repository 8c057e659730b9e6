using UnityEngine;

public class Shake : MonoBehaviour
{
    public float masterMult = 1f;
    public float masterScale = 1f;
    public float amplitude = 0.05f;

    Vector3 restPos;
    float phase;

    void Start()
    {
        restPos = transform.localPosition;
    }

    /// <summary>
    /// masterMult scales how far the object wobbles, masterScale how fast.
    /// </summary>
    void Update()
    {
        phase += Time.deltaTime * masterScale;
        float reach = amplitude * masterMult;
        transform.localPosition = restPos + new Vector3(Mathf.Sin(phase * 7f) * reach, Mathf.Sin(phase * 11f) * reach);
    }
}
