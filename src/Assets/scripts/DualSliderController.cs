/*
 * Couples a minimum and a maximum slider into one range control and stretches a fill image between
 * their handles. Initialize runs from Start when autoInit is set and is public for other callers.
 * It points each slider at the other so their Set overrides can keep them apart, and copies the
 * range, rounding flag and gap into both. It then puts the minimum slider at the low end and the
 * maximum at the high end, and only after that enables them. Update sizes and places the fill only
 * while both sliders are enabled.
 */
using UnityEngine;
using UnityEngine.UI;

public class DualSliderController : MonoBehaviour
{
    public MinimumSlider minSlider;
    public MaximumSlider maxSlider;

    public Image fill;
    public Transform minHandler;
    public Transform maxHandler;

    public float minValue;
    public float maxValue;

    public bool wholeNumbers;
    public bool autoInit;

 
    float minGap;

    void Start()
    {
        if (autoInit)
            Initialize();
    }
    
    public void Initialize()
    {
        CalculateMinimunGap();
        minSlider.other = maxSlider;
        maxSlider.other = minSlider;

        maxSlider.wholeNumbers = minSlider.wholeNumbers = wholeNumbers;
        maxSlider.difference = minSlider.difference = minGap;
        maxSlider.minValue = minSlider.minValue = minSlider.value = minValue;
        maxSlider.maxValue = minSlider.maxValue = maxSlider.value = maxValue;

        minSlider.enabled = true;
        maxSlider.enabled = true;
    }

   
    void Update()
    {
        if (minSlider.enabled && maxSlider.enabled)
        {
            var distance = Vector3.Distance(minHandler.localPosition, maxHandler.localPosition);

            Vector2 sizeDelta = fill.rectTransform.sizeDelta;
            sizeDelta.x = distance;
            fill.rectTransform.sizeDelta = sizeDelta;

            Vector3 newPosition = fill.transform.position;
            newPosition.x = minHandler.position.x;
            fill.transform.position = newPosition;
        }
    }

    void CalculateMinimunGap()
    {
        var sliderWidth = GetComponent<RectTransform>().rect.width;
        var handleWidth = minHandler.GetComponent<RectTransform>().rect.width;

        minGap = 0f;
    }        
}
