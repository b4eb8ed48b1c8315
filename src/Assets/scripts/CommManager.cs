using System.Collections.Generic;

public static class CommManager
{
    public enum States
    {
        Idle,
        WaitingForHWAlive
    }

    private const byte resetHardwareCmd = 0x01;

    public static States currentState = States.Idle;
    public static bool mustCheckCommTimeOut = false;
    public static bool firmwareUpgradeMode = false;
    public static bool BC127UpgradeMode = false;
    public static bool mustReconnectHardware = true;// look for the hardware from the first frame

    public static void sendDataToHardware(byte[] data)
    {
        USB_FTDI.instance.sendDataToHardware(data);
    }

    public static void sendResetHardwareCmd()
    {
        sendDataToHardware(new byte[] { resetHardwareCmd });
    }

    //length is the length of the packet received without check sum byte
    public static void processCmd(int length, List<byte> data)
    {
        if (currentState == States.WaitingForHWAlive)
        {
            currentState = States.Idle;// the hardware answered: it is alive
        }
    }
}
