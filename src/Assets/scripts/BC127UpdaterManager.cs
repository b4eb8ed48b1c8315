/// <summary>
/// Static flags, all starting false, and a packet size starting at zero, shared process-wide.
/// </summary>
public static class BC127UpdaterManager
{
    public static bool receivedDFUPacketAck = false;
    public static bool receivedDFUPacketRequest = false;
    public static bool receivedNak = false;
    public static bool receivedDFUModeAck = false;
    public static int dfuPacketsSize = 0;
}
