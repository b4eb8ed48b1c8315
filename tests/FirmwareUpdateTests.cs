using System.IO;

using Xunit;

public class FirmwareUpdateTests
{
    [Fact]
    public void SendsTheFileToTheProcessorInPacketsAndReconnects()
    {
        Scene.Connected();
        string path = Path.GetTempFileName();
        byte[] firmware = new byte[600];
        new System.Random(7).NextBytes(firmware);
        File.WriteAllBytes(path, firmware);

        string output = Scene.RunUntil("CommManager.currentState: Idle", "update " + path);

        Assert.Contains("42%", output);
        Assert.Contains("Processor DM-810 updated: 600 bytes at 0xA000", output);
        Assert.Equal(firmware, App.processor.Image);
        int success = output.IndexOf("MessageBox: Firmware was updated successfully!");
        Assert.InRange(success, 0, output.IndexOf("CommManager.currentState: Idle"));
        File.Delete(path);
    }

    [Fact]
    public void AnUnreadableFileShowsTheErrorAndOKReturnsToIdle()
    {
        Scene.Connected();
        try
        {
            string output = Scene.RunUntil("MessageBox: There was an error", "update " + Path.Combine(Path.GetTempPath(), "missing.bin"));

            Assert.Contains("MessageBox: There was an error while upgrading the firmware binary!", output);
            Scene.Run("ok", "wait 0");
            Assert.Equal(FWBinaryManager.UpdateState.idle, FWBinaryManager.state);
        }
        finally
        {
            USB_FTDI.instance.sendUSBData(new byte[] { 0x03, 0x25, 0x25 }, 3); // the processor leaves its bootloader
        }
    }
}
