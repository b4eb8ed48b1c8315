/*
 * Slider that refuses any value below the linked minimum slider's value plus difference and leaves
 * its value unchanged. When wholeNumbers is on, the input is rounded only for this test; the
 * unrounded input goes to the base Set.
 */
using UnityEngine;
using UnityEngine.UI;

public class MaximumSlider : Slider
{
    public MinimumSlider other;
    public float difference;

    protected override void Set(float input, bool sendCallback)
    {
        float newInput = input;

        if (wholeNumbers)
        {
            newInput = Mathf.Round(newInput);
        }

        if(newInput < (other.value + difference))
        {
            return;
        }

        base.Set(input, sendCallback);
    }
}
