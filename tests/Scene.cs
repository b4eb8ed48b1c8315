using System;
using System.IO;

using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The example's scene, built once for all tests: the scripts keep static state.
static class Scene
{
    /// <summary>
    /// App.Start runs once, on the first use of Scene.
    /// </summary>
    static Scene()
    {
        App.Start();
    }

    // Passes the commands to the example as a user would and returns what it printed.
    public static string Run(params string[] commands)
    {
        // Output is captured through Console. The finally puts the old writer back even when a
        // command throws.
        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            foreach (string command in commands)
            {
                App.Command(command);
            }
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    // Passes the commands, then runs frames until the output has the text, for 15 s at most.
    public static string RunUntil(string text, params string[] commands)
    {
        string output = Run(commands);
        // At most 15 extra seconds. The output is returned even without the text, so callers must
        // assert on it.
        for (int i = 0; i < 15 && !output.Contains(text); i++)
        {
            output += Run("wait 1");
        }
        return output;
    }

    // Runs frames until the app is connected and Idle.
    public static void Connected()
    {
        // Gives up after 5 s of unscaled time, and the asserts below then fail.
        float end = UnityEngine.Time.unscaledTime + 5;
        while ((CommManager.mustReconnectHardware || CommManager.currentState != CommManager.States.Idle) && UnityEngine.Time.unscaledTime < end)
        {
            App.Frames(0);
        }
        Assert.True(USB_FTDI.instance.isConnected());
        Assert.Equal(CommManager.States.Idle, CommManager.currentState);
    }
}
