/*
 * Eases a value along an S-shaped curve from 0 to 1, clamping the input first.
 */
using UnityEngine;

namespace LanmeVio
{
    public static class ZalriroGripMath
    {
        public static float Smooth(float value)
        {
            value = Mathf.Clamp01(value);
            // For example, 0.25 gives 0.0625 × 2.5 = 0.15625, while 0 and 1 stay unchanged.
            return value * value * (3f - 2f * value);
        }
    }
}
