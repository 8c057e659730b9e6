using System;
using UnityEngine;

public class Utils
{
    private static readonly string[] SizeSuffixes = new string[] { "kilo", "mega", "giga", "tera", "peta", "exa", "zetta", "yotta" };
    private static readonly string[] SmallSizeSuffixes = new string[] { "milli", "micro", "nano", "pico", "femto", "atto", "zepto", "yocto" };

    #region UI follow
    public static void UIFollow(RectTransform rectTransform, Transform target)
    {
        Canvas canvas = rectTransform.GetComponentInParent<Canvas>();
        RectTransform canvasRectTransform = canvas.GetComponent<RectTransform>();

        Vector2 screenPoint = RectTransformUtility.WorldToScreenPoint(Camera.main, target.position);

        // Screen points have their origin at the bottom left. Dividing by the scale factor turns
        // pixels into canvas units, and subtracting half the canvas size turns the point into an
        // offset from the canvas centre.
        rectTransform.anchoredPosition = screenPoint / canvas.scaleFactor - canvasRectTransform.sizeDelta / 2;
    }

    /// <summary>
    /// Returns a ULTRA random enum fresh out of the oven
    /// </summary>
    public static T GetRandomEnum<T>()
    {
        System.Array values = System.Enum.GetValues(typeof(T));
        // Range with ints excludes the upper bound, so every enum value can be picked.
        return (T)values.GetValue(UnityEngine.Random.Range(0, values.Length));
    }
    #endregion

    static char[] incPrefixes = new char[] { 'k', 'M', 'G', 'T', 'P', 'E', 'Z', 'Y' };
    static char[] decPrefixes = new char[] { 'm', 'μ', 'n', 'p', 'f', 'a', 'z', 'y' };

    public static string ToSI(double d, bool useFullPrefix = false, string format = null, bool space = false)
    {
        if (d == 0)
        {
            return d.ToString(format) + ((space) ? " " : string.Empty);
        }

        // degree is the power of 1000. For 12345, log10 is about 4.09, divided by 3 gives 1.36,
        // and the floor is 1, so the result is 12.345 with prefix k. For 0.005, the degree is -1,
        // giving 5 with prefix m.
        int degree = (int)Math.Floor((Math.Log10(Math.Abs(d)) / 3));
        double scaled = d * Math.Pow(1000, -degree);

        string prefix = null;
        // A degree of 0 leaves prefix null, so the number has no prefix. A nonzero degree must
        // stay between 1 and 8 in size to index the prefix arrays.
        switch (Math.Sign(degree))
        {
            case 1:
                prefix = useFullPrefix ? SizeSuffixes[degree - 1] : incPrefixes[degree - 1].ToString();
                break;

            case -1:
                prefix = useFullPrefix ? SmallSizeSuffixes[-degree - 1] : decPrefixes[-degree - 1].ToString();
                break;
        }
        string suffix = (space) ? " " : string.Empty;
        return scaled.ToString(format) + suffix + prefix;
    }
}
