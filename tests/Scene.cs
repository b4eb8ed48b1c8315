using System;
using System.IO;

using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The example's scene, built once for all tests: the scripts keep static state.
static class Scene
{
    static Scene()
    {
        App.Start();
    }

    // Passes the commands to the example as a user would and returns what it printed.
    public static string Run(params string[] commands)
    {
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

    // Runs frames until the app is connected and Idle.
    public static void Connected()
    {
        float end = UnityEngine.Time.unscaledTime + 5;
        while ((CommManager.mustReconnectHardware || CommManager.currentState != CommManager.States.Idle) && UnityEngine.Time.unscaledTime < end)
        {
            App.Frames(0);
        }
        Assert.True(USB_FTDI.instance.isConnected());
        Assert.Equal(CommManager.States.Idle, CommManager.currentState);
    }
}
