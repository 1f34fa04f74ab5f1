/*
 * Builds a storage device list and reports disk health. GetConfiguration reads StorageTest's
 * cancel status under the mutex and parses disk_configuration.xml only when that status is true.
 * It keeps Device entries whose Commodity mentions RAID or hard_drive and resolves each one to a
 * model and PNP device ID. The result is newline-separated text, and DiskIds records each PNP ID's
 * DeviceMnemonic and drive number. SMART state comes from the WMI failure-prediction class, and
 * progress goes out through a static callback pair.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Reflection;
using System.Threading;
using System.Xml;
using Torritix.Common.DiagWrapper.Helper;
using Diagnostic;

[assembly: AssemblyVersion("0.0.0.0")]

namespace StorageDiag
{

    public partial class DiagWrapper : IDisposable
    {

        /// <summary>
        /// Carries the cancel flag: SetCancelFlag writes it and GetConfiguration reads it before
        /// parsing.
        /// </summary>
        private TestEvent StorageTest;
        /// <summary>
        /// Static, so every instance shares it; SetProgress reports only when both this and
        /// runTestcb are set.
        /// </summary>
        public static CallbackData ProgressCallbackData = null;
        public static RunTestCallback runTestcb = null;
        /// <summary>
        /// Unnamed mutex local to this process; GetConfiguration holds it only around the
        /// cancel-status read.
        /// </summary>
        private Mutex mut;
        private int _testId;
        private string _devId;
        /// <summary>
        /// Keyed by PNP device ID; the value is the DeviceMnemonic text and a drive number (0 for
        /// RAID, -1 when unknown). A later device with the same PNP ID replaces the earlier entry.
        /// </summary>
        private Dictionary<string, Tuple<string, int>> DiskIds;

        /// <summary>
        /// Writes the percentage into the shared CallbackData and passes it to runTestcb, so
        /// callers can call this unconditionally.
        /// </summary>
        private static void SetProgress(int progress)
        {
            if ((ProgressCallbackData != null) && (runTestcb != null))
            {
                ProgressCallbackData.PercentageComplete = progress;
                // Call callback
                runTestcb(ProgressCallbackData);
            }
        }
        /// <summary>
        /// Accumulated text results; GetResults hands them back and clears them.
        /// </summary>
        public string TestResults;
        /// <summary>
        /// Each tuple is (test id, device id, empty string, result text, status), as built by
        /// UpdateTestResult.
        /// </summary>
        public List<Tuple<int, string, string, string, STATUSCODE>> TestResultList;
        /// <summary>
        /// Returns true when the matching WMI instance has PredictFailure false and false when it
        /// predicts failure. It also returns true when nothing matches or the query throws, so
        /// false always means a reported predicted failure.
        /// </summary>
        private bool GetWmiSmartStatus(string devId)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("\\\\.\\ROOT\\WMI", "SELECT * FROM MSStorageDriver_FailurePredictStatus"))
                using (ManagementObjectCollection moc = searcher.Get())
                using (ManagementObjectCollection.ManagementObjectEnumerator moe = moc.GetEnumerator())
                {
                    while (moe.MoveNext())
                    {
                        ManagementObject mo = (ManagementObject)moe.Current;
                        string mInstanceName = (string)mo["InstanceName"];
                        // Nameless instances are skipped. Otherwise a match is either string
                        // containing the other, ignoring case, and the first matching instance
                        // decides the result.
                        if (String.IsNullOrEmpty(mInstanceName))
                        {

                        }
                        else if ((mInstanceName.IndexOf(devId, StringComparison.OrdinalIgnoreCase) >= 0) || (devId.IndexOf(mInstanceName, StringComparison.OrdinalIgnoreCase) >= 0))
                        {
                            if ((bool)mo["PredictFailure"] == false)
                            {
                                return true;
                            }
                            else
                            {
                                return false;
                            }
                        }
                    }
                }

            }
            catch (Exception mngmtex)
            {
                Console.WriteLine("StorageDiag::DiagWrapper::GetWmiSmartStatus Management Object Not found: {0}", mngmtex.Message);
            }
            // Reached when no instance matched or WMI threw.
            return true;
        }

        private void UpdateTestResult(int testId, string devId, string TestResult, STATUSCODE code)
        {
            // The third field is always empty here.
            Tuple<int, string, string, string, STATUSCODE> item = new Tuple<int, string, string, string, STATUSCODE>(testId, devId, "", TestResult, code);
            List<Tuple<int, string, string, string, STATUSCODE>> tl = TestResultList;
            // Nothing is recorded while the list is unassigned; the constructor does not create
            // it.
            if (tl != null)
            {
                tl.Add(item);
            }
        }

        public DiagWrapper()
        {

            StorageTest = new TestEvent();
            mut = new Mutex();
            DiskIds = new Dictionary<string, Tuple<string, int>>();
            TestResults = "";
        }
        public string GetResults()
        {
            // Read-then-clear: a second call right after the first returns an empty string.
            string results = TestResults;
            TestResults = "";
            return results;
        }
        public List<Tuple<int, string, string, string, STATUSCODE>> GetResultList()
        {
            // Returns the list itself, so changes by the caller show up here too.
            return TestResultList;
        }

        // read disk_configuration.xml file and get the devices
        public string GetConfiguration()
        {
            string deviceList = "";
            // The mutex is released on both the success and exception paths, since a Mutex left
            // owned stays held by this thread.
            mut.WaitOne();
            bool bRet = false;
            try
            {
                bRet = StorageTest.GetCancelStatus();
            }
            catch (Exception ex)
            {
                mut.ReleaseMutex();
                Console.WriteLine("{0}", ex.Message);
                // A failing cancel-status read yields an empty device list.
                return deviceList;
            }
            mut.ReleaseMutex();


            System.IO.StreamReader reader = null;
            // The file is parsed only when the cancel status is true; otherwise the empty string
            // is returned.
            if (bRet)
            {
                try
                {
                    // The relative path resolves against the current working directory; an open
                    // failure is logged and returns an empty list.
                    reader = System.IO.File.OpenText("disk_configuration.xml");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("{0}", ex.Message);
                    return deviceList;
                }
                string xmlDocumentText = reader.ReadToEnd();
                reader.Close();
                //create xml document and parse
                XmlDocument doc = new XmlDocument();
                // LoadXml is outside any try, so malformed XML throws to the caller.
                doc.LoadXml(xmlDocumentText);
                // Local map from the model-serial key to the PNP ID, used only to build the output
                // lines.
                Dictionary<string, string> dict = new Dictionary<string, string>();
                XmlNodeList nodeList = doc.GetElementsByTagName("Device");

                for (int node = 0; node < nodeList.Count; node++)
                {
                    string commodity = "";
                    try
                    {
                        // A Device without a Commodity child is skipped.
                        if (nodeList[node].SelectSingleNode("Commodity") ==
                            null)
                        {
                            continue;
                        }
                        commodity =
                            nodeList[node].SelectSingleNode("Commodity").InnerText;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Exception:: Commodity node not found - " +
                            ex.Message);
                        continue;
                    }
                    // A case-sensitive substring test. A commodity containing both RAID and
                    // hard_drive is handled only as RAID, because this branch ends in continue
                    // even on error.
                    if (commodity.Contains("RAID"))
                    {
                        try
                        {
                            Console.WriteLine("contains RAID");
                            string serialNumber = nodeList[node].SelectSingleNode("SerialNumber").InnerText;
                            string tag = GetTagFromSerialNumber(serialNumber);
                            Tuple<string, string> model_PNPDeviceID = GetModelAndPNPDeviceID(tag);

                            string model = model_PNPDeviceID.Item1;
                            string PNPDeviceId = model_PNPDeviceID.Item2;
                            // For model X and serial S1 the key is "X-S1".
                            string diskKey = model + "-" + serialNumber;
                            Console.WriteLine("SerialNumberFromDisk = {0}", serialNumber);
                            Console.WriteLine("model_PNPDeviceID =" + model_PNPDeviceID);
                            dict[diskKey] = PNPDeviceId;
                            // Produces a line like "X-S1,<PNP ID>,RAID" followed by a newline.
                            deviceList += diskKey + ",";
                            deviceList += dict[diskKey] + ",";
                            deviceList += "RAID\n";
                            // RAID entries always store drive number 0.
                            DiskIds[dict[diskKey]] = new Tuple<string, int>(nodeList[node].SelectSingleNode("DeviceMnemonic").InnerText, 0);
                            Console.WriteLine("deviceList = {0}", deviceList);
                            Console.WriteLine("DiskIds key = {0} value = {1}", dict[diskKey], DiskIds[dict[diskKey]].Item1);
                            continue;
                        }
                        catch (Exception ex)
                        {
                            // Any failure, such as a missing SerialNumber element, skips this
                            // device.
                            Console.WriteLine("Exception:: Caught when handling RAID - " +
                                ex.Message);
                            continue;
                        }
                    }
                    if (commodity.Contains("hard_drive"))
                    {
                        try
                        {
                            Console.WriteLine("contains hard_drive");
                            string serialnumber = nodeList[node].SelectSingleNode("SerialNumber").InnerText;
                            XmlNode physicalDriveNumber =
                                nodeList[node].SelectSingleNode("PhysicalDrive");
                            string tagFromDisk;
                            // A PhysicalDrive value of 3 gives the Windows device path
                            // \\.\PHYSICALDRIVE3, so no serial lookup is needed.
                            if (physicalDriveNumber != null)
                            {
                                tagFromDisk =
                                    "\\\\.\\PHYSICALDRIVE" + physicalDriveNumber.InnerText;
                            }
                            else
                            {
                                tagFromDisk = String.Empty;
                            }
                            Console.WriteLine("TagFromDisk =" + tagFromDisk);
                            string tag = String.Empty;
                            // Without a PhysicalDrive element, the tag is looked up from the
                            // serial number.
                            if (tagFromDisk == String.Empty)
                            {
                                tag = GetTagFromSerialNumber(serialnumber);
                            }
                            else
                            {
                                tag = tagFromDisk;
                            }


                            // A device that resolves to no tag is left out.
                            if (String.IsNullOrWhiteSpace(tag))
                            {
                                continue;
                            }


                            Tuple<string, string> model_PNPDeviceID =
                                GetModelAndPNPDeviceID(tag);
                            string model = model_PNPDeviceID.Item1;
                            string PNPDeviceId = model_PNPDeviceID.Item2;
                            string diskKey = model + "-" + serialnumber;
                            Console.WriteLine("SerialNumberFromDisk = {0}", serialnumber);
                            Console.WriteLine("model_PNPDeviceID =" + model_PNPDeviceID);
                            // diskKey is built by concatenation and is never null, so in practice
                            // only a null PNP ID drops the device.
                            if (!(PNPDeviceId == null || diskKey == null)) {
                                // -1 marks an unknown drive number. A non-numeric value such as
                                // "abc" makes int.Parse throw, which is caught, and the value
                                // stays -1.
                                int physicalDriveId = -1;

                                try
                                {
                                    if (nodeList[node].SelectSingleNode("PhysicalDrive") != null)
                                    {
                                        physicalDriveId = int.Parse(nodeList[node].SelectSingleNode("PhysicalDrive").InnerText);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine("Exception:: PhysicalDrive node not found - " +
                                        ex.Message);
                                }
                                dict[diskKey] = PNPDeviceId;
                                deviceList += diskKey + ",";
                                deviceList += dict[diskKey] + ",";
                                deviceList += "Disk Drive\n";
                                // Same bookkeeping as the RAID branch, but with the parsed drive
                                // number.
                                DiskIds[dict[diskKey]] = new Tuple<string, int>(nodeList[node].SelectSingleNode("DeviceMnemonic").InnerText, physicalDriveId);
                            }
                            continue;
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex.Message);
                            continue;
                        }
                    }
                }
            }

            // Empty when the cancel status was false or every device was skipped.
            return deviceList;
        }

        public void SetCancelFlag(bool cancel)
        {
            // GetConfiguration checks this flag's status before reading the file.
            StorageTest.SetCancelFlag(cancel);
        }

        /// <summary>
        /// Calls ReleaseNativeResources only when disposing is true; with false nothing is
        /// released.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                ReleaseNativeResources();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Tells the runtime not to run a finalizer for this object, since disposal is done.
            GC.SuppressFinalize(this);
        }
    }
}
