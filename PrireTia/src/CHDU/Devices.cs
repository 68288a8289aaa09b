/*
 * Lists USB hubs and serial ports through WMI queries on Win32_USBHub and Win32_SerialPort. Each
 * result's DeviceID, PNPDeviceID and Description are copied into a PortDeviceInfo. Both methods
 * run the same steps: query, dispose the searcher, walk the returned collection, then dispose it.
 * Each call returns a new list, which is empty when the query finds nothing.
 */
using System.Collections.Generic;
using System.Management;

namespace PrireTia.CHDU
{
    public static class Devices
    {
        public static List<PortDeviceInfo> GetUSBDevices()
        {
            var deviceList = new List<PortDeviceInfo>();
            ManagementObjectCollection mbsList;
            using (var searcher = new ManagementObjectSearcher("Select * From Win32_USBHub"))
            {
                // The collection returned here is kept and walked after the searcher's using block
                // ends.
                mbsList = searcher.Get();
            }

            foreach (ManagementBaseObject mo in mbsList)
            {
                // Direct casts: a null property stays null, but a value that is not a string
                // throws.
                deviceList.Add(new PortDeviceInfo((string)mo.GetPropertyValue("DeviceID"), (string)mo.GetPropertyValue("PNPDeviceID"), (string)mo.GetPropertyValue("Description")));
            }

            // Releases the WMI result collection once every value has been copied out.
            mbsList?.Dispose();

            return deviceList;
        }

        public static List<PortDeviceInfo> GetSerialDevices()
        {
            var deviceList = new List<PortDeviceInfo>();

            ManagementObjectCollection mbsList;
            using (var searcher = new ManagementObjectSearcher("Select * From WIN32_SerialPort"))
            {
                mbsList = searcher.Get();
            }

            foreach (ManagementBaseObject mo in mbsList)
            {
                deviceList.Add(new PortDeviceInfo((string)mo.GetPropertyValue("DeviceID"), (string)mo.GetPropertyValue("PNPDeviceID"), (string)mo.GetPropertyValue("Description")));
            }

            mbsList?.Dispose();

            return deviceList;
        }
    }

    /// <summary>
    /// Snapshot of one WMI device entry; its properties are set only by the constructor.
    /// </summary>
    public class PortDeviceInfo
    {
        public PortDeviceInfo(string deviceID, string pnpDeviceID, string description)
        {
            DeviceID = deviceID;
            PnpDeviceID = pnpDeviceID;
            Description = description;
        }

        public string DeviceID { get; private set; }
        public string PnpDeviceID { get; private set; }
        public string Description { get; private set; }
    }
}
