// Stand-in for FTDI's D2XX driver wrapper (FTD2XX_NET): not the driver, only what the scripts call,
// over the simulated processors plugged in (SimulatedProcessor.plugged).
namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED
        }

        public class FT_DEVICE_INFO_NODE
        {
            public string SerialNumber;
            public string Description;
        }

        SimulatedProcessor opened;

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = (uint)SimulatedProcessor.plugged.Count;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            for (int i = 0; i < devicelist.Length && i < SimulatedProcessor.plugged.Count; i++)
            {
                SimulatedProcessor device = SimulatedProcessor.plugged[i];
                // Only the serial number and description are filled here; the real driver's nodes
                // also carry flags, type, ID, location and handle.
                devicelist[i] = new FT_DEVICE_INFO_NODE { SerialNumber = device.SerialNumber, Description = device.Description };
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            opened = SimulatedProcessor.plugged.Find(device => device.SerialNumber == serialnumber);
            return opened == null ? FT_STATUS.FT_DEVICE_NOT_FOUND : FT_STATUS.FT_OK;
        }

        public FT_STATUS GetCOMPort(out string ComPortName)
        {
            ComPortName = opened?.PortName;
            return opened == null ? FT_STATUS.FT_DEVICE_NOT_OPENED : FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDescription(out string Description)
        {
            Description = opened?.Description;
            return opened == null ? FT_STATUS.FT_DEVICE_NOT_OPENED : FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            opened = null;
            return FT_STATUS.FT_OK;
        }
    }
}
