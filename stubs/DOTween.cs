// Stand-in for DOTween (DG.Tweening): tweens that really run over scaled game time, a step each frame
// (driven by UnityEngine.Host.Step), with the shortcuts, eases, loops, ids and callbacks the game uses.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;
using DG.Tweening.Core;

namespace DG.Tweening.Core
{
    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T pNewValue);
}

namespace DG.Tweening
{
    public delegate void TweenCallback();

    public enum Ease
    {
        Linear,
        InOutSine,
        InQuad,
        OutQuad,
        InCubic,
        OutCubic,
        InOutCubic,
        InCirc,
    }

    public enum LoopType
    {
        Restart,
        Yoyo,
    }

    public enum ScrambleMode
    {
        None,
    }

    public abstract class Tween
    {
        internal object target;
        internal object id;
        internal float duration;
        internal float elapsed;
        internal int loops = 1;
        internal LoopType loopType;
        internal Ease ease = Ease.OutQuad;
        internal AnimationCurve curve;
        internal TweenCallback onComplete;
        internal bool killed;
        bool started;
        internal Action startup;
        internal Action<float> apply;

        /// <summary>Advances by dt: the start value is read on the first step; OnComplete runs once, at the end.</summary>
        internal void Advance(float dt)
        {
            if (!started)
            {
                started = true;
                startup();
            }
            elapsed += dt;
            bool finished = duration <= 0 || (loops > 0 && elapsed >= duration * loops);
            int loop = finished ? Math.Max(loops, 1) - 1 : (int)(elapsed / duration);
            float fraction = finished ? 1f : (elapsed - loop * duration) / duration;
            if (loopType == LoopType.Yoyo && loop % 2 == 1)
            {
                fraction = 1f - fraction;
            }
            apply(Evaluate(fraction));
            if (finished)
            {
                killed = true;
                onComplete?.Invoke();
            }
        }

        float Evaluate(float t)
        {
            if (curve != null)
            {
                return curve.Evaluate(t * curve.LastTime);
            }
            switch (ease)
            {
                case Ease.Linear:
                    return t;
                case Ease.InOutSine:
                    return (float)(1 - Math.Cos(t * Math.PI)) / 2f;
                case Ease.InQuad:
                    return t * t;
                case Ease.OutQuad:
                    return 1f - (1f - t) * (1f - t);
                case Ease.InCubic:
                    return t * t * t;
                case Ease.OutCubic:
                    return 1f - (1f - t) * (1f - t) * (1f - t);
                case Ease.InOutCubic:
                    return t < 0.5f ? 4f * t * t * t : 1f - 4f * (1f - t) * (1f - t) * (1f - t);
                default:
                    return 1f - (float)Math.Sqrt(1f - t * t);
            }
        }
    }

    public class Tweener : Tween
    {
    }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween
        {
            t.ease = ease;
            t.curve = null;
            return t;
        }

        /// <summary>The curve is read from time 0 to its last key.</summary>
        public static T SetEase<T>(this T t, AnimationCurve animCurve) where T : Tween
        {
            t.curve = animCurve;
            return t;
        }

        /// <summary>-1 loops forever.</summary>
        public static T SetLoops<T>(this T t, int loops, LoopType loopType) where T : Tween
        {
            t.loops = loops == 0 ? 1 : (loops < 0 ? -1 : loops);
            t.loopType = loopType;
            return t;
        }

        public static T SetId<T>(this T t, object id) where T : Tween
        {
            t.id = id;
            return t;
        }

        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween
        {
            t.onComplete = action;
            return t;
        }
    }

    public static class DOTween
    {
        static readonly List<Tween> tweens = new List<Tween>();

        public static Tweener To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
        {
            return Make(null, () => getter(), x => setter(x), endValue, duration, (a, b, t) => a + (b - a) * t);
        }

        /// <summary>Kills the tweens whose target or id that is, without their OnComplete.</summary>
        public static int Kill(object targetOrId)
        {
            int killed = 0;
            foreach (Tween t in tweens.ToArray())
            {
                if (!t.killed && (ReferenceEquals(t.target, targetOrId) || (t.id != null && t.id.Equals(targetOrId))))
                {
                    t.killed = true;
                    killed++;
                }
            }
            return killed;
        }

        internal static Tweener Make<T>(object target, Func<T> get, Action<T> set, T end, float duration, Func<T, T, float, T> lerp)
        {
            T start = default;
            var tween = new Tweener { target = target, duration = duration };
            tween.startup = () => start = get();
            tween.apply = p => set(lerp(start, end, p));
            tweens.Add(tween);
            return tween;
        }

        /// <summary>One frame: a tween whose target was destroyed dies with it.</summary>
        internal static void Step(float dt)
        {
            for (int i = 0, n = tweens.Count; i < n; i++)
            {
                Tween t = tweens[i];
                if (t.killed)
                {
                    continue;
                }
                if (t.target is UnityEngine.Object o && !o)
                {
                    t.killed = true;
                    continue;
                }
                try
                {
                    t.Advance(dt);
                }
                catch (Exception e)
                {
                    t.killed = true;
                    Console.Error.WriteLine(e);
                }
            }
            tweens.RemoveAll(t => t.killed);
        }
    }

    public static class ShortcutExtensions
    {
        static Tweener Float(object target, Func<float> get, Action<float> set, float end, float duration)
        {
            return DOTween.Make(target, get, set, end, duration, (a, b, t) => a + (b - a) * t);
        }

        static Color Alpha(Color c, float a) => new Color(c.r, c.g, c.b, a);

        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration)
        {
            return DOTween.Make(target, () => target.position, v => target.position = v, endValue, duration, (a, b, t) => a + (b - a) * t);
        }

        public static Tweener DOScale(this Transform target, float endValue, float duration)
        {
            return DOTween.Make(target, () => target.localScale, v => target.localScale = v, Vector3.one * endValue, duration, (a, b, t) => a + (b - a) * t);
        }

        public static Tweener DOMoveY(this Transform target, float endValue, float duration)
        {
            return Float(target, () => target.position.y, y => target.position = new Vector3(target.position.x, y, target.position.z), endValue, duration);
        }

        public static Tweener DOLocalMoveY(this Transform target, float endValue, float duration)
        {
            return Float(target, () => target.localPosition.y, y => target.localPosition = new Vector3(target.localPosition.x, y, target.localPosition.z), endValue, duration);
        }

        public static Tweener DOScaleX(this Transform target, float endValue, float duration)
        {
            return Float(target, () => target.localScale.x, x => target.localScale = new Vector3(x, target.localScale.y, target.localScale.z), endValue, duration);
        }

        public static Tweener DOFade(this SpriteRenderer target, float endValue, float duration)
        {
            return Float(target, () => target.color.a, a => target.color = Alpha(target.color, a), endValue, duration);
        }

        public static Tweener DOColor(this SpriteRenderer target, Color endValue, float duration)
        {
            return DOTween.Make(target, () => target.color, c => target.color = c, endValue, duration, Color.LerpUnclamped);
        }

        public static Tweener DOFade(this Text target, float endValue, float duration)
        {
            return Float(target, () => target.color.a, a => target.color = Alpha(target.color, a), endValue, duration);
        }

        /// <summary>Types endValue out over the duration, over what the text held when the tween began.</summary>
        public static Tweener DOText(this Text target, string endValue, float duration, bool richTextEnabled = true, ScrambleMode scrambleMode = ScrambleMode.None)
        {
            // richTextEnabled and scrambleMode are ignored here, so rich-text tags are typed out
            // one character at a time, whereas DOTween writes each tag whole when richTextEnabled
            // is true.
            return DOTween.Make(target, () => target.text ?? string.Empty, s => target.text = s, endValue, duration, (start, end, p) =>
            {
                int n = Math.Min(end.Length, (int)Math.Round(end.Length * p));
                return end.Substring(0, n) + (start.Length > n ? start.Substring(n) : string.Empty);
            });
        }

        public static Tweener DOFade(this AudioSource target, float endValue, float duration)
        {
            return Float(target, () => target.volume, v => target.volume = v, endValue, duration);
        }

        public static Tweener DOPitch(this AudioSource target, float endValue, float duration)
        {
            return Float(target, () => target.pitch, v => target.pitch = v, endValue, duration);
        }

        public static Tweener DOSetFloat(this AudioMixer target, string floatName, float endValue, float duration)
        {
            return Float(target, () => target.GetFloat(floatName, out float v) ? v : 0f, v => target.SetFloat(floatName, v), endValue, duration);
        }

        public static int DOKill(this Component target) => DOTween.Kill(target);
    }
}
