// Stand-in for the DOTween library: DOVirtual.DelayedCall, run by the engine's frames.
using UnityEngine;

namespace DG.Tweening
{
    public delegate void TweenCallback();

    public class Tween : MonoBehaviour
    {
        internal float remaining;
        internal TweenCallback callback;

        private void Update()
        {
            remaining -= Time.deltaTime;
            if (remaining > 0f) return;
            enabled = false;
            callback?.Invoke();
            Destroy(gameObject);
        }
    }

    public static class DOVirtual
    {
        /// <summary>Calls the callback once that many seconds of frames have run.</summary>
        public static Tween DelayedCall(float delay, TweenCallback callback, bool ignoreTimeScale = true)
        {
            var tween = new GameObject("DelayedCall").AddComponent<Tween>();
            tween.remaining = delay;
            tween.callback = callback;
            return tween;
        }
    }
}
