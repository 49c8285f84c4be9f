/*
 * Runs the built program as a child process, with SMART_DISKS pointing at a disk-description file,
 * and checks its exit code, stdout and stderr. Run starts the process with both streams
 * redirected, reads stdout and then stderr to the end, and waits for exit. Every path is derived
 * from the test assembly's own folder, so the program must already be built with the same
 * configuration and framework. The cases cover the summary, one disk, every disk, a missing disk
 * file, an unprivileged user, and sector reads that fail.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using Xunit;

namespace hspsmart_dotnet.Tests
{
    // Each test starts the built program as a user does and checks what it prints and its exit code.
    [SupportedOSPlatform("linux")]
    public class ProgramTests
    {
        /// <summary>
        /// BaseDirectory ends in tests/bin/&lt;config&gt;/&lt;framework&gt;/, so four levels up is
        /// the repository root.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        // The program's output folder matches this one's configuration and framework.
        private static readonly string ProgramDir = Path.Combine(Root, "src", Path.GetRelativePath(Path.Combine(Root, "tests"), AppContext.BaseDirectory));
        /// <summary>
        /// For example, tests/bin/&lt;config&gt;/&lt;framework&gt; maps to
        /// src/bin/&lt;config&gt;/&lt;framework&gt;, where the program file sits.
        /// </summary>
        private static readonly string Exe = Path.Combine(ProgramDir, "hspsmart_dotnet");
        private static readonly string Disks = Path.Combine(Root, "stubs", "disks.txt");

        private static (int Code, string Out, string Err) Run(string fileName, string disks, params string[] args)
        {
            // Each argument is passed separately, so none needs quoting.
            ProcessStartInfo info = new ProcessStartInfo(fileName, args);
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            // null leaves SMART_DISKS unset
            info.Environment["SMART_DISKS"] = disks;
            using (Process p = Process.Start(info))
            {
                // ReadToEnd returns once the program closes the stream, and WaitForExit then makes
                // ExitCode available.
                string output = p.StandardOutput.ReadToEnd();
                string error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, output, error);
            }
        }

        [Fact]
        public void BareRunSummarizesEveryDiskWithItsStatus()
        {
            (int Code, string Out, string Err) r = Run(Exe, Disks);
            Assert.Equal(0, r.Code);
            Assert.Contains("DLL CHECKDLL_VALUE     = 1", r.Out);
            Assert.Contains("INFO_MAX (DLL)         = 53", r.Out);
            Assert.Contains("検出ディスク数: 4", r.Out);
            // With the four-disk stub, each of the three health states appears, and no detail
            // block is printed when no argument is given.
            Assert.Contains("Status   : 1 (正常)", r.Out);
            Assert.Contains("Status   : 2 (注意)", r.Out);
            Assert.Contains("Status   : 3 (異常)", r.Out);
            Assert.DoesNotContain("-- detail --", r.Out);
        }

        [Fact]
        public void DiskNumberShowsThatDisksDetail()
        {
            (int Code, string Out, string Err) ssd = Run(Exe, Disks, "1");
            Assert.Equal(0, ssd.Code);
            Assert.DoesNotContain("Disk #0", ssd.Out);
            // Threshold 10 is matched by the attribute's id, not by its slot.
            Assert.Contains(" 05  0033  100 100  10                 8\n", ssd.Out);
            Assert.Contains(" Attributes        : 30 entries", ssd.Out);

            (int Code, string Out, string Err) nvme = Run(Exe, Disks, "3");
            Assert.Contains(" NVMe temps (℃)   : 38 40 45\n", nvme.Out);
            // An NVMe disk answers the rotation-rate query with -3, and the printed value stays 0.
            Assert.Contains("  NOMINALMEDIAROTATIONRATE             = 0 (ret=-3)", nvme.Out);

            (int Code, string Out, string Err) outside = Run(Exe, Disks, "4");
            // Four disks give indices 0..3, so 4 exits with code 1 and prints the range on stderr.
            Assert.Equal(1, outside.Code);
            Assert.Contains("指定ディスク番号が範囲外です (0..3)", outside.Err);
        }

        [Fact]
        public void AllShowsEveryDisksDetail()
        {
            (int Code, string Out, string Err) r = Run(Exe, Disks, "--all");
            Assert.Equal(0, r.Code);
            // Split yields one more piece than there are separators, so four detail blocks give
            // five pieces.
            Assert.Equal(4, r.Out.Split(" -- detail -- ").Length - 1);
            Assert.Contains(" Disk #3", r.Out);
        }

        [Fact]
        public void NoDisksFoundWithoutTheDrivesFile()
        {
            (int Code, string Out, string Err) r = Run(Exe, null);
            // Without a disk file the scan finds nothing, and this is not an error exit.
            Assert.Equal(0, r.Code);
            Assert.Contains("SMART 対応ディスクが見つかりませんでした。", r.Out);
        }

        [Fact]
        public void NonAdministratorIsRefusedAndElevateExitsZero()
        {
            // The unprivileged user runs a copy in a folder that anyone can read.
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // "755" parsed in base 8 is rwxr-xr-x, which lets uid 65534 enter the folder and run
            // the copies.
            UnixFileMode mode = (UnixFileMode)Convert.ToInt32("755", 8);
            Directory.CreateDirectory(dir);
            File.SetUnixFileMode(dir, mode);
            foreach (string file in Directory.GetFiles(ProgramDir))
            {
                string copy = Path.Combine(dir, Path.GetFileName(file));
                File.Copy(file, copy);
                File.SetUnixFileMode(copy, mode);
            }
            string exe = Path.Combine(dir, "hspsmart_dotnet");

            (int Code, string Out, string Err) r = Run("setpriv", Disks, "--reuid=65534", "--regid=65534", "--clear-groups", exe);
            Assert.Equal(2, r.Code);
            Assert.Contains("ERROR: SMART 取得は管理者権限が必要です。", r.Err);
            Assert.DoesNotContain("DiskScan", r.Out);

            // With --elevate, the same user gets exit code 0.
            r = Run("setpriv", Disks, "--reuid=65534", "--regid=65534", "--clear-groups", exe, "--elevate");
            Assert.Equal(0, r.Code);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void FailedSectorReadsAreReportedNotThrown()
        {
            string disks = Path.GetTempFileName();
            // A disk with a model but no SMART sectors makes every sector read return -3.
            File.WriteAllText(disks, "[disk]\nMODEL=NO SMART\n");
            (int Code, string Out, string Err) r = Run(Exe, disks, "0");
            File.Delete(disks);
            Assert.Equal(0, r.Code);
            Assert.Contains("Status   : 0 (不明)", r.Out);
            Assert.Contains(" GetSmartInfo ret = -3", r.Out);
            // The exception from GetInfoStruct reaches stderr with its message, and the exit code
            // is still 0.
            Assert.Contains(" GetInfoStruct 系で例外: cannot read IDENTIFYDEVICE (ret=-3)", r.Err);
        }
    }
}
