/*
 * Owns the serial link to an FTDI-based device: it finds the device, opens its COM port, frames
 * outgoing messages and decodes incoming ones. One instance is kept across scenes and reached
 * through the static instance property. While both CommManager.mustReconnectHardware and
 * HeaderPanel.mustLookForHardware are set, Update calls lookForHardware. That method picks a
 * matching device through the FTDI driver, opens its port at 115200 baud, starts the reader
 * coroutine and sends a reset. ReadSerialDataCoroutine parses framed messages every 10 ms and
 * stops when a firmware or BC127 upgrade mode begins. In those modes Update instead reads single
 * reply bytes and sets the flags of FWBinaryManager or BC127UpdaterManager.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Linq;

using FTD2XX_NET;

using UnityEngine;

using System.IO.Ports;


// ~ for Windows DLL 
using System;
using System.Runtime.CompilerServices;

public class USB_FTDI : MonoBehaviour
{
    //Declare all variables
    private static USB_FTDI _instance;// Declare the USB_FTDI Instance

    /// <summary>
    /// The start and end bytes mark frame boundaries, and the escape byte makes the next byte
    /// literal data; sending and receiving both use them.
    /// </summary>
    private enum commScapeChars
    {
        startByte = 0x12,
        endByte = 0x13,
        escByte = 0x7D
    };

    public static USB_FTDI instance
    {
        get
        {
            return _instance;
        }
    }

    /// <summary>
    /// Destroy(this) removes only the duplicate component, so its GameObject remains.
    /// </summary>
    private void Awake()
    {
        if (_instance == null) // If no instance is available, add this script
        {
            _instance = this;
            
            //Child objects (any object attached to this one instantiates with the same name as the prefab)
            //will prevent DontDestroyOnLoad Function
            DontDestroyOnLoad(gameObject);//it won't destroy between scenes. It will be persistent
        }
        else // Else there's already another instance of this script running so kill this particular instance
        {
            Destroy(this);//deletes the USB_FTDI.cs script
        }
    }

    /// <summary>
    /// Static and created once in lookForHardware. Update, the send methods, flushFIFOs and
    /// closeHWConnection dereference it directly, so a port must have been created first.
    /// </summary>
    private static System.IO.Ports.SerialPort USBPort;


    [HideInInspector]
    public bool _isConnected = false;
    [HideInInspector]
    public bool _wasSelected = false;
    [HideInInspector]
    public bool _wasDetected = false;


    /// <summary>
    /// Set and cleared by ReadSerialDataCoroutine; startCoroutine checks it so only one reader runs
    /// at a time.
    /// </summary>
    public bool _readSerialDataCoroutingIsRunning = false;

    // Start is called before the first frame update
    void Start()
    {       
        // Resets the frame parser; a _rxDataLength of -1 means no frame has started yet.
        _rxUSB = new List<byte>();
        _rxInProgress = false;
        _previousWasESC = false;
        _rxSuccessful = false;            
        _rxDataIndex = 0;
        _rxDataLength = -1;
    }

    // Update is called once per frame
    void Update()
    {
        try
        {
            if (CommManager.mustReconnectHardware && HeaderPanel.mustLookForHardware)
            {
                lookForHardware();
            }

            // In the upgrade modes only one byte is read per frame, so several reply bytes are
            // handled over several frames.
            if (CommManager.firmwareUpgradeMode && USBPort.BytesToRead > 0)
            {
                processRxData_FirmwareUpgradeProtocol();
            }

            if (CommManager.BC127UpgradeMode && USBPort.BytesToRead > 0)
            {
                processRxData_BC127UpgradeProtocol();
            }
        }
        catch (System.TimeoutException)
        {
            Debug.Log("System.TimeoutException in serial.ReadLine - " + Time.unscaledTime);
        }
        catch (System.Exception e)
        {
            Debug.Log("receiveUSBData(): USB exception caught!");
            Debug.LogWarning("Exception: " + e.Message + " StackTrace: " + e.StackTrace);
        }
    }

    public bool isConnected()
    {
        return _isConnected;
    }

    public bool wasSelected()
    {
        return _wasSelected;
    }

    public bool wasDetected()
    {
        return _wasDetected;
    }

    private void lookForHardware()
    {
        Debug.Log("Looking for Hardware - Desktop USB...");

        string ftdiDeviceCOMPort = null;

        _wasDetected = false;

        // Case-insensitive search for "ARM" in the processor type. On ARM machines the stored
        // driver version is not checked and the device search runs directly.
        if (System.Globalization.CultureInfo.InvariantCulture.CompareInfo.IndexOf(SystemInfo.processorType, "ARM",
            System.Globalization.CompareOptions.IgnoreCase) < 0)
        {
            //Computer is NOT recognized as ARM, so look for system driver present and installed
            string ftdiInstalledVersion = PlayerPrefs.GetString("FTDIDriverInstalledVersion");

            // Without a stored driver version nothing is searched, the port name stays null and
            // the method ends at the not-configured log; Update calls again on the next frame
            // while the flags hold.
            if (!string.IsNullOrEmpty(ftdiInstalledVersion) && HeaderPanel.mustLookForHardware)
            {
                Debug.Log("FTDI driver installed! - Version = " + ftdiInstalledVersion);

                ftdiDeviceCOMPort = LookForFTDIDevice();
            }
            else
            {
                if (HeaderPanel.wasFTDIInstallerStarted && !string.IsNullOrEmpty(ftdiInstalledVersion))
                {
                    //Do nothing ... waiting for the driver installation to complete
                }
                else
                {
                    Debug.Log("FTDI driver not installed! Wait for driver setup...");
                }                
            }            
        }
        else
        {
            ftdiDeviceCOMPort = LookForFTDIDevice();
        }


        if (!string.IsNullOrEmpty(ftdiDeviceCOMPort))
        {
            Debug.Log("Found FTDI device! - Uptime = " + Time.unscaledTime);

            try
            {
                // The port object is created only on the first success; later calls reuse it and
                // reopen it only if it is closed, whatever port name was found this time.
                if (USBPort == null)
                {
                    // COM1 to COM9 open by plain name; other names get the \\.\ device-path
                    // prefix, which Windows needs for port numbers above 9.
                    if (ftdiDeviceCOMPort == "COM1" || ftdiDeviceCOMPort == "COM2" || ftdiDeviceCOMPort == "COM3" ||
                        ftdiDeviceCOMPort == "COM4" || ftdiDeviceCOMPort == "COM5" || ftdiDeviceCOMPort == "COM6" ||
                        ftdiDeviceCOMPort == "COM7" || ftdiDeviceCOMPort == "COM8" || ftdiDeviceCOMPort == "COM9") 
                    {
                        USBPort = new SerialPort(ftdiDeviceCOMPort, 115200);
                    }
                    else
                    {
                        USBPort = new SerialPort(@"\\.\" + ftdiDeviceCOMPort, 115200);
                    }
                }

                // Reads and writes give up after 200 ms; a timed-out ReadByte raises the
                // TimeoutException that Update and the coroutine catch.
                USBPort.WriteTimeout = 200;
                USBPort.ReadTimeout = 200;

                if (!USBPort.IsOpen)
                {
                    // Buffer sizes are set only while the port is closed, because SerialPort
                    // rejects changing them on an open port.
                    USBPort.ReadBufferSize = 1024;
                    USBPort.WriteBufferSize = 1024;
                    USBPort.Open();
                    Debug.Log("lookForHardware(): Opened COM port: " + ftdiDeviceCOMPort + " - Uptime = " + Time.unscaledTime);
                }

                // The coroutine starts before _isConnected is set, but it checks that flag on
                // every pass, so reading begins once the flags below are set. If anything here
                // throws, mustReconnectHardware stays true and the search repeats on the next
                // frame.
                startCoroutine();

                CommManager.mustReconnectHardware = false;
                _wasSelected = true;
                _wasDetected = true;
                _isConnected = true;

                Debug.Log("lookForHardware(): sending reset command... - Uptime = " + Time.unscaledTime);
                CommManager.sendResetHardwareCmd();

                HeaderPanel.mustUpdateToolsMenu = true;

                CommManager.currentState = CommManager.States.WaitingForHWAlive;
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("Exception: " + e.Message + " StackTrace: " + e.StackTrace);
            }
        }
        else
        {
            Debug.Log("ERROR - FTDI device COM Port does not configured.");
        }
    }

    /// <summary>
    /// Returns the COM port name of the first device whose serial number contains one of the listed
    /// codes and whose description contains one of the listed names. It returns "" on any driver
    /// error, when no device matches, or on an exception. Each candidate is opened by serial number
    /// to read its port and description.
    /// </summary>
    private string LookForFTDIDevice()
    {       
        try
        {
            uint ftdiDeviceCount = 0;
            FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;
            FTDI myFtdiDevice = new FTDI();

            // Determine the number of FTDI devices connected to the machine
            ftStatus = myFtdiDevice.GetNumberOfDevices(ref ftdiDeviceCount);
            // Check status
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                Debug.Log("Failed to get number of FTDI devices [" + ftStatus + "]");
                return "";
            }

            if (ftdiDeviceCount == 0)
            {
                // No devices available
                Debug.Log("Failed to find any FTDI devices [" + ftStatus + "]");
                return "";
            }
            else
            {
                Debug.Log("ftdiDeviceCount = " + ftdiDeviceCount);

            }

            // Allocate storage for device info list
            FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList;
            // The array is sized to the count just reported so GetDeviceList can fill one node per
            // device.
            ftdiDeviceList = new FTDI.FT_DEVICE_INFO_NODE[ftdiDeviceCount];

            // Populate our device list
            ftStatus = myFtdiDevice.GetDeviceList(ftdiDeviceList);

            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                Debug.Log("Failed enumerate FTDI devices [" + ftStatus + "]");
                return "";
            }

            // search for the DM-xxx serial number
            for (int i = 0; i < ftdiDeviceCount; i++)
            {
                // Devices that report an empty serial number are skipped.
                if (ftdiDeviceList[i].SerialNumber != "")
                {
                    Debug.Log("Device to open [" + ftdiDeviceList[i].SerialNumber + "]");
                    // Open device by serial number
                    ftStatus = myFtdiDevice.OpenBySerialNumber(ftdiDeviceList[i].SerialNumber);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        Debug.Log("Failed to open device [" + ftStatus + "], SerialNumber = " + ftdiDeviceList[i].SerialNumber);
                    }
                    else
                    {
                        Debug.Log("Device opened successfully [" + ftStatus + "], SerialNumber = " + ftdiDeviceList[i].SerialNumber);

                        string serialNumber = ftdiDeviceList[i].SerialNumber;

                        if (serialNumber.Contains("CY") || serialNumber.Contains("DF") || serialNumber.Contains("PJ") || serialNumber.Contains("YG") || serialNumber.Contains("DE"))
                        {
                            // The serial number is stored before the description check, so a
                            // device later rejected by its description still leaves its serial
                            // number here.
                            Persister.instance.HWSerialNumber = serialNumber;//update the instance

                            Console.WriteLine("Serial number: " + serialNumber);

                            // get port number
                            String portNumString;
                            ftStatus = myFtdiDevice.GetCOMPort(out portNumString);
                            if (ftStatus == FTDI.FT_STATUS.FT_OK)
                            {
                                Console.WriteLine("COM port: " + portNumString);
                            }

                            // get description
                            String ftdiProductDescription;
                            ftStatus = myFtdiDevice.GetDescription(out ftdiProductDescription);
                            if (ftStatus == FTDI.FT_STATUS.FT_OK)
                            {
                                Debug.Log("Device description: " + ftdiProductDescription + " - Uptime = " + Time.unscaledTime);
                            }

                            // Close device
                            myFtdiDevice.Close();

                            if (ftdiProductDescription.Contains("WelneVan") || ftdiProductDescription.Contains("welnevan") ||
                                ftdiProductDescription.Contains("DM-810") || ftdiProductDescription.Contains("DM810") ||
                                ftdiProductDescription.Contains("DM-608") || ftdiProductDescription.Contains("DM608") ||
                                ftdiProductDescription.Contains("D-4.800") || ftdiProductDescription.Contains("D4.800") || ftdiProductDescription.Contains("D4-800") ||
                                ftdiProductDescription.Contains("D-5.1300") || ftdiProductDescription.Contains("D5-1300") ||
                                ftdiProductDescription.Contains("D-6.1200") || ftdiProductDescription.Contains("D6-1200"))
                            {
                                return portNumString;
                            }
                        }
                        else
                        {
                            Console.WriteLine("Serial number does not correspond to an DM Series product: " + serialNumber);
                        }

                    }
                }
            }
            return "";
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("Exception: " + e.Message + " StackTrace: " + e.StackTrace);
            return "";
        }
    }

    /// <summary>
    /// Unescaped bytes of the frame being received, without the start, end and escape bytes; the
    /// last one is the checksum.
    /// </summary>
    private List<byte> _rxUSB = null;

    private void processRxData_FirmwareUpgradeProtocol()
    {
        // Bytes other than ack and nak are read and dropped.
        byte rxDataByte = (byte)USBPort.ReadByte();

        if (rxDataByte == (byte)FWBinaryManager.RxOpCodes.ack)
        {
            FWBinaryManager.receivedAck = true;
        }
        else if (rxDataByte == (byte)FWBinaryManager.RxOpCodes.nak)
        {
            FWBinaryManager.receivedNak = true;
        }
    }

    private void processRxData_BC127UpgradeProtocol()
    {
        byte rxDataByte = (byte)USBPort.ReadByte();

        // Each of the four handled byte values sets its paired BC127UpdaterManager flag, and other
        // bytes are dropped. The DFU-mode ack also sets the packet size to 1023 and turns off
        // CommManager's timeout check.
        if (rxDataByte == 0x0E)
        {
            BC127UpdaterManager.receivedDFUPacketAck = true;
        }
        else if (rxDataByte == 0x14)
        {
            BC127UpdaterManager.receivedDFUPacketRequest = true;
        }
        else if (rxDataByte == 0x0F)
        {
            BC127UpdaterManager.receivedNak = true;
        }
        else if (rxDataByte == 0x11)
        {
            BC127UpdaterManager.receivedDFUModeAck = true;

            BC127UpdaterManager.dfuPacketsSize = 1024 - 1; //1023;
            CommManager.mustCheckCommTimeOut = false;
        }
    }

    /// <summary>
    /// Number of bytes stored in the current frame, including the checksum byte.
    /// </summary>
    private int _rxDataLength = -1;

    /// <summary>
    /// Consumes one byte per call and returns true only on the call that ends a frame, whether or
    /// not its checksum matches. Outside a frame, every byte except the start byte is dropped.
    /// Inside a frame, a start byte is stored as data, and after an escape byte any byte, including
    /// the end byte, is stored literally.
    /// </summary>
    private bool processRxData_DMProtocol()
    {
        byte rxDataByte = (byte)USBPort.ReadByte();        
        byte byteStart = (byte)commScapeChars.startByte;
        byte byteEnd = (byte)commScapeChars.endByte;
        byte byteESC = (byte)commScapeChars.escByte;

        if (_rxInProgress)//Current state of graph is processing/receiving, so add associated bytes
        {
            if (!_previousWasESC)
            {
                // check for ESC 
                if (rxDataByte == byteESC)
                {
                    // first ESC is always discarded
                    _previousWasESC = true;
                }
                // check for end byte
                else if (rxDataByte == byteEnd)
                {
                    // if we get an endByte, then  we are done
                    _rxInProgress = false;
                    _rxSuccessful = true;
                }
                else
                {
                    _rxUSB.Add(rxDataByte);
                    _rxDataIndex++;
                    _rxDataLength++;
                    _previousWasESC = false;
                }
            }
            else
            {
                _rxUSB.Add(rxDataByte);
                _rxDataIndex++;
                _rxDataLength++;
                _previousWasESC = false;
            }
        }
        else if (!_rxInProgress && (rxDataByte == byteStart))
        {
            _rxInProgress = true;
            _previousWasESC = false;
            _rxDataIndex = 0;
            _rxDataLength = 0;
            _rxUSB.Clear();
        }

        // Check if packet is successfully received
        if (_rxSuccessful)
        {

            // The expected checksum is the integer average of all bytes except the last. For
            // example, data 10, 20, 30 followed by checksum 20 gives 60/3 = 20 and a match, and
            // _rxDataLength passed on here is 4, which still counts the checksum byte.
            Int32 cksum = 0;
            int ii = 0;

            // there is always at least 1 byte cksum in messages
            for (ii = 0; ii < _rxDataLength - 1; ii++)
            {
                cksum += _rxUSB[ii];
            }

            // I  added this for the case where we have no bytes received... impossible to divide 0 by 0 , so add if statement 
            if ((_rxDataLength - 1) != 0)
            {
                // A frame holding only the checksum byte gets an expected value of 0, so it passes
                // only if that byte is 0; an empty frame fails the length test below.
                cksum = cksum / (_rxDataLength - 1);
            }
            else
            {
                cksum = 0;
            }

            
            if (_rxDataLength > 0 && cksum == _rxUSB[_rxDataLength - 1])
            {
                CommManager.processCmd(_rxDataLength, _rxUSB);//_rxDataLength is the length of the packet received without check sum byte
            }
            else
            {
                Debug.Log("USB_FTDI manager >> Wrong checksum.");
            }

            // Cleared so that later calls return false until another end byte arrives.
            _rxSuccessful = false;

            return true;
        }

        return false;
    }


    /// <summary>
    /// Sends start byte, escaped data, escaped checksum and end byte, but only while connected, and
    /// otherwise sends nothing. The checksum is the integer average of the raw data bytes, so it
    /// fits in a byte. For example, data 0x12 0x40 averages 82/2 = 41 and goes out as 12 7D 12 40
    /// 29 13.
    /// </summary>
    public void sendDataToHardware(byte[] data)
    {
        try
        {
            if (_isConnected)
            {
                Persister.instance.txInProgress = true;

                // Ten times the data length covers the worst case of every byte escaped plus
                // start, checksum and end. An empty array gives a zero-length buffer, so the first
                // write throws and only the catch below runs.
                byte[] txData = new byte[10 * data.Length];
                int ii = 0;
                txData[ii++] = (byte)commScapeChars.startByte;

                //verify if data contains any control characters, 
                int cksum = 0;
                for (int jj = 0; jj < (data.Length); jj++)
                {
                    if ((data[jj] == (byte)commScapeChars.startByte) || (data[jj] == (byte)commScapeChars.endByte) || (data[jj] == (byte)commScapeChars.escByte))
                    {
                        txData[ii++] = (byte)commScapeChars.escByte;
                        txData[ii++] = data[jj];
                        cksum += data[jj];
                    }
                    else
                    {
                        txData[ii++] = data[jj];
                        cksum += data[jj];
                    }
                }

                if (data.Length != 0)
                {
                    cksum = cksum / data.Length;
                }
                else
                {
                    cksum = 0;
                }

                // Check for control characters in checksum...
                if ((cksum == (byte)commScapeChars.startByte) || (cksum == (byte)commScapeChars.endByte) || (cksum == (byte)commScapeChars.escByte))
                {
                    txData[ii++] = (byte)commScapeChars.escByte;
                    txData[ii++] = (byte)cksum;
                }
                else
                {
                    txData[ii++] = (byte)cksum;
                }

                txData[ii++] = (byte)commScapeChars.endByte;

                if (ii > 0)
                {
                    // Send this message...                                                                                         
                    USBPort.Write(txData, 0, ii);
                    
                }

                Persister.instance.txInProgress = false;
            }
        }
        catch
        {
            // txInProgress is cleared on failure too; the exception itself is swallowed without
            // logging.
            Persister.instance.txInProgress = false;
        }
    }

    public void reconnectHardware(bool state)
    {
        CommManager.mustReconnectHardware = state;
    }

    /// <summary>
    /// Besides closing the port, this zeroes the first 30 entries of both RTA buffers and clears
    /// _isConnected, which stops the coroutine's reads and sendDataToHardware's writes.
    /// </summary>
    public void closeHWConnection()
    {
        if (USBPort.IsOpen)
        {
            USBPort.Close();            
        }

        for (int i = 0; i < 30; i++)
        {
            Persister.instance.inputRTA.rtaData[i] = 0;
        }

        for (int i = 0; i < 30; i++)
        {
            Persister.instance.outputRTA.rtaData[i] = 0;
        }

        _isConnected = false;
    }

    /// <summary>
    /// Each pass reads until one frame has ended or no bytes are waiting, so at most one frame is
    /// handled per 10 ms pass. The loop ends once either upgrade mode is on, and it clears the
    /// running flag so startCoroutine can start a new reader later.
    /// </summary>
    public IEnumerator ReadSerialDataCoroutine()
    {
        Debug.Log("ReadSerialDataCoroutine() started - Uptime = " + Time.unscaledTime);
        
        _readSerialDataCoroutingIsRunning = true;
        while (true)
        {
            try
            {//DM Protocol
                bool firstFrameFound = false;
                while (_isConnected && !firstFrameFound && USBPort.BytesToRead > 0)
                {
                    firstFrameFound = processRxData_DMProtocol();
                }
            }
            catch (System.TimeoutException)
            {
                Debug.Log("System.TimeoutException in serial.ReadLine - " + Time.unscaledTime);
            }
            catch (System.Exception e)
            {
                Debug.Log("System.Exception in serial.ReadLine: " + e);

                // Closes the port, runs the device search only to log its result, and reopens the
                // same port object. If Open throws, the exception leaves the coroutine and ends it
                // with the running flag already false.
                USBPort.Close();
                Debug.Log("LookForFTDIDevice returned: " + LookForFTDIDevice());
                _readSerialDataCoroutingIsRunning = false;
                USBPort.Open();
                _readSerialDataCoroutingIsRunning = true;
            }

            if (CommManager.firmwareUpgradeMode || CommManager.BC127UpgradeMode)
            {
                break;
            }
            else
            {                
                //process other tasks
                yield return new WaitForSeconds(0.01f);
            }
        }
        _readSerialDataCoroutingIsRunning = false;
    }

    public void startCoroutine()
    {
        // Prevents a second reader from consuming bytes from the same port.
        if (!_readSerialDataCoroutingIsRunning)
        {            
            //Starts the coroutine to read the HW port
            StartCoroutine(ReadSerialDataCoroutine());
        }
    }

    //Raw USB Data sent by the FWBinaryManager
    public void sendUSBData(byte[] data, int length)
    {
        // Raw write with no start, escape or end bytes; FWBinaryManager builds its frames itself.
        USBPort.Write(data, 0, length);
    }

    public void flushFIFOs()
    {
        // Discards bytes still waiting in the driver's receive and transmit buffers.
        USBPort.DiscardInBuffer();
        USBPort.DiscardOutBuffer();
    }

    /// <summary>
    /// Frame parser state used by processRxData_DMProtocol: _previousWasESC makes the next byte
    /// literal, _rxInProgress marks an open frame, and _rxSuccessful marks a frame just ended.
    /// </summary>
    private bool _previousWasESC = false;
    private bool _rxInProgress = false;
    private bool _rxSuccessful = false;
    private Int32 _rxDataIndex = 0;
}
