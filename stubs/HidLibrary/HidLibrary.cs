// Stand-in for the HidLibrary assembly (USB HID access): only the members the programs call, over
// in-memory devices keyed by vendor id / product id. By default one device exists: vid 0x152a pid 0x85dc
// (the cue light of the microphone array). Environment:
//   DORVATRO_HID_ABSENT=1   no device is present (Enumerate finds none, IsConnected is false)
//   DORVATRO_HID_LOG=path   each written report is appended to that file as one hex line
//   DORVATRO_HID_INPUT=hex;hex...   reports the device gives to Read() (queued when the device is made)
// In-process, a test can use HidDevices.Get(vid, pid) to queue input (QueueInput) and to see the
// written reports (WrittenReports).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace HidLibrary
{
    public static class HidDevices
    {
        private static readonly Dictionary<long, HidDevice> devices = new Dictionary<long, HidDevice>();

        static HidDevices()
        {
            Add(0x152a, 0x85dc);
        }

        internal static bool Absent
        {
            get { return Environment.GetEnvironmentVariable("DORVATRO_HID_ABSENT") == "1"; }
        }

        private static HidDevice Add(int vendorId, int productId)
        {
            var device = new HidDevice(vendorId, productId);
            devices[((long)vendorId << 32) | (uint)productId] = device;
            return device;
        }

        public static IEnumerable<HidDevice> Enumerate(int vendorId, params int[] productIds)
        {
            if (Absent)
                return new HidDevice[0];
            lock (devices)
                return devices.Values.Where(d => d.VendorId == vendorId && productIds.Contains(d.ProductId)).ToArray();
        }

        // The in-memory device of vid/pid (made when missing), present or not.
        public static HidDevice Get(int vendorId, int productId)
        {
            lock (devices)
            {
                HidDevice device;
                return devices.TryGetValue(((long)vendorId << 32) | (uint)productId, out device) ? device : Add(vendorId, productId);
            }
        }
    }

    public class HidDevice : IDisposable
    {
        private readonly Queue<byte[]> input = new Queue<byte[]>();
        private readonly List<byte[]> written = new List<byte[]>();
        private bool open;

        internal HidDevice(int vendorId, int productId)
        {
            VendorId = vendorId;
            ProductId = productId;
            var hex = Environment.GetEnvironmentVariable("DORVATRO_HID_INPUT");
            if (!string.IsNullOrEmpty(hex))
                foreach (var line in hex.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    input.Enqueue(FromHex(line.Trim()));
        }

        public int VendorId { get; private set; }
        public int ProductId { get; private set; }
        public string Description { get { return string.Format("HID device {0:x4}:{1:x4}", VendorId, ProductId); } }
        public bool IsConnected { get { return !HidDevices.Absent; } }
        public bool IsOpen { get { lock (input) return open; } }

        public void OpenDevice()
        {
            lock (input) open = true;
        }

        public void CloseDevice()
        {
            lock (input)
            {
                open = false;
                Monitor.PulseAll(input);
            }
        }

        public void Dispose()
        {
            CloseDevice();
        }

        // Blocks until a report is queued (Success), the device is closed (ReadError) or gone (NotConnected).
        public HidDeviceData Read()
        {
            lock (input)
            {
                if (!open)
                    open = true;
                while (input.Count == 0 && open && IsConnected)
                    Monitor.Wait(input, 200);
                if (!IsConnected)
                    return new HidDeviceData(HidDeviceData.ReadStatus.NotConnected);
                if (input.Count == 0)
                    return new HidDeviceData(HidDeviceData.ReadStatus.ReadError);
                return new HidDeviceData(input.Dequeue(), HidDeviceData.ReadStatus.Success);
            }
        }

        public bool WriteReport(HidReport report)
        {
            if (!IsConnected)
                return false;
            var bytes = report.GetBytes();
            lock (written)
                written.Add(bytes);
            var log = Environment.GetEnvironmentVariable("DORVATRO_HID_LOG");
            if (!string.IsNullOrEmpty(log))
                lock (written)
                    File.AppendAllText(log, BitConverter.ToString(bytes).Replace("-", "") + Environment.NewLine);
            return true;
        }

        // Stand-in only: what a test gives the device to be read.
        public void QueueInput(byte[] report)
        {
            lock (input)
            {
                input.Enqueue(report);
                Monitor.PulseAll(input);
            }
        }

        // Stand-in only: every report written so far (report id first).
        public List<byte[]> WrittenReports
        {
            get { lock (written) return new List<byte[]>(written); }
        }

        private static byte[] FromHex(string hex)
        {
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }
    }

    public class HidDeviceData
    {
        public enum ReadStatus { Success, WaitTimedOut, WaitFail, NoDataRead, ReadError, NotConnected }

        public HidDeviceData(ReadStatus status) : this(new byte[0], status) { }

        public HidDeviceData(byte[] data, ReadStatus status)
        {
            Data = data;
            Status = status;
        }

        public byte[] Data { get; private set; }
        public ReadStatus Status { get; private set; }
    }

    // As in HidLibrary: byte 0 of the data is the report id, the rest (cut or padded to reportSize - 1) the report.
    public class HidReport
    {
        public HidReport(int reportSize, HidDeviceData deviceData)
        {
            Data = new byte[Math.Max(reportSize - 1, 0)];
            var src = deviceData.Data ?? new byte[0];
            if (src.Length > 0)
            {
                ReportId = src[0];
                Array.Copy(src, 1, Data, 0, Math.Min(src.Length - 1, Data.Length));
            }
        }

        public byte ReportId { get; set; }
        public byte[] Data { get; set; }

        public byte[] GetBytes()
        {
            var bytes = new byte[Data.Length + 1];
            bytes[0] = ReportId;
            Array.Copy(Data, 0, bytes, 1, Data.Length);
            return bytes;
        }
    }
}
