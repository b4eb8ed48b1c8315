// The start: plugs in a simulated DM processor, builds the scene as the Unity editor would have it,
// runs frames and passes on what a user does, one command a line from standard input.
using System;
using System.Globalization;
using System.Linq;
using System.Threading;

using FTD2XX_NET;

using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Holds the scene built by Start and the last state, connection and message that Frames printed,
/// so each frame prints only what changed.
/// </summary>
public static class App
{
    public static SimulatedProcessor processor;
    public static DualSliderController dualSlider;
    static CommManager.States state = CommManager.currentState;
    static bool connected;
    static string shownMessage;

    public static void Main()
    {
        Start();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            Command(line);
        }
    }

    public static void Start()
    {
        processor = new SimulatedProcessor("DE0001", "DM-810", "COM7");
        // The key is set only when the processor type has no "ARM" in it in any case, so on an
        // Arm64 process it stays unset.
        if (SystemInfo.processorType.IndexOf("ARM", StringComparison.OrdinalIgnoreCase) < 0)
        {
            PlayerPrefs.SetString("FTDIDriverInstalledVersion", "2.12.36"); // as the FTDI driver's installer does
        }

        new GameObject("USB_FTDI").AddComponent<USB_FTDI>();

        GameObject messageBoxPrefab = new GameObject("MessageBox");
        // The prefab stays inactive so FindObjectOfType, which skips inactive objects, finds only
        // message boxes that are shown and never the prefab itself.
        messageBoxPrefab.SetActive(false);
        new GameObject("FWBinaryManager").AddComponent<FWBinaryManager>().messageBoxPrefab = messageBoxPrefab.AddComponent<MessageBox>();

        RectTransform bar = Rect("DualSlider", null, 200);
        dualSlider = bar.gameObject.AddComponent<DualSliderController>();
        dualSlider.minSlider = Rect("MinSlider", bar, 200).gameObject.AddComponent<MinimumSlider>();
        dualSlider.maxSlider = Rect("MaxSlider", bar, 200).gameObject.AddComponent<MaximumSlider>();
        dualSlider.minSlider.handleRect = Rect("MinHandle", dualSlider.minSlider.transform, 20);
        dualSlider.maxSlider.handleRect = Rect("MaxHandle", dualSlider.maxSlider.transform, 20);
        dualSlider.minHandler = dualSlider.minSlider.handleRect;
        dualSlider.maxHandler = dualSlider.maxSlider.handleRect;
        dualSlider.fill = Rect("Fill", bar, 200).gameObject.AddComponent<Image>();
        dualSlider.minSlider.other = dualSlider.maxSlider;
        dualSlider.maxSlider.other = dualSlider.minSlider;
        // Both sliders range over 0 to 100 before any value is set; a slider's maximum otherwise
        // starts at 1, so "min 40" would clamp to 1.
        dualSlider.minSlider.maxValue = dualSlider.maxSlider.maxValue = 100;
        dualSlider.minValue = 0;
        dualSlider.maxValue = 100;
        dualSlider.wholeNumbers = true;
        dualSlider.autoInit = true;
        // One frame runs so the new components on active objects get Start and a first Update
        // before any command is read.
        Frames(0);
    }

    static RectTransform Rect(string name, Transform parent, float width)
    {
        // The RectTransform replaces the plain Transform the GameObject constructor added, so
        // transform and GetComponent<RectTransform> give the same object.
        RectTransform rect = new GameObject(name).AddComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.sizeDelta = new Vector2(width, 20);
        return rect;
    }

    public static void Command(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (words.Length == 0 ? "" : words[0])
        {
            case "":
                break;
            case "wait":
                // The seconds are parsed with the invariant culture, so "0.5" works in any locale;
                // "wait 2" runs about 120 frames.
                Frames(float.Parse(words[1], CultureInfo.InvariantCulture));
                break;
            case "min":
            case "max":
                Slider slider = words[0] == "min" ? dualSlider.minSlider : dualSlider.maxSlider;
                slider.value = float.Parse(words[1], CultureInfo.InvariantCulture);
                // One frame lets the dual slider react to the new value before the values and the
                // fill are printed.
                Frames(0);
                RectTransform fill = dualSlider.fill.rectTransform;
                Console.WriteLine("min " + dualSlider.minSlider.value + ", max " + dualSlider.maxSlider.value +
                                  ", fill width " + fill.sizeDelta.x + " at x " + fill.position.x);
                break;
            case "update": // as the app's menu does
                // Only sets the static fields; nothing acts on them until a later wait or slider
                // command runs frames.
                FWBinaryManager.firmwarePath = words[1];
                FWBinaryManager.state = FWBinaryManager.UpdateState.sendUpdateCmd;
                break;
            case "ok":
                // Clicks the left button of the first shown message box; with none shown nothing
                // happens.
                UnityEngine.Object.FindObjectOfType<MessageBox>()?.OnLeftButtonClick();
                break;
            case "send":
                // Each word is one hexadecimal byte: "send 0A ff" sends { 0x0A, 0xFF }, and "send"
                // alone sends an empty array.
                CommManager.sendDataToHardware(words.Skip(1).Select(hex => Convert.ToByte(hex, 16)).ToArray());
                break;
            case "close":
                USB_FTDI.instance.closeHWConnection();
                break;
            case "reconnect":
                USB_FTDI.instance.reconnectHardware(true);
                break;
            default:
                Console.WriteLine("Unknown command: " + line);
                break;
        }
    }

    // Runs frames, about 60 a second, for that long (at least one).
    public static void Frames(float seconds)
    {
        float end = Time.unscaledTime + seconds;
        do
        {
            MonoBehaviour.RunFrame();
            // Prints only when the state or the connection differs from what was last printed.
            if (CommManager.currentState != state || USB_FTDI.instance.isConnected() != connected)
            {
                state = CommManager.currentState;
                connected = USB_FTDI.instance.isConnected();
                Console.WriteLine("CommManager.currentState: " + state + ", connected: " + connected);
            }
            string message = UnityEngine.Object.FindObjectOfType<MessageBox>()?.message; // while shown
            // The assignment records each change, but only a new non-null message prints; when the
            // box hides, shownMessage turns null silently, so the same message shown again prints
            // again.
            if (message != shownMessage && (shownMessage = message) != null)
            {
                Console.WriteLine("MessageBox: " + message);
            }
            Thread.Sleep(16);
        } while (Time.unscaledTime < end);
    }
}
