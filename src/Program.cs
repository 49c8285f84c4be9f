/*
 * Console test harness for a disk information and SMART wrapper. It prints wrapper and DLL
 * identification values, requires local administrator rights, and can send a UAC elevation
 * request. It then parses the arguments and runs one wrapper instance through configure, scan and
 * per-disk threshold setup. Every detected disk, or only the one whose number was given, gets a
 * summary, and a full detail dump follows when a number or --all was given. The extended-protocol
 * settings are applied before DiskScan, and thresholds after it, because the disk count is only
 * known once the scan has run.
 */
using System;
using moe.hsp.hspsmart.dotnet;

namespace hspsmart_dotnet
{
    /// <summary>
    /// HSPSMART.DLL 経由のテスト。
    /// ディスク情報・SMART 属性値の読み取り動作を確認する。
    ///
    /// 実行前提:
    ///   - 管理者権限が必要 (SMART 取得のため)
    ///
    /// 使い方:
    ///   hspsmart_dotnet.exe            → ディスク 0 番を表示
    ///   hspsmart_dotnet.exe 1          → ディスク 1 番を表示
    ///   hspsmart_dotnet.exe --all      → 全ディスクを表示
    ///   hspsmart_dotnet.exe --elevate  → 管理者権限を要求して再起動
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Exit codes: 0 for success, for an elevation request, or when no disks are found; 1 for a
        /// disk number outside the detected range; 2 when not an administrator and --elevate was
        /// not given.
        /// </summary>
        private static int Main(string[] args)
        {
            Console.WriteLine("HSPSMART.DLL test harness");
            Console.WriteLine("  wrapper CHECKDLL_VALUE = {0}", CHspSmartDotNet.GetVersion());
            Console.WriteLine("  DLL CHECKDLL_VALUE     = {0}", CHspSmartDotNet.CheckDLL());
            Console.WriteLine("  DLL bitness            = {0}bit", CHspSmartDotNet.GetHSPSMARTBits());
            // INFO_MAX is printed both from the wrapper's enum and from the DLL, so a mismatch
            // between the two shows up side by side in the output.
            Console.WriteLine("  INFO_MAX (wrapper)     = {0}", (int)CHspSmartDotNet.INFO.INFO_MAX);
            Console.WriteLine("  INFO_MAX (DLL)         = {0}", CHspSmartDotNet.GetInfoMax());
            Console.WriteLine();

            // 管理者権限チェック
            if (!CHspSmartDotNet.IsCurrentUserLocalAdministrator())
            {
                Console.Error.WriteLine("ERROR: SMART 取得は管理者権限が必要です。");
                Console.Error.WriteLine("「管理者として実行」から再起動してください。");
                Console.Error.WriteLine("(--elevate 引数で UAC 昇格要求を送れます)");

                // The whole argument list, including --elevate itself, is joined with single
                // spaces and handed to the elevation call. The process then returns 0 without
                // waiting for the elevated instance.
                foreach (string arg in args)
                {
                    if (arg == "--elevate")
                    {
                        CHspSmartDotNet.ShellExecuteExAdminW(string.Join(" ", args));
                        return 0;
                    }
                }
                return 2;
            }

            // Every integer argument overwrites targetDisk, so the last one wins; for example "1
            // 3" selects disk 3. Non-numeric arguments other than --all are ignored here. Negative
            // numbers still parse and are rejected by the range check further down.
            int? targetDisk = null;
            bool showAll = false;
            foreach (string a in args)
            {
                if (a == "--all")
                {
                    showAll = true;
                    continue;
                }
                int n;
                if (int.TryParse(a, out n))
                {
                    targetDisk = n;
                }
            }

            // The using block disposes the wrapper on every exit path inside it, including the
            // early returns for zero disks and for an out-of-range disk number.
            using (CHspSmartDotNet smart = new CHspSmartDotNet())
            {
                // 拡張プロトコル設定
                smart.SetUSB1394(CHspSmartDotNet.FLAG_USB.ALL);
                smart.SetCsmiType(CHspSmartDotNet.CSMI_TYPE.ENABLE_AUTO);
                smart.SetAtaPassThroughSmart(true);

                // ディスク検出
                Console.WriteLine(">>> DiskScan 実行中...");
                // scanRet is only printed; the count used afterwards comes from GetCount, not from
                // this return value.
                int scanRet = smart.DiskScan(true, true, true, true, false);
                for (int i = 0; i < smart.GetCount(); i++)
                {
                    // The same threshold values are applied to each detected disk. The loop bound
                    // is re-read from GetCount, so it is zero iterations when nothing was
                    // detected.
                    smart.SetThreshold(i, 1, 1, 1, 10);
                }
                Console.WriteLine("DiskScan ret = {0}", scanRet);

                int n = smart.GetCount();
                Console.WriteLine("検出ディスク数: {0}", n);
                Console.WriteLine("IsAdvancedDiskSearch  = {0}", smart.IsAdvancedDiskSearch);
                Console.WriteLine("IsEnabledWmi          = {0}", smart.IsEnabledWmi);
                Console.WriteLine("IsWorkaroundHD204UI   = {0}", smart.IsWorkaroundHD204UI);
                Console.WriteLine("IsWorkaroundAdataSsd  = {0}", smart.IsWorkaroundAdataSsd);
                Console.WriteLine();

                if (n == 0)
                {
                    Console.WriteLine("SMART 対応ディスクが見つかりませんでした。");
                    return 0;
                }

                // [lo, hi) is the range of disk indices to print. With no number it is 0..n,
                // meaning all disks. With n = 3 and target 1 it is [1, 2). Target 3 gives hi = 4 >
                // 3 and target -1 gives lo = -1, and both end with exit code 1.
                int lo = targetDisk ?? 0;
                int hi = (targetDisk.HasValue) ? (targetDisk.Value + 1) : n;
                if (lo < 0 || hi > n)
                {
                    Console.Error.WriteLine("指定ディスク番号が範囲外です (0..{0})", n - 1);
                    return 1;
                }

                for (int i = lo; i < hi; i++)
                {
                    PrintDiskSummary(smart, i);
                    // Details are printed only for an explicit disk number or --all. With no
                    // arguments every disk gets a summary only.
                    if (targetDisk.HasValue || showAll)
                    {
                        PrintDiskDetail(smart, i);
                    }
                }
            }
            return 0;
        }

        private static void PrintDiskSummary(CHspSmartDotNet smart, int i)
        {
            Console.WriteLine("================================================================");
            Console.WriteLine(" Disk #{0}", i);
            Console.WriteLine("================================================================");

            // A single err variable receives each call's status and is overwritten every time. The
            // summary never inspects it, so failed reads print whatever value came back.
            int err;
            string model = smart.GetInfoString(i, CHspSmartDotNet.INFO.MODEL, out err);
            string serial = smart.GetInfoString(i, CHspSmartDotNet.INFO.SERIALNUMBER, out err);
            string firm = smart.GetInfoString(i, CHspSmartDotNet.INFO.FIRMWAREREV, out err);
            string iface = smart.GetInfoString(i, CHspSmartDotNet.INFO.INTERFACE, out err);
            string encl = smart.GetInfoString(i, CHspSmartDotNet.INFO.ENCLOSURE, out err);
            string cmdType = smart.GetInfoString(i, CHspSmartDotNet.INFO.COMMANDTYPESTRING, out err);
            string driveMap = smart.GetInfoString(i, CHspSmartDotNet.INFO.DRIVEMAP, out err);

            int size = smart.GetInfoInt(i, CHspSmartDotNet.INFO.TOTALDISKSIZE, out err);
            int temp = smart.GetInfoInt(i, CHspSmartDotNet.INFO.TEMPERATURE, out err);
            int life = smart.GetInfoInt(i, CHspSmartDotNet.INFO.LIFE, out err);
            int isSSD = smart.GetInfoInt(i, CHspSmartDotNet.INFO.ISSSD, out err);
            int isNVMe = smart.GetInfoInt(i, CHspSmartDotNet.INFO.ISNVME, out err);
            int st = smart.CheckDiskStatus(i);

            Console.WriteLine("  Model    : {0}", model);
            Console.WriteLine("  Serial   : {0}", serial);
            Console.WriteLine("  Firmware : {0}", firm);
            Console.WriteLine("  Interface: {0}", iface);
            Console.WriteLine("  Enclosure: {0}", encl);
            Console.WriteLine("  CmdType  : {0}", cmdType);
            Console.WriteLine("  DriveMap : {0}", driveMap);
            Console.WriteLine("  Size     : {0} MB", size);
            // 温度・寿命は不明時にセンチネル値が返るため、生値に (N/A) を付けて表示する。
            Console.WriteLine("  Temp     : {0}{1} ℃", temp, (temp <= -1000 ? " (N/A)" : ""));
            // Life gets a "%" unit only when it is non-negative; otherwise "(N/A)" takes the
            // unit's place.
            Console.WriteLine("  Life     : {0}{1}", life, (life < 0 ? " (N/A)" : "%"));
            Console.WriteLine("  IsSSD    : {0}", isSSD != 0);
            Console.WriteLine("  IsNVMe   : {0}", isNVMe != 0);
            // The raw status code is printed alongside its label, so unexpected codes stay visible
            // even when the label is "?".
            Console.WriteLine("  Status   : {0} ({1})", st, HealthStatusLabel(st));
            Console.WriteLine();
        }

        private static void PrintDiskDetail(CHspSmartDotNet smart, int i)
        {
            // The identify and SMART data for this disk are refreshed before any of the reads
            // below, so the detail dump reflects the refreshed state rather than only the
            // scan-time data.
            smart.UpdateIdInfo(i);
            smart.UpdateSmartInfo(i);

            Console.WriteLine(" -- detail -- ");
            DumpInt(smart, i, CHspSmartDotNet.INFO.INTERFACETYPE);
            DumpInt(smart, i, CHspSmartDotNet.INFO.COMMANDTYPE);
            DumpInt(smart, i, CHspSmartDotNet.INFO.PHYSICALDRIVEID);
            DumpInt(smart, i, CHspSmartDotNet.INFO.SCSIPORT);
            DumpInt(smart, i, CHspSmartDotNet.INFO.SCSITARGETID);
            DumpInt(smart, i, CHspSmartDotNet.INFO.SCSIBUS);
            DumpInt(smart, i, CHspSmartDotNet.INFO.BUFFERSIZE);
            DumpInt(smart, i, CHspSmartDotNet.INFO.NOMINALMEDIAROTATIONRATE);
            DumpInt(smart, i, CHspSmartDotNet.INFO.IS_LOGICALSECTORSIZE);
            DumpInt(smart, i, CHspSmartDotNet.INFO.PHYSICALSECTORSIZE);
            DumpInt(smart, i, CHspSmartDotNet.INFO.ISVOLATILEWRITECACHEPRESENT);
            DumpInt(smart, i, CHspSmartDotNet.INFO.ISTRIMSUPPORTED);
            DumpInt(smart, i, CHspSmartDotNet.INFO.ISNVMETHRESHOLDSUPPORTED);
            DumpInt(smart, i, CHspSmartDotNet.INFO.ISNVMETHERMALMANAGEMENTSUPPORTED);
            DumpInt(smart, i, CHspSmartDotNet.INFO.ISSTREAMINGSUPPORTED);
            DumpInt(smart, i, CHspSmartDotNet.INFO.ISGPLSUPPORTED);
            DumpInt(smart, i, CHspSmartDotNet.INFO.ISDEVICESLEEPSUPPORTED);
            DumpInt(smart, i, CHspSmartDotNet.INFO.HOSTREADSWRITESUNIT);
            DumpInt(smart, i, CHspSmartDotNet.INFO.NANDWRITESUNIT);
            DumpInt(smart, i, CHspSmartDotNet.INFO.HOSTREADS);
            DumpInt(smart, i, CHspSmartDotNet.INFO.HOSTWRITES);
            DumpInt(smart, i, CHspSmartDotNet.INFO.NANDWRITES);
            DumpInt(smart, i, CHspSmartDotNet.INFO.WEARLEVELINGCOUNT);
            DumpInt(smart, i, CHspSmartDotNet.INFO.POWERONCOUNT);
            DumpInt(smart, i, CHspSmartDotNet.INFO.DETECTEDPOWERONHOURS);
            DumpInt(smart, i, CHspSmartDotNet.INFO.MEASUREDPOWERONHOURS);
            // Sector counts and cache size go through the 64-bit reader. Only the temperature
            // multiplier uses the double reader.
            DumpInt64(smart, i, CHspSmartDotNet.INFO.NUMBEROFSECTORS);
            DumpInt64(smart, i, CHspSmartDotNet.INFO.SECTOR48);
            DumpInt64(smart, i, CHspSmartDotNet.INFO.NVCACHESIZE);
            DumpDouble(smart, i, CHspSmartDotNet.INFO.TEMPERATUREMULTIPLIER);
            DumpStr(smart, i, CHspSmartDotNet.INFO.MAXTRANSFERMODE);
            DumpStr(smart, i, CHspSmartDotNet.INFO.CURRENTTRANSFERMODE);
            DumpStr(smart, i, CHspSmartDotNet.INFO.MAJORVERSION);
            DumpStr(smart, i, CHspSmartDotNet.INFO.MINORVERSION);
            DumpStr(smart, i, CHspSmartDotNet.INFO.SSDVENDORSTRING);
            DumpStr(smart, i, CHspSmartDotNet.INFO.DEVICENOMINALFORMFACTOR);
            DumpStr(smart, i, CHspSmartDotNet.INFO.SMARTKEYNAME);
            DumpStr(smart, i, CHspSmartDotNet.INFO.PNPDEVICEID);

            Console.WriteLine();
            Console.WriteLine(" -- SMART attributes -- ");
            int[] att; int[] flag; int[] cur; int[] wor; int[] thr; long[] raw;
            // GetSmartInfo fills six parallel arrays indexed by slot k, and only ret == 0 is
            // treated as success. Slots whose attribute ID is 0 are skipped as empty. Each row
            // shows the ID as two hex digits, the flag as four hex digits, current, worst and
            // threshold right-aligned in width 3, and raw in width 15. For example, ID 194 prints
            // as "C2".
            int ret = smart.GetSmartInfo(i, out att, out flag, out cur, out wor, out thr, out raw);
            if (ret == 0)
            {
                Console.WriteLine(" ID  Flag  Cur Wor Thr     Raw");
                for (int k = 0; k < att.Length; k++)
                {
                    if (att[k] == 0) continue;
                    Console.WriteLine(" {0:X02}  {1:X04}  {2,3} {3,3} {4,3}   {5,15}",
                        att[k], flag[k], cur[k], wor[k], thr[k], raw[k]);
                }
            }
            else
            {
                Console.WriteLine(" GetSmartInfo ret = {0}", ret);
            }

            // struct 取得系は例外が起こり得るため try/catch で囲む
            try
            {
                // All six struct reads finish before anything is printed. If any of them throws,
                // none of this section's lines appear, only the error message. The arrays are used
                // here only for their lengths and counts.
                byte[] identify = smart.GetIdentifyDevice(i);
                byte[] readData = smart.GetSmartReadData(i);
                byte[] thrData = smart.GetSmartReadThreshold(i);
                CHspSmartDotNet.SMART_ATTRIBUTE[] attrs = smart.GetAttributes(i);
                CHspSmartDotNet.SMART_THRESHOLD[] thrs = smart.GetThresholds(i);
                int[] nvme = smart.GetTemperatureNVMe(i);

                Console.WriteLine();
                Console.WriteLine(" -- struct sizes (GetInfoStruct) -- ");
                Console.WriteLine(" IdentifyDevice    : {0} bytes", identify.Length);
                Console.WriteLine(" SmartReadData     : {0} bytes", readData.Length);
                Console.WriteLine(" SmartReadThreshold: {0} bytes", thrData.Length);
                Console.WriteLine(" Attributes        : {0} entries", attrs.Length);
                Console.WriteLine(" Thresholds        : {0} entries", thrs.Length);
                Console.Write(" NVMe temps (℃)   :");
                // NVMe temperatures print space-separated on one line; an empty array leaves just
                // the label.
                foreach (int t in nvme) Console.Write(" {0}", t);
                Console.WriteLine();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(" GetInfoStruct 系で例外: {0}", ex.Message);
            }
            Console.WriteLine();
        }

        /// <summary>
        /// The INFO member's enum name is printed left-aligned in a 36-character column. A non-zero
        /// status is appended after the value, e.g. err = 3 gives " (ret=3)"; a zero status appends
        /// nothing.
        /// </summary>
        private static void DumpInt(CHspSmartDotNet smart, int i, CHspSmartDotNet.INFO info)
        {
            int err;
            int v = smart.GetInfoInt(i, info, out err);
            Console.WriteLine("  {0,-36} = {1}{2}", info, v, (err != 0 ? " (ret=" + err + ")" : ""));
        }

        /// <summary>
        /// Same layout as DumpInt, but reads through GetInfoInt64 for values that may exceed 32
        /// bits.
        /// </summary>
        private static void DumpInt64(CHspSmartDotNet smart, int i, CHspSmartDotNet.INFO info)
        {
            int err;
            long v = smart.GetInfoInt64(i, info, out err);
            Console.WriteLine("  {0,-36} = {1}{2}", info, v, (err != 0 ? " (ret=" + err + ")" : ""));
        }

        /// <summary>
        /// Same layout as DumpInt, but reads through GetInfoDouble and prints the value with
        /// default double formatting.
        /// </summary>
        private static void DumpDouble(CHspSmartDotNet smart, int i, CHspSmartDotNet.INFO info)
        {
            int err;
            double v = smart.GetInfoDouble(i, info, out err);
            Console.WriteLine("  {0,-36} = {1}{2}", info, v, (err != 0 ? " (ret=" + err + ")" : ""));
        }

        /// <summary>
        /// The value is wrapped in quotes so that an empty or whitespace-only string is still
        /// visible in the output.
        /// </summary>
        private static void DumpStr(CHspSmartDotNet smart, int i, CHspSmartDotNet.INFO info)
        {
            int err;
            string v = smart.GetInfoString(i, info, out err);
            Console.WriteLine("  {0,-36} = \"{1}\"{2}", info, v, (err != 0 ? " (ret=" + err + ")" : ""));
        }

        /// <summary>
        /// Maps the status codes returned by CheckDiskStatus to display labels. Any value not
        /// listed in the switch yields "?".
        /// </summary>
        private static string HealthStatusLabel(int st)
        {
            switch (st)
            {
                case (int)CHspSmartDotNet.HEALTH_STATUS_CODE.UNKNOWN: return "不明";
                case (int)CHspSmartDotNet.HEALTH_STATUS_CODE.GOOD: return "正常";
                case (int)CHspSmartDotNet.HEALTH_STATUS_CODE.CAUTION: return "注意";
                case (int)CHspSmartDotNet.HEALTH_STATUS_CODE.BAD: return "異常";
                case (int)CHspSmartDotNet.HEALTH_STATUS_CODE.NULL_HANDLE: return "Null ハンドル";
                case (int)CHspSmartDotNet.HEALTH_STATUS_CODE.OUT_OF_RANGE: return "範囲外";
                default: return "?";
            }
        }
    }
}
