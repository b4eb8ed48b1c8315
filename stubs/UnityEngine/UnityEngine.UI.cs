// Stand-in for Unity's UI controls: not Unity, only what the scripts, the example and the tests call.
namespace UnityEngine.UI
{
    public class Slider : MonoBehaviour
    {
        float m_Value;
        float m_MinValue;
        float m_MaxValue = 1;
        public bool wholeNumbers;
        public RectTransform handleRect;

        public float minValue { get { return m_MinValue; } set { m_MinValue = value; Set(m_Value, true); } }
        public float maxValue { get { return m_MaxValue; } set { m_MaxValue = value; Set(m_Value, true); } }
        public float value { get { return m_Value; } set { Set(value, true); } }

        // Clamps to the range, rounds when wholeNumbers, stores the value and moves the handle across the slider's width.
        protected virtual void Set(float input, bool sendCallback)
        {
            m_Value = Mathf.Clamp(input, minValue, maxValue);
            if (wholeNumbers) m_Value = Mathf.Round(m_Value);
            if (handleRect == null) return;
            float normalized = maxValue > minValue ? (m_Value - minValue) / (maxValue - minValue) : 0;
            handleRect.localPosition = new Vector3(normalized * GetComponent<RectTransform>().rect.width, 0, 0);
        }
    }

    public class Image : MonoBehaviour
    {
        public RectTransform rectTransform { get { return GetComponent<RectTransform>(); } }
    }
}
