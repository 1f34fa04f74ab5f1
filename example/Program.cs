using System;
using System.Collections.Generic;
using StorageDiag;
using Torritix.Common.DiagWrapper.Helper;

namespace Example
{
    // Lists the devices in disk_configuration.xml, runs the SMART test on each and prints the
    // progress and the results. Run it in this folder, beside disk_configuration.xml and wmi.xml.
    public static class Program
    {
        public static void Main()
        {
            DiagWrapper.ProgressCallbackData = new CallbackData();
            DiagWrapper.runTestcb = data => Console.WriteLine("Progress: {0}%", data.PercentageComplete);
            using (DiagWrapper wrapper = new DiagWrapper())
            {
                wrapper.TestResultList = new List<Tuple<int, string, string, string, STATUSCODE>>();
                string devices = wrapper.GetConfiguration();
                Console.WriteLine("Devices:\n" + devices);
                int testId = 0;
                foreach (string device in devices.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                {
                    wrapper.RunTest(++testId, device.Split(',')[1]);
                }
                Console.WriteLine("Results:\n" + wrapper.GetResults());
                foreach (Tuple<int, string, string, string, STATUSCODE> result in wrapper.GetResultList())
                {
                    Console.WriteLine(result);
                }
            }
        }
    }
}
