using System;
using System.Management;
using Torritix.Common.DiagWrapper.Helper;

namespace StorageDiag
{

    public partial class DiagWrapper
    {

        /// <summary>
        /// Runs the SMART test on a device listed by GetConfiguration (devId is its PNP device ID),
        /// reports 0 and 100 percent through the callback and records PASSED or FAILED.
        /// </summary>
        public void RunTest(int testId, string devId)
        {
            _testId = testId;
            _devId = devId;
            SetProgress(0);
            bool passed = GetWmiSmartStatus(_devId);
            string result = passed ? "PASSED" : "FAILED";
            TestResults += _devId + "," + result + "\n";
            UpdateTestResult(_testId, _devId, result, passed ? STATUSCODE.PASSED : STATUSCODE.FAILED);
            SetProgress(100);
        }

        // The Win32 device path (DeviceID) of the disk drive with this serial number, or an
        // empty string when none has it.
        private string GetTagFromSerialNumber(string serialNumber)
        {
            ManagementObject mo = FindDiskDrive("SerialNumber", serialNumber);
            return (mo == null) ? String.Empty : (string)mo["DeviceID"];
        }

        // The model and PNP device ID of the disk drive whose DeviceID is the tag; both null when
        // no drive has it.
        private Tuple<string, string> GetModelAndPNPDeviceID(string tag)
        {
            ManagementObject mo = FindDiskDrive("DeviceID", tag);
            if (mo == null)
            {
                return new Tuple<string, string>(null, null);
            }
            return new Tuple<string, string>((string)mo["Model"], (string)mo["PNPDeviceID"]);
        }

        private ManagementObject FindDiskDrive(string property, string value)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("\\\\.\\ROOT\\CIMV2", "SELECT * FROM Win32_DiskDrive"))
                using (ManagementObjectCollection moc = searcher.Get())
                using (ManagementObjectCollection.ManagementObjectEnumerator moe = moc.GetEnumerator())
                {
                    while (moe.MoveNext())
                    {
                        ManagementObject mo = (ManagementObject)moe.Current;
                        // WMI pads serial numbers with spaces.
                        string mValue = (string)mo[property];
                        if ((mValue != null) && (mValue.Trim() == value))
                        {
                            return mo;
                        }
                    }
                }
            }
            catch (Exception mngmtex)
            {
                Console.WriteLine("StorageDiag::DiagWrapper::FindDiskDrive Management Object Not found: {0}", mngmtex.Message);
            }
            return null;
        }

        private void ReleaseNativeResources()
        {
            // The mutex holds an OS handle.
            mut.Close();
        }
    }
}
