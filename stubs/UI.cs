// Stand-in for Unity's UI (UnityEngine.UI): Graphic, Text and Image, with UnityEngine's CanvasRenderer
// alpha and HorizontalWrapMode. Nothing is drawn; each keeps the values that the code sets.
namespace UnityEngine
{
    public enum HorizontalWrapMode
    {
        Wrap,
        Overflow,
    }

    /// <summary>Unity's CanvasRenderer is a component; here it only reads its graphic's cross-fade alpha.</summary>
    public class CanvasRenderer
    {
        readonly UI.Graphic graphic;

        internal CanvasRenderer(UI.Graphic graphic)
        {
            this.graphic = graphic;
        }

        public float GetAlpha() => graphic.Alpha;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        float fadeFrom = 1f;
        float fadeTo = 1f;
        float fadeDuration;
        double fadeStart;
        bool fadeUnscaled;

        public Color color { get; set; } = Color.white;

        /// <summary>The object's RectTransform (null if its transform is a plain Transform).</summary>
        public RectTransform rectTransform => transform as RectTransform;

        public CanvasRenderer canvasRenderer => new CanvasRenderer(this);

        internal float Alpha
        {
            get
            {
                double now = fadeUnscaled ? Time.unscaledNow : Time.now;
                float p = fadeDuration <= 0 ? 1f : Mathf.Clamp01((float)((now - fadeStart) / fadeDuration));
                return fadeFrom + (fadeTo - fadeFrom) * p;
            }
        }

        /// <summary>Fades the rendered alpha (not color) to alpha over duration seconds, from where it is now.</summary>
        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale)
        {
            fadeFrom = Alpha;
            fadeTo = alpha;
            fadeDuration = duration;
            fadeUnscaled = ignoreTimeScale;
            fadeStart = ignoreTimeScale ? Time.unscaledNow : Time.now;
        }
    }

    public class Text : Graphic
    {
        public string text { get; set; } = string.Empty;
        public HorizontalWrapMode horizontalOverflow { get; set; }
    }

    public class Image : Graphic
    {
    }
}
