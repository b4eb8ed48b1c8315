// The start: plugs in a simulated DM processor, builds the scene as the Unity editor would have it,
// runs frames and passes on what a user does, one command a line from standard input.
using System;
using System.Globalization;
using System.Threading;

using FTD2XX_NET;

using UnityEngine;

public static class App
{
    public static SimulatedProcessor processor;
    static CommManager.States state = CommManager.currentState;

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
        if (SystemInfo.processorType.IndexOf("ARM", StringComparison.OrdinalIgnoreCase) < 0)
        {
            PlayerPrefs.SetString("FTDIDriverInstalledVersion", "2.12.36"); // as the FTDI driver's installer does
        }

        new GameObject("USB_FTDI").AddComponent<USB_FTDI>();
    }

    public static void Command(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (words.Length == 0 ? "" : words[0])
        {
            case "":
                break;
            case "wait":
                Frames(float.Parse(words[1], CultureInfo.InvariantCulture));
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
            if (CommManager.currentState != state)
            {
                state = CommManager.currentState;
                Console.WriteLine("CommManager.currentState: " + state);
            }
            Thread.Sleep(16);
        } while (Time.unscaledTime < end);
    }
}
