/*
 * Drives a firmware upload over the serial link as a per-frame state machine held in the public
 * static state field. Nothing in this class leaves idle on its own, so a run starts only when
 * state is set to sendUpdateCmd. A run asks the device to enter update mode, waits one second,
 * opens the file at firmwarePath and pings up to four times. It then sends a download command
 * carrying the image size, streams the image in chunks of up to 252 bytes and ends with a reset
 * command. Each send waits for one ack or nak byte, which USB_FTDI stores in the static
 * receivedAck and receivedNak flags and getAckState and getNakState consume. Timeouts, naks and a
 * failed open lead to gotErrors, whose OK button returns to idle and restarts the serial reader
 * coroutine.
 */
using UnityEngine;

using System.IO;

public class FWBinaryManager : MonoBehaviour
{
    /// <summary>
    /// Single-byte device replies; USB_FTDI compares each received byte with these while
    /// CommManager.firmwareUpgradeMode is on.
    /// </summary>
    public enum RxOpCodes
    {
        ack = 0xCC,
        nak = 0x33
    }

    /// <summary>
    /// Command codes sent as the third byte of each outgoing frame, after a length byte and a
    /// checksum byte.
    /// </summary>
    public enum TxOpCodes
    {
        ping = 0x20,          // 32
        download = 0x21,      // 33
        send_data = 0x24,     // 36
        reset = 0x25,         // 37
    }

    /// <summary>
    /// Read by openFirmwareBinary; if it is empty while no file is open, the pingDevice step goes
    /// to gotErrors.
    /// </summary>
    [HideInInspector]
    public static string firmwarePath = "";

    /// <summary>
    /// Set by USB_FTDI when the matching byte arrives and cleared by getAckState or getNakState, so
    /// each reply is consumed only once.
    /// </summary>
    [HideInInspector]
    public static bool receivedAck = false;
    public static bool receivedNak = false;

    /// <summary>
    /// A successful run passes through these in numeric order from sendUpdateCmd to
    /// reconnectToProcessor, with sendBinary and waitingForAck_3 repeating once per chunk;
    /// gotErrors is reached from the waiting states or a failed open.
    /// </summary>
    public enum UpdateState
    {
        idle = 0,
        sendUpdateCmd = 1,
        waitingTimeout = 2,
        pingDevice = 3,
        waitingForAck_1 = 4,
        sendDownloadCmd = 5,
        waitingForAck_2 = 6,
        sendBinary = 7,
        waitingForAck_3 = 8,
        finishedFWUpdate = 9,
        waitingForAck_4 = 10,
        reconnectToProcessor = 11,
        gotErrors = 12,
    }

    public MessageBox messageBoxPrefab;
    /// <summary>
    /// Created in Start and reused for the progress, success and error messages.
    /// </summary>
    MessageBox genericMessageBox;

    public static UpdateState state = UpdateState.idle;

    /// <summary>
    /// A value of zero tells sendFWBinary that the next chunk is the first one, so it loads the
    /// remaining count from the stream length.
    /// </summary>
    int firmwareBinaryReadPtr = 0;
    int firmwareBinaryRemainingBytes = 0;
    /// <summary>
    /// Set by sendDownloadCmd and used as the denominator of the progress percentage.
    /// </summary>
    int firmwareBinarySize = 0;
    BinaryReader firmwareBinary = null;

    /// <summary>
    /// Seconds left in the current wait; each send step sets it and the waiting states count it
    /// down by Time.deltaTime.
    /// </summary>
    private float genericTimeout;
    /// <summary>
    /// Counted down only in the idle state; once it reaches zero the message box is hidden.
    /// </summary>
    private float showMessageBoxTimeout;
    private byte pingRetries;

    private void Start()
    {
        // Passing false to SetParent keeps the prefab's local layout instead of preserving its
        // world position.
        genericMessageBox = Instantiate(messageBoxPrefab);
        genericMessageBox.gameObject.transform.SetParent(
            this.transform.root, false);
    }

    // Update is called once per frame
    void Update()
    {
        switch (state)
        {
            case UpdateState.idle:
                // After the success message this gives 8 seconds before hiding; once it is at
                // zero, Hide is called on every idle frame.
                if (showMessageBoxTimeout > 0)
                {
                    showMessageBoxTimeout -= Time.deltaTime;
                }
                else
                {
                    genericMessageBox.Hide();
                }
                break;

            case UpdateState.sendUpdateCmd:
                {
                    Debug.Log("Entered sendUpdateCmd...");

                    CommManager.currentState = CommManager.States.Idle; //Set the CommManager machine state to IDLE
                    CommManager.mustCheckCommTimeOut = false; //Omit CommManager firmware messages timeto out error

                    //FTDI serial messaging -> next Update() each state will happen according to the receiving
                    //of ACK or NAK from the RS232 channel

                    sendUpdateFirmwareToMCU();

                    // Retries are reset here so each run gets the full set of pings, and the
                    // one-second wait separates the update-mode request from the first ping.
                    pingRetries = 0;
                    genericTimeout = 1.0f;
                    state = UpdateState.waitingTimeout;
                }
                break;

            case UpdateState.waitingTimeout:
                {
                    if (genericTimeout < 0)
                    {
                        state = UpdateState.pingDevice;
                    }
                    else
                    {
                        genericTimeout -= Time.deltaTime;
                    }
                }
                break;

            case UpdateState.pingDevice:
                Debug.Log("Entered pingDevice...");
                // On a retry the file is already open, so openFirmwareBinary returns false and the
                // null test keeps the step going. Turning on firmwareUpgradeMode makes USB_FTDI
                // read single reply bytes and ends its frame reader coroutine, and the port
                // buffers are discarded before each ping.
                if (openFirmwareBinary() || (firmwareBinary != null))
                {
                    Debug.Log("UpdateState.pingDevice: firmware file opened successfully!");
                    CommManager.firmwareUpgradeMode = true;

                    USB_FTDI.instance.flushFIFOs();
                    pingDevice();

                    genericTimeout = 0.5f;
                    state = UpdateState.waitingForAck_1;
                }
                else
                {
                    Debug.LogError("UpdateState.pingDevice: firmware file was not properly opened.");

                    state = UpdateState.gotErrors;
                }
                break;

            case UpdateState.waitingForAck_1:
                {
                    // A nak before the fourth ping is ignored and the wait continues until the 0.5
                    // s runs out, which pings again. pingRetries goes 0, 1, 2, 3, so at most four
                    // pings are sent before gotErrors.
                    if (genericTimeout > 0f)
                    {
                        genericTimeout -= Time.deltaTime;

                        if (getAckState())
                        {
                            state = UpdateState.sendDownloadCmd;
                        }
                        else if (getNakState() && pingRetries >= 3)
                        {
                            state = UpdateState.gotErrors;
                        }

                    }
                    else if (pingRetries >= 3)
                    {
                        state = UpdateState.gotErrors;
                    }
                    else
                    {
                        pingRetries += 1;
                        state = UpdateState.pingDevice;
                    }
                }
                break;

            case UpdateState.sendDownloadCmd:
                Debug.Log("Entered sendDownloadCmd...");
                sendDownloadCmd();
                genericTimeout = 5.0f;
                state = UpdateState.waitingForAck_2;
                break;

            case UpdateState.waitingForAck_2:
                // The reply is checked before the 5 s countdown, so an ack that arrives on the
                // frame the time runs out still counts.
                if (getAckState())
                {
                    state = UpdateState.sendBinary;
                }
                else if (getNakState())
                {
                    state = UpdateState.gotErrors;
                }
                else if (genericTimeout > 0f)
                {
                    genericTimeout -= Time.deltaTime;
                }
                else
                {
                    state = UpdateState.gotErrors;
                }
                break;

            case UpdateState.sendBinary:
                Debug.Log("Entered sendBinary...");
                sendFWBinary();
                genericTimeout = 5.0f;
                state = UpdateState.waitingForAck_3;
                break;

            case UpdateState.waitingForAck_3:
                if (getAckState())
                {
                    // The cast to float avoids integer division; for example, size 1000 with 496
                    // bytes left after two 252-byte chunks gives (1000-496)/1000*100 = 50.4, shown
                    // as "50%".
                    float percentage = (float)(firmwareBinarySize - firmwareBinaryRemainingBytes) / firmwareBinarySize * 100.0f;

                    genericMessageBox.Show(JsonController.GetText(TextID.wait_firmware_upgraded, "Please wait while firmware is upgraded...\n\n") +
                                            percentage.ToString("0") + "%","","");

                    // Each ack triggers the next chunk; after the chunk that empties the file the
                    // remaining count is 0 and the reset command follows.
                    if (firmwareBinaryRemainingBytes > 0)
                    {
                        state = UpdateState.sendBinary;
                    }
                    else
                    {
                        state = UpdateState.finishedFWUpdate;
                    }
                }
                else if (getNakState())
                {
                    state = UpdateState.gotErrors;
                }
                else if (genericTimeout > 0f)
                {
                    genericTimeout -= Time.deltaTime;
                }
                else
                {
                    state = UpdateState.gotErrors;
                }
                break;

            case UpdateState.finishedFWUpdate:
                Debug.Log("Entered finishedFWUpdate...");
                sendResetCmd();
                genericTimeout = 5.0f;
                state = UpdateState.waitingForAck_4;
                break;

            case UpdateState.waitingForAck_4:
                // The file is closed on the first frame of this state, whatever the reply turns
                // out to be.
                if (firmwareBinary != null)
                {
                    firmwareBinary.Close();
                    firmwareBinary = null;
                }

                if (getAckState())
                {
                    genericMessageBox.Show(JsonController.GetText(TextID.firmware_updated_successfully, "Firmware was updated successfully!\n\n" +
                                "Please wait while device is reconnected...\n\n" + "If nothing happens after several " +
                                "seconds, please close and re-open the app and reboot the processor."),"","");
                    showMessageBoxTimeout = 8;

                    state = UpdateState.reconnectToProcessor;
                }
                else if (getNakState())
                {
                    // gotErrors shows the same box again on the following frames and attaches the
                    // OK callback to it.
                    genericMessageBox.Show(JsonController.GetText(TextID.error_upgrading_firmware, "There was an error while upgrading the firmware binary!"),
                                JsonController.GetText(TextID.ok, "OK"), "");
                    state = UpdateState.gotErrors;
                }
                else if (genericTimeout > 0f)
                {
                    genericTimeout -= Time.deltaTime;
                }
                else
                {
                    state = UpdateState.gotErrors;
                }
                break;

            case UpdateState.reconnectToProcessor:
                CommManager.firmwareUpgradeMode = false;
                CommManager.mustReconnectHardware = true;
                // Stores a flag under this key and writes the preferences to disk right away.
                PlayerPrefs.SetInt("recallSiteFileSavedBeforeFWupdate", 1);
                PlayerPrefs.Save();
                // Hands the link back to CommManager and restarts the frame reader coroutine,
                // which ended when upgrade mode was turned on.
                CommManager.currentState = CommManager.States.WaitingForHWAlive;

                state = UpdateState.idle;
                USB_FTDI.instance.startCoroutine();
                break;

            // The state does not change here, so the box and its callback are set again on every
            // frame until OK is pressed.
            case UpdateState.gotErrors:
                Debug.Log("WARNING!!! Entered gotErrors...");
                if (firmwareBinary != null)
                {
                    firmwareBinary.Close();
                    firmwareBinary = null;
                }

                genericMessageBox.Show(JsonController.GetText(TextID.error_upgrading_firmware, "There was an error while upgrading the firmware binary!"),
                                    JsonController.GetText(TextID.ok, "OK"), "");
                
                genericMessageBox.setLeftBtnDelegate(MessageErrorOKButtonCallbak);
                break;

            default:
                break;
        }
    }

    /// <summary>
    /// Detaches itself, leaves upgrade mode, returns to idle and restarts the serial reader so
    /// normal messaging resumes.
    /// </summary>
    private void MessageErrorOKButtonCallbak()
    {
        genericMessageBox.setLeftBtnDelegate(null);
        CommManager.firmwareUpgradeMode = false;
        state = UpdateState.idle;
        USB_FTDI.instance.startCoroutine();
    }

    /// <summary>
    /// Returns -1 when no file is open.
    /// </summary>
    int getFirmwareImageSize()
    {
        if (firmwareBinary != null)
        {
            return (int)firmwareBinary.BaseStream.Length;
        }

        return -1;
    }

    /// <summary>
    /// Returns true only for a fresh open. It returns false when a file is already open, when the
    /// path is empty, or when opening throws (the exception is logged). The read counters are reset
    /// so the first sendFWBinary starts from the stream length.
    /// </summary>
    bool openFirmwareBinary()
    {
        try
        {
            if ((firmwareBinary == null) && !string.IsNullOrEmpty(firmwarePath))
            {
                Debug.Log("openFirmwareBinary() >> firmwarePath: " + firmwarePath);

                firmwareBinary = new BinaryReader(File.OpenRead(firmwarePath));
                Debug.Log("openFirmwareBinary() >> firmwareBinary = " + firmwareBinary);

                firmwareBinaryReadPtr = 0;
                firmwareBinaryRemainingBytes = 0;

                return true;
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError("Exception @ openFirmwareBinary(): " + e.Message);

        }
        return false;
    }

    /// <summary>
    /// Each frame is 255 bytes: byte 0 is payload+3, byte 1 is the low byte of the opcode plus all
    /// payload bytes, byte 2 is the opcode, and the payload follows. The whole array is written
    /// even when the last chunk is shorter, so the trailing bytes stay zero; a 100-byte chunk gives
    /// byte 0 = 103.
    /// </summary>
    public void sendFWBinary()
    {
        int checksum = (int)TxOpCodes.send_data;
        int fwPacketSize = 0;
        byte[] fwPacket = new byte[255];

        if (firmwareBinary != null)
        {
            //Copy next image chunk
            if (firmwareBinaryReadPtr == 0)
            {
                // Runs only on the first chunk of a file, when nothing has been read yet.
                firmwareBinaryRemainingBytes = (int)firmwareBinary.BaseStream.Length;
            }

            // 252 is the 255-byte frame minus the 3 header bytes.
            if (firmwareBinaryRemainingBytes >= 252)
            {
                for (int fwPacketIdx = 3; fwPacketIdx < 255; fwPacketIdx++)
                {
                    byte value = firmwareBinary.ReadByte();

                    checksum = checksum + value;
                    fwPacket[fwPacketIdx] = value;
                    fwPacketSize = fwPacketSize + 1;

                    firmwareBinaryReadPtr++;
                    firmwareBinaryRemainingBytes--;
                }
            }
            else
            {
                // Copies the final partial chunk; the remaining count is set to zero after the
                // loop instead of being decremented per byte.
                for (int fwPacketIdx = 3; fwPacketIdx < (3 + firmwareBinaryRemainingBytes); fwPacketIdx++)
                {
                    byte value = firmwareBinary.ReadByte();

                    checksum = checksum + value;
                    fwPacket[fwPacketIdx] = value;
                    fwPacketSize = fwPacketSize + 1;

                    firmwareBinaryReadPtr++;
                }

                firmwareBinaryRemainingBytes = 0;
            }
        }

        // With no open file the payload is empty and the header reads 3, opcode, opcode.
        fwPacket[0] = (byte)(fwPacketSize + 3);
        fwPacket[1] = (byte)(checksum & 0xFF);
        fwPacket[2] = (byte)(TxOpCodes.send_data);

        USB_FTDI.instance.sendUSBData(fwPacket, fwPacket.Length);
    }

    void pingDevice()
    {
        // Frame of length 3 whose checksum equals the opcode, since the opcode is the only byte
        // summed.
        byte[] commandBuf = { 0x03, (byte)TxOpCodes.ping, (byte)TxOpCodes.ping };
        USB_FTDI.instance.sendUSBData(commandBuf, commandBuf.Length);
    }

    void sendDownloadCmd()
    {
        // The address and the image size each go out as four big-endian bytes, and the checksum is
        // the low byte of the opcode plus all eight bytes. For example, size 1000 (00 00 03 E8):
        // 33 + 0xA0 + 3 + 0xE8 = 428, and 428 & 0xFF = 0xAC.
        int firmwareMemAddr = 0xA000;

        firmwareBinarySize = getFirmwareImageSize();

        int checksum = (int)TxOpCodes.download;
        checksum = checksum + ((firmwareMemAddr >> 24) & 0xFF);
        checksum = checksum + ((firmwareMemAddr >> 16) & 0xFF);
        checksum = checksum + ((firmwareMemAddr >> 8) & 0xFF);
        checksum = checksum + ((firmwareMemAddr >> 0) & 0xFF);
        checksum = checksum + ((firmwareBinarySize >> 24) & 0xFF);
        checksum = checksum + ((firmwareBinarySize >> 16) & 0xFF);
        checksum = checksum + ((firmwareBinarySize >> 8) & 0xFF);
        checksum = checksum + ((firmwareBinarySize >> 0) & 0xFF);
        checksum = checksum & 0xFF;

        // The leading 0x0B is the frame length: 3 header bytes plus 8 argument bytes.
        byte[] commandBuf = { 0x0B, (byte)checksum, (byte)TxOpCodes.download,
                            (byte)((firmwareMemAddr>>24) & 0xFF), (byte)((firmwareMemAddr>>16) & 0xFF), (byte)((firmwareMemAddr>>8) & 0xFF),
                            (byte)((firmwareMemAddr>>0) & 0xFF), (byte)((firmwareBinarySize>>24) & 0xFF), (byte)((firmwareBinarySize>>16) & 0xFF),
                            (byte)((firmwareBinarySize>>8) & 0xFF), (byte)((firmwareBinarySize>>0) & 0xFF)};

        USB_FTDI.instance.sendUSBData(commandBuf, commandBuf.Length);
    }

    void sendResetCmd()
    {
        // Same three-byte layout as the ping, with the reset code as both checksum and opcode.
        byte[] commandBuf = { 0x03, (byte)TxOpCodes.reset, (byte)TxOpCodes.reset };
        USB_FTDI.instance.sendUSBData(commandBuf, commandBuf.Length);
    }

    void sendUpdateFirmwareToMCU()
    {
        // Sent through CommManager, not as a raw sendUSBData frame like the other commands.
        byte[] data = new byte[] { 0x1F };

        CommManager.sendDataToHardware(data);
    }

    /// <summary>
    /// Test-and-clear: returns true once per received ack, then false until USB_FTDI sets the flag
    /// again.
    /// </summary>
    bool getAckState()
    {
        if (receivedAck)
        {
            receivedAck = false;
            return true;
        }

        return false;
    }

    bool getNakState()
    {
        if (receivedNak)
        {
            Debug.Log("getNakState() WARNING!!! receivedNak = true!");

            receivedNak = false;
            return true;
        }

        return false;
    }
}
