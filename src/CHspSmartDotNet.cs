/*
 * Wraps a native SMART library through P/Invoke: the constructor opens one DLL handle, each
 * instance method passes that handle to the DLL, and Dispose closes it once. Scan options are set
 * on the handle, DiskScan fills its disk list, and disk-specific calls take a disk index and an
 * INFO code. Raw sectors are fetched in two calls, size first and then the copy. ATA SMART data
 * and threshold sectors are cut into fixed 12-byte entries, while NVMe disks give no entries and
 * their temperatures come from the log instead. Most getters report failure as a negative code,
 * but those built on GetInfoStruct throw.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace moe.hsp.hspsmart.dotnet
{
    /// <summary>
    /// .NET wrapper of HSPSMART.DLL: one DLL handle scans the disks and reads their values.
    /// </summary>
    public class CHspSmartDotNet : IDisposable
    {
        // No extension: Windows loads HSPSMART.DLL, Linux libHSPSMART.so.
        private const string DLL = "HSPSMART";
        /// <summary>
        /// GetVersion returns this constant without any DLL call.
        /// </summary>
        private const int CHECKDLL_VALUE = 1;
        // ATA SMART data and threshold sectors: 30 entries of 12 bytes from offset 2.
        private const int ATTRIBUTE_MAX = 30;
        /// <summary>
        /// Each entry has the id at +0, 16-bit flags at +1, current at +3, worst at +4 and six raw
        /// bytes at +5. The 30 entries therefore span offsets 2 to 361, and the parser needs at
        /// least 363 bytes because the last raw read takes eight bytes from offset 355.
        /// </summary>
        private const int ATTRIBUTE_SIZE = 12;

        /// <summary>
        /// Each member's position is the number sent to the DLL, so inserting or reordering entries
        /// changes the value every call asks for. INFO_MAX comes out as 53, the count of the
        /// entries before it.
        /// </summary>
        public enum INFO
        {
            MODEL, SERIALNUMBER, FIRMWAREREV, INTERFACE, ENCLOSURE, COMMANDTYPESTRING, DRIVEMAP,
            TOTALDISKSIZE, TEMPERATURE, LIFE, ISSSD, ISNVME,
            INTERFACETYPE, COMMANDTYPE, PHYSICALDRIVEID, SCSIPORT, SCSITARGETID, SCSIBUS, BUFFERSIZE,
            NOMINALMEDIAROTATIONRATE, IS_LOGICALSECTORSIZE, PHYSICALSECTORSIZE,
            ISVOLATILEWRITECACHEPRESENT, ISTRIMSUPPORTED, ISNVMETHRESHOLDSUPPORTED,
            ISNVMETHERMALMANAGEMENTSUPPORTED, ISSTREAMINGSUPPORTED, ISGPLSUPPORTED, ISDEVICESLEEPSUPPORTED,
            HOSTREADSWRITESUNIT, NANDWRITESUNIT, HOSTREADS, HOSTWRITES, NANDWRITES, WEARLEVELINGCOUNT,
            POWERONCOUNT, DETECTEDPOWERONHOURS, MEASUREDPOWERONHOURS,
            NUMBEROFSECTORS, SECTOR48, NVCACHESIZE, TEMPERATUREMULTIPLIER,
            MAXTRANSFERMODE, CURRENTTRANSFERMODE, MAJORVERSION, MINORVERSION, SSDVENDORSTRING,
            DEVICENOMINALFORMFACTOR, SMARTKEYNAME, PNPDEVICEID,
            // 512-byte sectors
            IDENTIFYDEVICE, SMARTREADDATA, SMARTREADTHRESHOLD,
            INFO_MAX
        }

        [Flags]
        public enum FLAG_USB
        {
            ALL = 0xFF
        }

        public enum CSMI_TYPE
        {
            ENABLE_AUTO = 1
        }

        public enum HEALTH_STATUS_CODE
        {
            UNKNOWN = 0,
            GOOD = 1,
            CAUTION = 2,
            BAD = 3,
            NULL_HANDLE = -1,
            OUT_OF_RANGE = -2
        }

        public struct SMART_ATTRIBUTE
        {
            public byte Id;
            public ushort StatusFlags;
            public byte CurrentValue;
            public byte WorstValue;
            /// <summary>
            /// Only the low 48 bits are kept, so this is never negative.
            /// </summary>
            public long RawValue;
        }

        public struct SMART_THRESHOLD
        {
            public byte Id;
            public byte ThresholdValue;
        }

        public static int GetVersion()
        {
            return CHECKDLL_VALUE;
        }

        [DllImport(DLL)] public static extern int CheckDLL();
        [DllImport(DLL)] public static extern int GetHSPSMARTBits();
        [DllImport(DLL)] public static extern int GetInfoMax();
        [DllImport(DLL)] public static extern bool IsCurrentUserLocalAdministrator();
        // Restarts this program elevated with the arguments; 0 when it could be started.
        [DllImport(DLL, CharSet = CharSet.Unicode)] public static extern int ShellExecuteExAdminW(string arguments);

        // The DLL's calls on a handle, each behind the member of the same name.
        [DllImport(DLL)] private static extern int Open();
        [DllImport(DLL)] private static extern int Close(int handle);
        [DllImport(DLL)] private static extern int SetUSB1394(int handle, FLAG_USB flag);
        [DllImport(DLL)] private static extern int SetCsmiType(int handle, CSMI_TYPE type);
        [DllImport(DLL)] private static extern int SetAtaPassThroughSmart(int handle, bool flag);
        [DllImport(DLL)] private static extern int DiskScan(int handle, bool useWmi, bool advancedDiskSearch, bool workaroundHD204UI, bool workaroundAdataSsd, bool hideNoSmartDisk);
        [DllImport(DLL)] private static extern bool GetScanFlag(int handle, int index);
        [DllImport(DLL)] private static extern int GetCount(int handle);
        [DllImport(DLL)] private static extern int SetThreshold(int handle, int disk, int reallocated, int pending, int uncorrectable, int life);
        [DllImport(DLL, CharSet = CharSet.Unicode)] private static extern int GetInfoString(int handle, int disk, INFO info, StringBuilder buf, int size);
        [DllImport(DLL)] private static extern int GetInfoInt64(int handle, int disk, INFO info, out long value);
        [DllImport(DLL)] private static extern int GetInfoDouble(int handle, int disk, INFO info, out double value);
        [DllImport(DLL)] private static extern int GetInfoStruct(int handle, int disk, INFO info, byte[] buf, int size);
        [DllImport(DLL)] private static extern int CheckDiskStatus(int handle, int disk);
        [DllImport(DLL)] private static extern int UpdateIdInfo(int handle, int disk);
        [DllImport(DLL)] private static extern int UpdateSmartInfo(int handle, int disk);

        /// <summary>
        /// Set by the constructor and set to -1 by Dispose; every instance call passes it unchanged
        /// to the DLL.
        /// </summary>
        private int handle;

        public CHspSmartDotNet()
        {
            handle = Open();
            // A negative handle means Open failed, so no object is created.
            if (handle < 0) throw new InvalidOperationException("no HSPSMART handle");
        }

        public void Dispose()
        {
            // The guard and the reset to -1 make a second Dispose a no-op instead of a second
            // Close.
            if (handle >= 0)
            {
                Close(handle);
                handle = -1;
            }
        }

        public int SetUSB1394(FLAG_USB flag)
        {
            return SetUSB1394(handle, flag);
        }

        public int SetCsmiType(CSMI_TYPE type)
        {
            return SetCsmiType(handle, type);
        }

        public int SetAtaPassThroughSmart(bool flag)
        {
            return SetAtaPassThroughSmart(handle, flag);
        }

        public int DiskScan(bool useWmi, bool advancedDiskSearch, bool workaroundHD204UI, bool workaroundAdataSsd, bool hideNoSmartDisk)
        {
            return DiskScan(handle, useWmi, advancedDiskSearch, workaroundHD204UI, workaroundAdataSsd, hideNoSmartDisk);
        }

        // The flags of the last DiskScan, in its argument order.
        public bool IsEnabledWmi
        {
            get { return GetScanFlag(handle, 0); }
        }

        public bool IsAdvancedDiskSearch
        {
            get { return GetScanFlag(handle, 1); }
        }

        public bool IsWorkaroundHD204UI
        {
            get { return GetScanFlag(handle, 2); }
        }

        public bool IsWorkaroundAdataSsd
        {
            get { return GetScanFlag(handle, 3); }
        }

        public int GetCount()
        {
            return GetCount(handle);
        }

        // CAUTION from these reallocated (05), pending (C5), uncorrectable (C6) counts and life %.
        public int SetThreshold(int disk, int reallocated, int pending, int uncorrectable, int life)
        {
            return SetThreshold(handle, disk, reallocated, pending, uncorrectable, life);
        }

        // ret is 0 when read, else the DLL's negative code.
        public string GetInfoString(int disk, INFO info, out int ret)
        {
            StringBuilder buf = new StringBuilder(1024);
            // The buffer's capacity of 1024 chars is passed as the size the DLL may write.
            ret = GetInfoString(handle, disk, info, buf, buf.Capacity);
            return buf.ToString();
        }

        public int GetInfoInt(int disk, INFO info, out int ret)
        {
            // Reads 64 bits and narrows them with a cast, so a value outside the int range does
            // not keep its value; GetInfoInt64 returns it whole.
            return (int)GetInfoInt64(disk, info, out ret);
        }

        public long GetInfoInt64(int disk, INFO info, out int ret)
        {
            long value;
            ret = GetInfoInt64(handle, disk, info, out value);
            return value;
        }

        public double GetInfoDouble(int disk, INFO info, out int ret)
        {
            double value;
            ret = GetInfoDouble(handle, disk, info, out value);
            return value;
        }

        public int CheckDiskStatus(int disk)
        {
            return CheckDiskStatus(handle, disk);
        }

        public int UpdateIdInfo(int disk)
        {
            return UpdateIdInfo(handle, disk);
        }

        public int UpdateSmartInfo(int disk)
        {
            return UpdateSmartInfo(handle, disk);
        }

        public byte[] GetIdentifyDevice(int disk)
        {
            return GetInfoStruct(disk, INFO.IDENTIFYDEVICE);
        }

        public byte[] GetSmartReadData(int disk)
        {
            return GetInfoStruct(disk, INFO.SMARTREADDATA);
        }

        public byte[] GetSmartReadThreshold(int disk)
        {
            return GetInfoStruct(disk, INFO.SMARTREADTHRESHOLD);
        }

        public SMART_ATTRIBUTE[] GetAttributes(int disk)
        {
            // Throws when the data sector cannot be read, and returns an empty array for an NVMe
            // disk.
            return ParseAttributes(disk, GetSmartReadData(disk));
        }

        public SMART_THRESHOLD[] GetThresholds(int disk)
        {
            return ParseThresholds(disk, GetSmartReadThreshold(disk));
        }

        // The 30 slots, empty ones with id 0, the threshold matched by id; returns 0 or the failed
        // read's code.
        public int GetSmartInfo(int disk, out int[] id, out int[] flags, out int[] current, out int[] worst, out int[] threshold, out long[] raw)
        {
            id = new int[ATTRIBUTE_MAX];
            flags = new int[ATTRIBUTE_MAX];
            current = new int[ATTRIBUTE_MAX];
            worst = new int[ATTRIBUTE_MAX];
            threshold = new int[ATTRIBUTE_MAX];
            raw = new long[ATTRIBUTE_MAX];
            byte[] data;
            byte[] thrData;
            // Both reads always run because both arguments are evaluated. A successful read is
            // never negative, so Min yields the failure code: 512 and -3 give -3, and the arrays
            // stay all zero.
            int ret = Math.Min(ReadStruct(disk, INFO.SMARTREADDATA, out data), ReadStruct(disk, INFO.SMARTREADTHRESHOLD, out thrData));
            if (ret < 0) return ret;
            // For an NVMe disk both arrays are empty, so the loop does nothing and 0 is returned
            // with every slot zero.
            SMART_ATTRIBUTE[] attrs = ParseAttributes(disk, data);
            SMART_THRESHOLD[] thrs = ParseThresholds(disk, thrData);
            for (int k = 0; k < attrs.Length; k++)
            {
                id[k] = attrs[k].Id;
                flags[k] = attrs[k].StatusFlags;
                current[k] = attrs[k].CurrentValue;
                worst[k] = attrs[k].WorstValue;
                raw[k] = attrs[k].RawValue;
                foreach (SMART_THRESHOLD t in thrs)
                {
                    // Id 0 marks an empty slot, so unused threshold entries never fill a slot.
                    // With duplicate ids, the last match wins.
                    if (t.Id != 0 && t.Id == attrs[k].Id) threshold[k] = t.ThresholdValue;
                }
            }
            return 0;
        }

        // The NVMe log's composite temperature, then each non-zero sensor, in °C.
        public int[] GetTemperatureNVMe(int disk)
        {
            List<int> temps = new List<int>();
            // A non-NVMe disk gives an empty array rather than having an ATA sector parsed as a
            // log.
            if (!IsNVMe(disk)) return temps.ToArray();
            byte[] log = GetSmartReadData(disk);
            // Kelvin becomes °C by subtracting 273; for example, 311 gives 38.
            temps.Add(BitConverter.ToUInt16(log, 1) - 273);
            // Eight 16-bit sensor slots sit at offsets 200 to 214. Zero slots are skipped, so the
            // array holds one to nine values.
            for (int p = 200; p < 216; p += 2)
            {
                int kelvin = BitConverter.ToUInt16(log, p);
                if (kelvin != 0) temps.Add(kelvin - 273);
            }
            return temps.ToArray();
        }

        private bool IsNVMe(int disk)
        {
            int ret;
            // Any value other than 1 counts as not NVMe.
            return GetInfoInt(disk, INFO.ISNVME, out ret) == 1;
        }

        // Asks the DLL for the size, then copies; returns the size or a negative code.
        private int ReadStruct(int disk, INFO info, out byte[] buf)
        {
            // A null buffer with size 0 asks only for the size.
            int size = GetInfoStruct(handle, disk, info, null, 0);
            // buf is always assigned, and it is empty when the size query fails, so the out
            // parameter holds an array even with a negative code.
            buf = new byte[Math.Max(size, 0)];
            return (size < 0) ? size : GetInfoStruct(handle, disk, info, buf, size);
        }

        private byte[] GetInfoStruct(int disk, INFO info)
        {
            byte[] buf;
            int ret = ReadStruct(disk, info, out buf);
            // The message names the INFO member and the code, for example "cannot read
            // IDENTIFYDEVICE (ret=-3)".
            if (ret < 0) throw new InvalidOperationException(string.Format("cannot read {0} (ret={1})", info, ret));
            return buf;
        }

        // An NVMe drive's SMART data is no ATA table: no entries.
        private SMART_ATTRIBUTE[] ParseAttributes(int disk, byte[] data)
        {
            // IsNVMe costs one more DLL call on every parse. For the ATA layout, data must hold at
            // least 363 bytes.
            SMART_ATTRIBUTE[] attrs = new SMART_ATTRIBUTE[IsNVMe(disk) ? 0 : ATTRIBUTE_MAX];
            for (int k = 0; k < attrs.Length; k++)
            {
                int p = 2 + k * ATTRIBUTE_SIZE;
                attrs[k].Id = data[p];
                attrs[k].StatusFlags = BitConverter.ToUInt16(data, p + 1);
                attrs[k].CurrentValue = data[p + 3];
                attrs[k].WorstValue = data[p + 4];
                // raw: six bytes, little-endian
                attrs[k].RawValue = BitConverter.ToInt64(data, p + 5) & 0xFFFFFFFFFFFF;
            }
            return attrs;
        }

        private SMART_THRESHOLD[] ParseThresholds(int disk, byte[] data)
        {
            // A threshold entry uses the same 12-byte slots as the data sector, with the id at +0
            // and the threshold value at +1.
            SMART_THRESHOLD[] thrs = new SMART_THRESHOLD[IsNVMe(disk) ? 0 : ATTRIBUTE_MAX];
            for (int k = 0; k < thrs.Length; k++)
            {
                thrs[k].Id = data[2 + k * ATTRIBUTE_SIZE];
                thrs[k].ThresholdValue = data[3 + k * ATTRIBUTE_SIZE];
            }
            return thrs;
        }
    }
}
