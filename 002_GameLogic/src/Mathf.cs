using System;
 
namespace GameLogic
{
	/// <summary>
    /// Stand-alone replacement for the UnityEngine.Mathf class, holding the math helpers the game logic needs.
	/// </summary>
	public static class Mathf
	{
        /// <summary>
        /// Re-implementation of UnityEngine.Mathf.Approximately
        /// </summary>
        /// <param name="f1">The First float.</param>
        /// <param name="f2">The second float.</param>
        /// <returns><c>True</c> if the floats are approximately equal. <c>False</c> otherwise.</returns>
        public static bool Approximately(float f1, float f2)
        {
            // The tolerance is absolute, not scaled by size, so for large values such as 100000 it
            // is finer than float spacing and acts almost like exact equality.
            float epsilon = 0.0001f;
            return Approximately(f1, f2, epsilon);
        }//end Approximately

        /// <summary>
        /// Determines whether the specified floats are approximateley equal within or equal to, the given epsilon.
        /// </summary>
        /// <returns><c>true</c> if the floats are approximately equal; otherwise, <c>false</c>.</returns>
        /// <param name="f1">The first float.</param>
        /// <param name="f2">The second float.</param>
        /// <param name="epsilon">Epsilon.</param>
        public static bool Approximately(float f1, float f2, float epsilon)
        {
            // The comparison is inclusive, so a difference exactly equal to epsilon counts as
            // equal. If either input is NaN the result is false.
            return System.Math.Abs(f1 - f2) <= epsilon;
        }

        /// <summary>
        /// Squares the given float.
        /// </summary>
        /// <returns>The square of the given float.</returns>
        /// <param name="value">Value.</param>
        public static float Square(float value)
        {
            float square = value * value;
            return square;
        }//end Square

        /// <summary>
        /// Clamps a float between a minimum and a maximum.
        /// </summary>
        /// <returns>minimum if value is less than the minimum, maximum if value is greater than the maximum, otherwise value.</returns>
        /// <param name="min">Minimum.</param>
        /// <param name="value">Value.</param>
        /// <param name="max">Max.</param>
        public static float Clamp(float min, float value, float max)
        {
            // Arguments go in the order min, value, max, so Clamp(0, 5, 3) returns 3. If min is
            // greater than max, values below min return min and all others return max.
            if (value < min) { return min; }
            else if (value > max) { return max; }
            else { return value; }
        }

        /// <summary>
        /// Clamps an int between a minimum and a maximum.
        /// </summary>
        /// <returns>minimum if value is less than the minimum, maximum if value is greater than the maximum, otherwise value.</returns>
        /// <param name="min">Minimum.</param>
        /// <param name="value">Value.</param>
        /// <param name="max">Max.</param>
        public static int Clamp(int min, int value, int max)
        {
            if (value < min) { return min; }
            else if (value > max) { return max; }
            else { return value; }
        }//end Clamp

        /// <summary>
        /// Normalizes a value into the range 0 to 1 relative to the given minimum and maximum.
        /// </summary>
        /// <returns>The normalized float.</returns>
        /// <param name="value">Value.</param>
        /// <param name="min">Minimum.</param>
        /// <param name="max">Max.</param>
        public static float Normalize(this float value, float min, float max)
        {
            // Stays 0 when min equals max, so an empty range maps every value to 0 instead of
            // dividing by zero.
            float normalized = 0;

            float range = max - min;
            if (range != 0)
            {
                // Example: value 15, min 10, max 20 gives 0.5. With min above max the range is
                // negative, so min still maps to 0 and max to 1.
                normalized = (value - min) / range;
                normalized = Clamp01(normalized);
            }

            return normalized;
        }//end Normalize

        /// <summary>
        /// Re-implementation of UnityEngine.Mathf.Clamp01.
        /// </summary>
        /// <returns>The 0 if value is less than 0, 1 if value is more than 1, otherwise value.</returns>
        /// <param name="value">Value.</param>
        public static float Clamp01(float value)
        {
            // The int literals resolve to the float overload because value is a float.
            float result = Clamp(0, value, 1);
            return result;
        }//end Clamp01

        /// <summary>
        /// Linear interpolation between start and end.
        /// </summary>
        /// <returns>T value treated as a lerp between start and stop.</returns>
        /// <param name="start">Start.</param>
        /// <param name="t">T value.</param>
        /// <param name="end">End.</param>
        public static float Lerp(float start, float t, float end)
        {
            // This form returns end exactly at t = 1. t is not clamped, so Lerp(0, 2, 10)
            // extrapolates to 20.
            float result = (1 - t) * start + t * end;
            return result;
        }//end Lerp

        /// <summary>
        /// Linear interpolation between start and end with the t value clamped to 0..1.
        /// </summary>
        /// <returns>The lerp01.</returns>
        /// <param name="start">Start.</param>
        /// <param name="t">T value, clamped.</param>
        /// <param name="end">End.</param>
        public static float Lerp01(float start, float t, float end)
        {
            float result = Lerp(start, Mathf.Clamp01(t), end);
            return result;
        }//end Lerp01

        /// <summary>
        /// Creates an ease-out curve based on a quadratic parabola with a specific starting speed and a specific ending speed.
        /// </summary>
        /// <returns>The ease out curve.</returns>
        /// <param name="time">Current time.</param>
        /// <param name="startSpeed">Start speed.</param>
        /// <param name="endSpeed">End speed.</param>
        /// <param name="duration">Duration.</param>
        public static float QuadraticEaseOutCurve(float time, float startSpeed,
            float endSpeed, float duration)
        {
            float speedDifference = endSpeed - startSpeed;

            // time is not clamped, so values outside 0..duration extrapolate. A zero duration
            // yields infinity or NaN. Past duration this parabola turns back, reaching startSpeed
            // again at twice the duration.
            time = time / duration;
            // Gives startSpeed at t = 0 and endSpeed at t = 1. Example: start 0, end 10, t = 0.5
            // gives -10 * 0.5 * -1.5 = 7.5.
            return ((-speedDifference * time) * (time - 2) + startSpeed);
        }//end QuadraticEaseOutCurve

        /// <summary>
        /// Creates an ease-out curve based on a cubic parabola with a specific starting speed and a specific ending speed.
        /// </summary>
        /// <returns>The ease out curve.</returns>
        /// <param name="time">Current time.</param>
        /// <param name="startSpeed">Start speed.</param>
        /// <param name="endSpeed">End speed.</param>
        /// <param name="duration">Duration.</param>
        public static float CubicEaseOutCurve(float time, float startSpeed,
            float endSpeed, float duration)
        {
            float speedDifference = endSpeed - startSpeed;

            // Shifting by 1 puts the flat part of the curve at the end. At t = 0 the cube is -1
            // and the bracket is 0, which gives startSpeed.
            time = time / duration - 1;
            // Example: start 0, end 10, t = 0.5 gives u = -0.5 and 10 * (-0.125 + 1) = 8.75.
            return (speedDifference * (time * time * time + 1) + startSpeed);
        }//end CubicEaseOutCurve


        /// <summary>
        /// Creates an ease-out curve based on a quartic parabola with a specific starting speed and a specific ending speed.
        /// </summary>
        /// <returns>The ease out curve.</returns>
        /// <param name="time">Current time.</param>
        /// <param name="startSpeed">Start speed.</param>
        /// <param name="endSpeed">End speed.</param>
        /// <param name="duration">Duration.</param>
        public static float QuarticEaseOutCurve(float time, float startSpeed,
            float endSpeed, float duration)
        {
            float speedDifference = endSpeed - startSpeed;

            time = (time / duration) - 1;
            // An even power needs the minus sign and the -1 to run from startSpeed to endSpeed.
            // Example: u = -0.5 gives -10 * (0.0625 - 1) = 9.375.
            return (-speedDifference * ((time * time * time *time) - 1) + startSpeed);
        }//end QuarticEaseOutCurve


        /// <summary>
        /// Creates an ease-out curve based on a quintic parabola with a specified starting speed and a specified ending speed.
        /// </summary>
        /// <returns>The out curve.</returns>
        /// <param name="time">Current time.</param>
        /// <param name="startSpeed">Start speed.</param>
        /// <param name="endSpeed">End speed.</param>
        /// <param name="duration">Duration.</param>
        public static float QuinticEaseOutCurve(float time, float startSpeed,
            float endSpeed, float duration)
        {
            float speedDifference = endSpeed - startSpeed;

            time = (time / duration - 1);
            // Example: start 0, end 10, t = 0.5 gives 10 * (-0.03125 + 1) = 9.6875. Higher powers
            // approach endSpeed sooner.
            return (speedDifference * (time * time * time * time * time + 1) + startSpeed);
        }//end QuinticEaseOutCurve


        /// <summary>
        /// Creates an "ease-out" curve based on a sinusoidal curve. 
        /// </summary>
        /// <returns>The ease out sine.</returns>
        /// <param name="time">Current time.</param>
        /// <param name="startSpeed">Start speed.</param>
        /// <param name="endSpeed">End speed.</param>
        /// <param name="duration">Duration.</param>
        public static float EaseOutSine(float time, float startSpeed,
            float endSpeed, float duration)
        {
            float speedDifference = endSpeed - startSpeed;
            // Time 0 to duration covers a quarter of a sine wave, from startSpeed to endSpeed.
            // Example: halfway gives 10 * sin(pi / 4), about 7.07.
            return speedDifference * (float)System.Math.Sin((time / duration)
                * ((float)System.Math.PI/2))  + startSpeed;
        }

	}//end Mathf
}
