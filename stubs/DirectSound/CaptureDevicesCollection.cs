// Stand-in for Managed DirectX's Microsoft.DirectX.DirectSound capture-device list: a plain list of
// sound cards. Entry 0 is the primary driver, as on Windows. DORVATRO_CAPTURE_DEVICES (names separated
// by ';') replaces the default list.
using System;
using System.Collections.Generic;

namespace Microsoft.DirectX.DirectSound
{
    public class DeviceInformation
    {
        public string Description { get; set; }
    }

    public class CaptureDevicesCollection
    {
        private readonly List<DeviceInformation> mDevices = new List<DeviceInformation>();

        public CaptureDevicesCollection()
        {
            string names = Environment.GetEnvironmentVariable("DORVATRO_CAPTURE_DEVICES");
            if (string.IsNullOrEmpty(names))
            {
                names = "Primary Sound Capture Driver;Microphone (Stand-in Audio);Line In (Stand-in Audio)";
            }
            foreach (string name in names.Split(';'))
            {
                mDevices.Add(new DeviceInformation { Description = name });
            }
        }

        public int Count
        {
            get { return mDevices.Count; }
        }

        public DeviceInformation this[int index]
        {
            get { return mDevices[index]; }
        }
    }
}
