// Stand-in for DOTween: not DOTween, only the members that the scripts call. Tweens advance as the stand-in
// engine's frames run, from a behaviour of their own, by the engine's clock.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public delegate void TweenCallback();

    public class Tween
    {
        internal float start, duration;
        internal Action<float> apply;
        internal TweenCallback onComplete;

        internal static readonly List<Tween> running = new List<Tween>();
        static GameObject runner;

        internal static T Run<T>(T tween, float duration, Action<float> apply) where T : Tween
        {
            if (runner == null) runner = new GameObject("[DOTween]", typeof(Runner));
            tween.start = Time.realtimeSinceStartup;
            tween.duration = duration;
            tween.apply = apply;
            running.Add(tween);
            return tween;
        }

        class Runner : MonoBehaviour
        {
            void Update()
            {
                foreach (var tween in running.ToList())
                {
                    if (!running.Contains(tween)) continue;
                    var done = Time.realtimeSinceStartup - tween.start >= tween.duration;
                    tween.apply(done ? 1 : (Time.realtimeSinceStartup - tween.start) / tween.duration);
                    if (!done) continue;
                    running.Remove(tween);
                    tween.onComplete?.Invoke();
                }
            }
        }
    }

    public class Tweener : Tween
    {
    }

    public static class ShortcutExtensions
    {
        public static Tweener DOLocalMove(this Transform target, Vector3 endValue, float duration)
        {
            var from = target.localPosition;
            return Tween.Run(new Tweener(), duration, p => target.localPosition = from + (endValue - from) * p);
        }

        public static Tweener DOPunchScale(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1)
        {
            var from = target.localScale;
            return Tween.Run(new Tweener(), duration, p =>
            {
                var shake = (float) Math.Sin(p * vibrato * Math.PI) * (1 - p);
                target.localScale = p >= 1 ? from : from + punch * (shake < 0 ? shake * elasticity : shake);
            });
        }

        public static Tweener DOFade(this Text target, float endValue, float duration)
        {
            var from = target.color.a;
            return Tween.Run(new Tweener(), duration, p =>
            {
                var color = target.color;
                color.a = from + (endValue - from) * p;
                target.color = color;
            });
        }
    }

    public static class TweenSettingsExtensions
    {
        public static T SetRecyclable<T>(this T t) where T : Tween => t;

        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween
        {
            t.onComplete = action;
            return t;
        }
    }

    public static class TweenExtensions
    {
        public static void Kill(this Tween t)
        {
            Tween.running.Remove(t);
        }
    }
}
