/*
 * Checks that the app finds the simulated DM-810 processor, sends it a reset and turns Idle on its
 * answer, and that detection passes over devices with another description or serial number and,
 * with an Intel processor type, waits for a stored FTDI driver version. Both tests start from
 * Scene.Connected, and the second puts the plugged list and settings back, since all tests share
 * one scene and its static state.
 */
using FTD2XX_NET;

using UnityEngine;

using Xunit;

public class ConnectTests
{
    [Fact]
    public void FindsTheProcessorSendsResetAndReachesIdleOnItsAnswer()
    {
        Scene.Connected();
        USB_FTDI.instance.reconnectHardware(true);

        string output = Scene.Run("wait 0.5");

        // "got: 01" means a frame carrying the single reset command byte 0x01 passed the
        // processor's checksum; the processor answers with a frame of that same byte, which turns
        // WaitingForHWAlive into Idle.
        Assert.Contains("Processor DM-810 got: 01", output);
        Assert.True(USB_FTDI.instance.wasDetected());
        Assert.Equal("DE0001", Persister.instance.HWSerialNumber);
        Assert.Equal(CommManager.States.Idle, CommManager.currentState);

        var idleFrames = System.Diagnostics.Stopwatch.StartNew();
        // Ten frames with no bytes coming in must take under a second in all.
        for (int i = 0; i < 10; i++)
        {
            App.Frames(0);
        }
        Assert.InRange(idleFrames.ElapsedMilliseconds, 0, 1000); // frames don't wait for bytes that don't come
    }

    [Fact]
    public void PassesOverOtherDevicesAndNeedsTheDriverOffArm()
    {
        Scene.Connected();
        string processorType = SystemInfo.processorType;
        string driverVersion = PlayerPrefs.GetString("FTDIDriverInstalledVersion");
        // Only the two odd devices stay plugged: one with another description, one with a serial
        // number of another form, and neither may be detected.
        SimulatedProcessor.plugged.Remove(App.processor);
        var notDMDescription = new SimulatedProcessor("DE0002", "FT232R USB UART", "COM5");
        var notDMSerialNumber = new SimulatedProcessor("FT0003", "DM-810", "COM6");
        try
        {
            USB_FTDI.instance.reconnectHardware(true);
            App.Frames(0);
            Assert.False(USB_FTDI.instance.wasDetected());

            SimulatedProcessor.plugged.Clear();
            SimulatedProcessor.plugged.Add(App.processor);
            // With an Intel processor type and no stored driver version the processor stays
            // undetected; storing a version then lets the next frame find it.
            SystemInfo.processorType = "Intel(R) Core(TM) i7";
            PlayerPrefs.SetString("FTDIDriverInstalledVersion", "");
            App.Frames(0);
            Assert.False(USB_FTDI.instance.wasDetected());

            PlayerPrefs.SetString("FTDIDriverInstalledVersion", "2.12.36");
            App.Frames(0);
            Assert.True(USB_FTDI.instance.wasDetected());
        }
        finally
        {
            // Restores the single plugged processor and the settings and reconnects, even after a
            // failed assert, so later tests meet the scene as Connected leaves it.
            SimulatedProcessor.plugged.Clear();
            SimulatedProcessor.plugged.Add(App.processor);
            SystemInfo.processorType = processorType;
            PlayerPrefs.SetString("FTDIDriverInstalledVersion", driverVersion);
            Scene.Connected();
        }
    }
}
