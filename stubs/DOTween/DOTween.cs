// Stand-in for DOTween (DG.Tweening), written from what the scripts call: tweens on Transform scale,
// RectTransform anchored position, Image colour and CanvasGroup alpha, sequences with intervals and callbacks,
// InQuad/OutQuad eases, restart loops, OnUpdate/OnComplete, Kill and IsActive. The engine stand-in advances
// every live tween once a frame, in scaled time; a tween whose target was destroyed is killed.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public delegate void TweenCallback();
    /// <summary>
    /// Only Linear, InQuad and OutQuad exist in this stub; the real Ease enum has many more curves,
    /// such as OutBack or InOutSine.
    /// </summary>
    public enum Ease { Linear, InQuad, OutQuad }
    /// <summary>
    /// Only Restart here; real DOTween also offers Yoyo and Incremental loops.
    /// </summary>
    public enum LoopType { Restart }

    public abstract class Tween
    {
        internal object target;
        internal Ease ease = Ease.OutQuad;
        internal int loops = 1, loopsDone;
        internal float elapsed;
        internal bool killed, completed, nested;
        internal TweenCallback onUpdate, onComplete;

        internal abstract float Duration { get; }
        /// <summary>Moves to time t (0..Duration) within the current loop.</summary>
        internal abstract void Goto(float t);
        internal virtual void Rewind() { }

        public bool IsActive() => !killed;

        public void Kill(bool complete = false)
        {
            if (killed) return;
            if (complete && !completed) { Goto(Duration); completed = true; onComplete?.Invoke(); }
            killed = true;
        }

        /// <summary>Advances by dt; returns the time left over once the tween is complete.</summary>
        internal float Advance(float dt)
        {
            if (target is UnityEngine.Object o && !o) { killed = true; return 0f; }
            while (true)
            {
                float d = Duration;
                float step = Math.Min(dt, d - elapsed);
                elapsed += step;
                dt -= step;
                Goto(elapsed);
                if (elapsed < d) { onUpdate?.Invoke(); return 0f; }
                loopsDone++;
                if (loops >= 0 && loopsDone >= loops)
                {
                    onUpdate?.Invoke();
                    completed = true;
                    if (!nested) killed = true;
                    onComplete?.Invoke();
                    return dt;
                }
                elapsed = 0f;
                Rewind();
                if (dt <= 0f || d <= 0f) { onUpdate?.Invoke(); return 0f; }
            }
        }

        internal static float Evaluate(Ease ease, float t)
        {
            switch (ease)
            {
                case Ease.Linear: return t;
                case Ease.InQuad: return t * t;
                default: return -t * (t - 2f);
            }
        }
    }

    public class Tweener : Tween
    {
        readonly float duration;
        readonly Action capture;
        readonly Action<float> apply;
        bool started;
        internal override float Duration => duration;

        internal Tweener(object target, float duration, Action capture, Action<float> apply)
        {
            this.target = target; this.duration = Math.Max(0f, duration); this.capture = capture; this.apply = apply;
        }

        internal override void Goto(float t)
        {
            if (!started) { started = true; capture(); }
            apply(duration <= 0f ? 1f : Evaluate(ease, Math.Min(1f, t / duration)));
        }

        internal override void Rewind() { if (started) apply(0f); }
    }

    /// <summary>
    /// Sequences in this stub take only Append, AppendInterval and AppendCallback; real DOTween
    /// sequences also have Join, Insert, Prepend and more.
    /// </summary>
    public sealed class Sequence : Tween
    {
        readonly List<(float start, Tween tween, TweenCallback callback)> items = new List<(float, Tween, TweenCallback)>();
        float end;
        int next;
        internal override float Duration => end;

        internal Sequence() { ease = Ease.Linear; }

        public Sequence Append(Tween t)
        {
            DOTween.live.Remove(t);
            t.nested = true;
            items.Add((end, t, null));
            end += t.Duration;
            return this;
        }

        public Sequence AppendInterval(float interval) { end += Math.Max(0f, interval); return this; }
        public Sequence AppendCallback(TweenCallback callback) { items.Add((end, null, callback)); return this; }

        internal override void Goto(float t)
        {
            for (; next < items.Count && items[next].start <= t; next++)
            {
                var (start, tween, callback) = items[next];
                if (callback != null) { callback(); continue; }
                float local = Math.Min(t - start, tween.Duration);
                tween.Goto(local);
                if (local < tween.Duration) return;
                tween.completed = true;
                tween.onComplete?.Invoke();
            }
        }

        internal override void Rewind()
        {
            next = 0;
            foreach (var (_, tween, _) in Enumerable.Reverse(items)) if (tween != null) { tween.completed = false; tween.elapsed = 0f; tween.Rewind(); }
        }
    }

    public static class DOTween
    {
        internal static readonly List<Tween> live = new List<Tween>();

        static DOTween() => EngineHost.TweenStep += Step;

        static void Step(float dt)
        {
            if (float.IsNaN(dt)) { live.Clear(); return; }
            foreach (var t in live.ToArray()) if (!t.killed) t.Advance(dt);
            live.RemoveAll(t => t.killed);
        }

        public static Sequence Sequence() => Add(new Sequence());

        internal static T Add<T>(T t) where T : Tween { live.Add(t); return t; }

        internal static Tweener To(object target, float duration, Action capture, Action<float> apply) =>
            Add(new Tweener(target, duration, capture, apply));

        internal static int Kill(object target, bool complete)
        {
            var matching = live.Where(t => ReferenceEquals(t.target, target) && !t.killed).ToList();
            foreach (var t in matching) t.Kill(complete);
            return matching.Count;
        }
    }

    /// <summary>
    /// Only ease, loops, OnUpdate and OnComplete can be set in this stub; real DOTween also has
    /// SetDelay, SetUpdate for unscaled time, SetAutoKill and other settings.
    /// </summary>
    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween { t.ease = ease; return t; }
        public static T SetLoops<T>(this T t, int loops, LoopType loopType) where T : Tween { t.loops = loops; return t; }
        public static T OnUpdate<T>(this T t, TweenCallback action) where T : Tween { t.onUpdate = action; return t; }
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { t.onComplete = action; return t; }
    }

    /// <summary>
    /// Only these four shortcuts and DOKill exist here; real DOTween has many more, such as DOMove,
    /// DORotate or DOFade on an Image.
    /// </summary>
    public static class ShortcutExtensions
    {
        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration)
        {
            Vector3 from = default;
            return DOTween.To(target, duration, () => from = target.localScale, t => target.localScale = from + (endValue - from) * t);
        }

        public static Tweener DOAnchorPos(this RectTransform target, Vector2 endValue, float duration)
        {
            Vector2 from = default;
            return DOTween.To(target, duration, () => from = target.anchoredPosition, t => target.anchoredPosition = from + (endValue - from) * t);
        }

        public static Tweener DOColor(this Graphic target, Color endValue, float duration)
        {
            Color from = default;
            return DOTween.To(target, duration, () => from = target.color, t => target.color = Color.Lerp(from, endValue, t));
        }

        public static Tweener DOFade(this CanvasGroup target, float endValue, float duration)
        {
            float from = 0f;
            return DOTween.To(target, duration, () => from = target.alpha, t => target.alpha = from + (endValue - from) * t);
        }

        public static int DOKill(this Component target, bool complete = false) => DOTween.Kill(target, complete);
    }
}
