/*
 * Runs firmware updates against the simulated processor: a full 600-byte transfer, a processor
 * that ignores everything, one that stops answering mid-transfer, and a missing file. The
 * bootloader answers each packet with 0xCC or 0x33, and the tests expect the app to reach
 * gotErrors when answers stop. LeaveBootloader sends a reset packet so the processor is not left
 * in its bootloader for later tests.
 */
using System.IO;

using UnityEngine;

using Xunit;

public class FirmwareUpdateTests
{
    [Fact]
    public void SendsTheFileToTheProcessorInPacketsAndReconnects()
    {
        Scene.Connected();
        string path = Path.GetTempFileName();
        byte[] firmware = new byte[600];
        // A fixed seed gives the same bytes each run, compared byte for byte with what the
        // bootloader stored.
        new System.Random(7).NextBytes(firmware);
        File.WriteAllBytes(path, firmware);

        string output = Scene.RunUntil("CommManager.currentState: Idle", "update " + path);

        Assert.Contains("42%", output);
        // 0xA000 is the address the app sent in the download command, read big-endian from its
        // first four data bytes.
        Assert.Contains("Processor DM-810 updated: 600 bytes at 0xA000", output);
        Assert.Equal(firmware, App.processor.Image);
        // The success message must be printed before the line reporting Idle.
        int success = output.IndexOf("MessageBox: Firmware was updated successfully!");
        Assert.InRange(success, 0, output.IndexOf("CommManager.currentState: Idle"));
        File.Delete(path);
    }

    [Fact]
    public void AProcessorThatNeverAnswersEndsInTheErrorAndTheNextUpdateSendsItsOwnFile()
    {
        Scene.Connected();
        string first = Path.GetTempFileName(), second = Path.GetTempFileName();
        File.WriteAllBytes(first, new byte[300]);
        byte[] firmware = new byte[600];
        new System.Random(8).NextBytes(firmware);
        // The second file differs from the first in size and content, so matching Image shows the
        // next update sent the second file and nothing left from the first.
        File.WriteAllBytes(second, firmware);
        // Hung makes the processor read and drop every byte, so even the frame that would start
        // its bootloader gets no answer.
        App.processor.Hung = true;
        try
        {
            Scene.RunUntil("Entered gotErrors", "update " + first);
            Assert.StartsWith("There was an error", Object.FindObjectOfType<MessageBox>().message);
        }
        finally
        {
            // Reset in finally so later tests meet a live processor even if the assert fails.
            App.processor.Hung = false;
        }
        Scene.Run("ok", "reconnect");
        Scene.Connected(); // the DM link is back

        Scene.RunUntil("CommManager.currentState: Idle", "update " + second);
        Assert.Equal(firmware, App.processor.Image);
        File.Delete(first);
        File.Delete(second);
    }

    [Fact]
    public void AProcessorThatStopsAnsweringDataEndsInTheError()
    {
        Scene.Connected();
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, new byte[600]);
        Scene.Run("update " + path);
        try
        {
            // At most 300 frames, until the app is sending data, so the hang falls mid-transfer
            // after the bootloader accepted the download.
            for (int i = 0; i < 300 && FWBinaryManager.state != FWBinaryManager.UpdateState.sendBinary; i++)
            {
                App.Frames(0);
            }
            App.processor.Hung = true;

            Scene.RunUntil("Entered gotErrors");
            Assert.StartsWith("There was an error", Object.FindObjectOfType<MessageBox>().message);
        }
        finally
        {
            App.processor.Hung = false;
            LeaveBootloader();
            Scene.Run("ok", "wait 0.2");
            File.Delete(path);
        }
    }

    [Fact]
    public void AnUnreadableFileShowsTheErrorAndOKReturnsToIdle()
    {
        Scene.Connected();
        try
        {
            Scene.RunUntil("Entered gotErrors", "update " + Path.Combine(Path.GetTempPath(), "missing.bin"));

            Assert.Equal("There was an error while upgrading the firmware binary!", Object.FindObjectOfType<MessageBox>().message);
            Scene.Run("ok", "wait 0");
            Assert.Equal(FWBinaryManager.UpdateState.idle, FWBinaryManager.state);
        }
        finally
        {
            LeaveBootloader();
        }
    }

    /// <summary>
    /// A packet of size 3, checksum and command; with no data the checksum is the command byte
    /// itself, as ReceiveBootloader computes it.
    /// </summary>
    static void LeaveBootloader()
    {
        byte reset = (byte)FWBinaryManager.TxOpCodes.reset;
        USB_FTDI.instance.sendUSBData(new byte[] { 0x03, reset, reset }, 3); // the processor leaves its bootloader
    }
}
