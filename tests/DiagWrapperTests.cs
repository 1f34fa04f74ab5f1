/*
 * Each test writes a fresh disk configuration and WMI fixture and then drives a DiagWrapper
 * through one path: listing devices, cancelling, handling missing or broken configuration,
 * disposing, or running SMART tests. Checks are made on the returned strings and result tuples.
 * Both files are rewritten every time because one test deletes and corrupts the configuration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using StorageDiag;
using Torritix.Common.DiagWrapper.Helper;
using Xunit;

// The tests share disk_configuration.xml and wmi.xml in the working directory, so they stay in
// one class and run one after another.
public class DiagWrapperTests
{
    /// <summary>
    /// Six devices, of which Listed expects only HDD0, HDD1 and RAID0. The entry without a
    /// Commodity, HDD9 (serial S9, which no Win32_DiskDrive carries) and the optical drive must be
    /// left out.
    /// </summary>
    private const string Disks = @"<Configuration>
  <Device><Commodity>hard_drive</Commodity><DeviceMnemonic>HDD0</DeviceMnemonic><SerialNumber>S1</SerialNumber><PhysicalDrive>0</PhysicalDrive></Device>
  <Device><Commodity>hard_drive</Commodity><DeviceMnemonic>HDD1</DeviceMnemonic><SerialNumber>S2</SerialNumber></Device>
  <Device><Commodity>RAID volume</Commodity><DeviceMnemonic>RAID0</DeviceMnemonic><SerialNumber>R1</SerialNumber></Device>
  <Device><DeviceMnemonic>NONE</DeviceMnemonic><SerialNumber>S1</SerialNumber></Device>
  <Device><Commodity>hard_drive</Commodity><DeviceMnemonic>HDD9</DeviceMnemonic><SerialNumber>S9</SerialNumber></Device>
  <Device><Commodity>optical_drive</Commodity><DeviceMnemonic>ODD0</DeviceMnemonic><SerialNumber>S2</SerialNumber></Device>
</Configuration>";

    /// <summary>
    /// The S2 serial is padded with spaces and still has to match, since FindDiskDrive trims the
    /// WMI value. The first prediction instance differs in case from PNP\D1 and is still expected
    /// to give PASSED, while PNP\R1 has no prediction instance at all.
    /// </summary>
    private const string Wmi = @"<WMI>
  <Win32_DiskDrive><DeviceID>\\.\PHYSICALDRIVE0</DeviceID><Model>M1</Model><SerialNumber>S1</SerialNumber><PNPDeviceID>PNP\D1</PNPDeviceID></Win32_DiskDrive>
  <Win32_DiskDrive><DeviceID>\\.\PHYSICALDRIVE1</DeviceID><Model>M2</Model><SerialNumber>   S2  </SerialNumber><PNPDeviceID>PNP\D2</PNPDeviceID></Win32_DiskDrive>
  <Win32_DiskDrive><DeviceID>\\.\PHYSICALDRIVE2</DeviceID><Model>MR</Model><SerialNumber>R1</SerialNumber><PNPDeviceID>PNP\R1</PNPDeviceID></Win32_DiskDrive>
  <MSStorageDriver_FailurePredictStatus><InstanceName>pnp\d1_0</InstanceName><PredictFailure>false</PredictFailure></MSStorageDriver_FailurePredictStatus>
  <MSStorageDriver_FailurePredictStatus><InstanceName>PNP\D2_0</InstanceName><PredictFailure>true</PredictFailure></MSStorageDriver_FailurePredictStatus>
</WMI>";

    /// <summary>
    /// Each line is model-serial, PNP device ID and kind. The example program takes field 1 of each
    /// line as the devId for RunTest.
    /// </summary>
    private const string Listed = "M1-S1,PNP\\D1,Disk Drive\nM2-S2,PNP\\D2,Disk Drive\nMR-R1,PNP\\R1,RAID\n";

    private static void WriteFiles(string disks, string wmi)
    {
        File.WriteAllText("disk_configuration.xml", disks);
        File.WriteAllText("wmi.xml", wmi);
    }

    [Fact]
    public void GetConfigurationListsDrivesAndRaidAndLeavesOutTheRest()
    {
        WriteFiles(Disks, Wmi);
        using (DiagWrapper wrapper = new DiagWrapper())
        {
            Assert.Equal(Listed, wrapper.GetConfiguration());
        }
    }

    [Fact]
    public void CancelStopsTheListingUntilItIsCleared()
    {
        WriteFiles(Disks, Wmi);
        using (DiagWrapper wrapper = new DiagWrapper())
        {
            wrapper.SetCancelFlag(true);
            Assert.Equal("", wrapper.GetConfiguration());
            wrapper.SetCancelFlag(false);
            Assert.Equal(Listed, wrapper.GetConfiguration());
        }
    }

    [Fact]
    public void MissingConfigurationGivesEmptyListAndMalformedThrows()
    {
        WriteFiles(Disks, Wmi);
        File.Delete("disk_configuration.xml");
        using (DiagWrapper wrapper = new DiagWrapper())
        {
            Assert.Equal("", wrapper.GetConfiguration());
            File.WriteAllText("disk_configuration.xml", "<Configuration><Device>");
            // A malformed file must throw XmlException instead of giving the empty list that a
            // missing file gives.
            Assert.Throws<XmlException>(() => wrapper.GetConfiguration());
        }
    }

    [Fact]
    public void DisposeReleasesTheMutex()
    {
        WriteFiles(Disks, Wmi);
        DiagWrapper wrapper = new DiagWrapper();
        wrapper.Dispose();
        // Once disposed, the wrapper must refuse further work with ObjectDisposedException.
        Assert.Throws<ObjectDisposedException>(() => wrapper.GetConfiguration());
    }

    [Fact]
    public void RunTestReportsProgressAndRecordsResults()
    {
        WriteFiles(Disks, Wmi);
        List<int> progress = new List<int>();
        DiagWrapper.ProgressCallbackData = new CallbackData();
        // runTestcb is static, so it is set to null after the test to stop later tests adding to
        // this list.
        DiagWrapper.runTestcb = data => progress.Add(data.PercentageComplete);
        using (DiagWrapper wrapper = new DiagWrapper())
        {
            wrapper.TestResultList = new List<Tuple<int, string, string, string, STATUSCODE>>();
            wrapper.RunTest(1, "PNP\\D1");
            wrapper.RunTest(2, "PNP\\D2");
            // Each RunTest call reports exactly 0 and then 100, giving four values for two calls.
            Assert.Equal(new[] { 0, 100, 0, 100 }, progress);
            // The third tuple element is expected to be an empty string.
            Assert.Equal(new[]
            {
                Tuple.Create(1, "PNP\\D1", "", "PASSED", STATUSCODE.PASSED),
                Tuple.Create(2, "PNP\\D2", "", "FAILED", STATUSCODE.FAILED)
            }, wrapper.GetResultList());
            Assert.Equal("PNP\\D1,PASSED\nPNP\\D2,FAILED\n", wrapper.GetResults());
            // The second call returns empty, so GetResults hands over the accumulated text and
            // clears it.
            Assert.Equal("", wrapper.GetResults());
        }
        DiagWrapper.runTestcb = null;
    }

    [Fact]
    public void RunTestWithoutPredictionInstanceOrResultList()
    {
        WriteFiles(Disks, Wmi);
        using (DiagWrapper wrapper = new DiagWrapper())
        {
            wrapper.RunTest(3, "PNP\\R1");
            // TestResultList is never assigned here, so GetResultList must give null, while the
            // text results are still recorded.
            Assert.Null(wrapper.GetResultList());
            Assert.Equal("PNP\\R1,PASSED\n", wrapper.GetResults());
        }
    }
}
