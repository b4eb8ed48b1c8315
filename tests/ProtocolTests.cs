/*
 * Checks DM framing in both directions with the simulated processor, that closing clears the RTA
 * data and reconnecting finds the processor again, and that raw replies in BC127 upgrade mode set
 * the updater's flags.
 */
using FTD2XX_NET;

using Xunit;

public class ProtocolTests
{
    [Fact]
    public void SentBytesReachTheProcessorExactly()
    {
        Scene.Connected();

        // 0x12, 0x7D and 0x13 are control bytes, so the processor printing exactly these five
        // means the app escaped them; no checksum complaint means it sent their average, 231/5 =
        // 46 = 0x2E.
        string output = Scene.RunUntil("Processor DM-810 got: 05 12 7D 13 40", "send 05 12 7D 13 40");

        Assert.Contains("Processor DM-810 got: 05 12 7D 13 40", output);
        Assert.DoesNotContain("wrong checksum", output);
    }

    [Fact]
    public void ReceivedFramesAreUnescapedAndThoseWithAWrongChecksumDropped()
    {
        Scene.Connected();
        // WaitingForHWAlive turns Idle only once a good frame is handled, so the state shows
        // whether a frame got through.
        CommManager.currentState = CommManager.States.WaitingForHWAlive;

        // Data 0x33 with checksum 0x34 instead of its average 0x33, so this frame must be dropped.
        App.processor.Write(0x12, 0x33, 0x34, 0x13);
        Scene.Run("wait 0.5");
        Assert.Equal(CommManager.States.WaitingForHWAlive, CommManager.currentState);

        // All three data bytes go out escaped, with checksum (18+125+19)/3 = 54 = 0x36.
        App.processor.Write(SimulatedProcessor.Frame(0x12, 0x7D, 0x13));
        Scene.Run("wait 0.5");
        Assert.Equal(CommManager.States.Idle, CommManager.currentState);
    }

    [Fact]
    public void CloseClearsTheRTAsAndReconnectFindsTheProcessorAgain()
    {
        Scene.Connected();
        Persister.instance.inputRTA.rtaData[3] = 5;
        Persister.instance.outputRTA.rtaData[29] = 7;

        Scene.Run("close", "wait 0.2");

        Assert.False(USB_FTDI.instance.isConnected());
        Assert.All(Persister.instance.inputRTA.rtaData, value => Assert.Equal(0, value));
        Assert.All(Persister.instance.outputRTA.rtaData, value => Assert.Equal(0, value));

        // After reconnect the processor gets the reset command again.
        Assert.Contains("Processor DM-810 got: 01", Scene.RunUntil("Processor DM-810 got: 01", "reconnect"));
        Scene.Connected();
    }

    [Fact]
    public void BC127RepliesSetTheUpdaterFlags()
    {
        Scene.Connected();
        CommManager.BC127UpgradeMode = true;
        CommManager.mustCheckCommTimeOut = true;
        try
        {
            // In upgrade mode the read coroutine is expected to have stopped, so finally restarts
            // it with startCoroutine.
            Scene.Run("wait 0.5");
            Assert.False(USB_FTDI.instance._readSerialDataCoroutingIsRunning);

            // Raw bytes with no DM framing.
            App.processor.Write(0x0E, 0x14, 0x0F, 0x11);
            Scene.Run("wait 1");

            Assert.True(BC127UpdaterManager.receivedDFUPacketAck);
            Assert.True(BC127UpdaterManager.receivedDFUPacketRequest);
            Assert.True(BC127UpdaterManager.receivedNak);
            Assert.True(BC127UpdaterManager.receivedDFUModeAck);
            Assert.Equal(1023, BC127UpdaterManager.dfuPacketsSize);
            Assert.False(CommManager.mustCheckCommTimeOut);
        }
        finally
        {
            // Clears every flag the test set or expects, so later tests start from normal mode.
            CommManager.BC127UpgradeMode = false;
            BC127UpdaterManager.receivedDFUPacketAck = BC127UpdaterManager.receivedDFUPacketRequest = false;
            BC127UpdaterManager.receivedNak = BC127UpdaterManager.receivedDFUModeAck = false;
            BC127UpdaterManager.dfuPacketsSize = 0;
            USB_FTDI.instance.startCoroutine();
        }
    }
}
