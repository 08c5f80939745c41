/*
 * Reads and sets the display brightness through the WMI classes in root\WMI. The constructor
 * caches the supported brightness levels once, from the first WmiMonitorBrightness instance.
 * SetBrightness raises low targets to 5, rounds up to the first supported level at or above the
 * target and calls WmiSetBrightness on the first WmiMonitorBrightnessMethods instance.
 * GetBrightness reports any reading of 5 or below as 0, so a request for 0 reads back as 0.
 */
using Alrinor.Scanning.Hardware;
using System.Linq;
using System.Management; // WMI

namespace Alrinor.Scanning.P20.Display
{
    public class DisplayControl : IDisplayControl
    {
        private byte[] BrightnessLevels { get; set; }

        public DisplayControl()
        {
            BrightnessLevels = GetBrightnessLevels();
        }

        public int GetBrightness()
        {
            ManagementScope scope = new ManagementScope("root\\WMI");
            SelectQuery query = new SelectQuery("WmiMonitorBrightness");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
            ManagementObjectCollection mObjCollection = searcher.Get();

            // Only the first monitor's reading is used; with no instance FirstOrDefault yields 0.
            byte currentBrightness = mObjCollection.Cast<ManagementBaseObject>().Select(a => (byte)a.GetPropertyValue("CurrentBrightness")).FirstOrDefault();

            mObjCollection.Dispose();
            searcher.Dispose();

            if (currentBrightness <= 5) // see SetBrightness
            {
                currentBrightness = 0;
            }

            return currentBrightness;
        }

        public void SetBrightness(int targetBrightness)
        {
            if (targetBrightness <= 5)  // see IQTester_view: Brightness slider hides 5% from WMI
            {
                targetBrightness = 5;
            }

            // LastOrDefault is 0 for an empty level list, so no brightness is ever set when no
            // levels were found; targets above the highest level are ignored too.
            if (targetBrightness <= BrightnessLevels.LastOrDefault())
            {
                byte tempBrightness = 100;

                // Picks the first listed level at or above the target. Example: levels 0, 10, …,
                // 100 and target 37 give 40.
                foreach (var validStep in BrightnessLevels)
                {
                    if (validStep >= targetBrightness)
                    {
                        tempBrightness = validStep;
                        break;
                    }
                }

                SetMonitorBrightness(tempBrightness);
            }
        }

        private byte[] GetBrightnessLevels()
        {
            ManagementScope scope = new ManagementScope("root\\WMI");
            SelectQuery query = new SelectQuery("WmiMonitorBrightness");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
            byte[] brightnessLevels = new byte[0];

            using (ManagementObjectCollection mObjCollection = searcher.Get())
            {
                foreach (ManagementObject obj in mObjCollection)
                {
                    // The Level property holds the supported brightness values; only the first
                    // instance is read.
                    brightnessLevels = (byte[])obj["Level"];
                    break;
                }
            }

            searcher.Dispose();

            return brightnessLevels;
        }

        private void SetMonitorBrightness(byte brightness)
        {
            ManagementScope scope = new ManagementScope("root\\WMI");
            SelectQuery query = new SelectQuery("WmiMonitorBrightnessMethods");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);

            ManagementObjectCollection mObjCollMethod = searcher.Get();
            foreach (ManagementObject obj in mObjCollMethod)
            {
                // The arguments are the timeout, passed as uint.MaxValue, and the new brightness;
                // only the first instance is changed.
                obj.InvokeMethod("WmiSetBrightness", new object[] { uint.MaxValue, brightness });
                break;
            }

            mObjCollMethod.Dispose();
            searcher.Dispose();
        }
    }
}
