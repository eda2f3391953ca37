/*
 * Marks a serialized field with a read-only min and max range for an inspector drawer to read.
 */
using UnityEngine;

public class MinMaxSliderAttribute : PropertyAttribute
{
    public readonly float max;
    public readonly float min;

    public MinMaxSliderAttribute (float min_, float max_)
    {
        min = min_;
        max = max_;
    }
}
