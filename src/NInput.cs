using System.Collections.Generic;
using UnityEngine;

public static class NInput
{
    static Dictionary<string, float> last = new Dictionary<string, float>();
    static Dictionary<string, float> before = new Dictionary<string, float>();
    static Dictionary<string, int> frame = new Dictionary<string, int>();

    /// <summary>
    /// True only in the frame in which the axis is pushed past half way in that direction.
    /// The axis is read once a frame, so every call in a frame gets the same answer.
    /// </summary>
    public static bool GetAxisDown(bool positive, string axis)
    {
        if (!frame.ContainsKey(axis) || frame[axis] != Time.frameCount)
        {
            before[axis] = last.ContainsKey(axis) ? last[axis] : 0f;
            last[axis] = Input.GetAxis(axis);
            frame[axis] = Time.frameCount;
        }
        if (positive)
        {
            return last[axis] > 0.5f && before[axis] <= 0.5f;
        }
        return last[axis] < -0.5f && before[axis] >= -0.5f;
    }
}
