/*
 * Runs the health check, asset report, antivirus detection, diagnostic tools and fixes against a
 * Pc. A Pc is a per-test copy of stubs/windows.xml, and Save puts its path in WELVOZO_WINDOWS_XML
 * for the WMI and service commands to read. Each test first asserts what the unedited data gives,
 * then edits classes through Set, Add or Clear and runs the code again. Fixes that change the
 * machine write back to the file, which Pc.Now reloads.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using WelvoZo.AI;
using WelvoZo.Helpers;
using Xunit;

// The jobs that read Windows through the WMI and services stand-ins, each on its own data.
public class WindowsTests
{
    [Fact]
    public void HealthCheckScoresTheWmiChecks()
    {
        using (var pc = new Pc())
        {
            // Finds a check by its title in a result.
            Func<HealthCheck.Result, string, HealthCheck.Check> check = (r, title) => r.checks.Single(c => c.title == title);
            var result = HealthCheck.Run(DateTime.Now);
            // The unedited data gives a good drive, an up-to-date Defender and 56% memory use.
            Assert.Equal("good", check(result, "Drive health").status);
            Assert.Equal("Windows Defender is on and up to date.", check(result, "Virus protection").detail);
            Assert.Equal("56% of memory in use.", check(result, "Memory").detail);

            // Set edits a class's first instance. Together these calls mark the disk unhealthy,
            // lower the free memory, leave one update installed 100 days ago and remove every
            // antivirus product.
            pc.Set("MSFT_PhysicalDisk", "HealthStatus", 2)
              .Set("Win32_OperatingSystem", "FreePhysicalMemory", 832563)
              .Clear("Win32_QuickFixEngineering").Add("Win32_QuickFixEngineering", new { InstalledOn = DateTime.Now.AddDays(-100).ToString("M/d/yyyy") })
              .Clear("AntiVirusProduct");
            result = HealthCheck.Run(DateTime.Now);
            Assert.Equal("bad", check(result, "Drive health").status);
            Assert.Equal("bad", check(result, "Windows updates").status);
            Assert.Equal("bad", check(result, "Memory").status);
            Assert.Equal("No antivirus is protecting this PC right now.", check(result, "Virus protection").detail);
            // The failing drive check is listed first.
            Assert.Equal("Drive health", result.checks[0].title);
            // Several bad checks push the score under 55, which is graded Needs attention.
            Assert.True(result.score < 55);
            Assert.Equal("Needs attention", result.grade);
        }
    }

    [Fact]
    public void AssetInfoCollectsTheSectionsAndTheAge()
    {
        using (var pc = new Pc())
        using (var reg = new Reg())
        {
            // ProductName says Windows 10, yet with build 22631 the report says Windows 11, with
            // DisplayVersion appended.
            reg.Set(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName", "Windows 10 Pro")
               .Set(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild", "22631")
               .Set(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion", "23H2");
            var asset = AssetInfo.Collect();
            Assert.Equal("Windows 11 Pro 23H2", asset.Windows);
            Assert.Equal(new[] { "Computer", "Processor", "Memory", "Storage", "Graphics", "Windows", "Network", "Battery" }, asset.Sections.Select(s => s.title));
            // ToText opens with the maker and model on a line of their own.
            Assert.StartsWith("Dell Latitude 5430\n", asset.ToText().Replace("\r", ""));
            Assert.Contains("BATTERY\nHealth: 88% of original capacity", asset.ToText().Replace("\r", ""));
            Assert.Contains("Processor: 12th Gen Intel Core i5-1245U", asset.ToText());
            Assert.Contains("based on the processor (12th Gen Intel Core i5-1245U), which came out in 2022", asset.AgeNote);
            Assert.Equal("https://www.dell.com/support/home/en-us/product-support/servicetag/7XK2HQ3/overview", asset.WarrantyUrl);
            // One header line and one data line, with each field quoted and fields separated by
            // commas.
            string[] csv = asset.ToCsv().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.StartsWith("\"Collected\",\"Estimated age\",\"Maker\",\"Model\"", csv[0]);
            Assert.Contains("\"Battery health\",\"Battery capacity\"", csv[0]);
            Assert.Contains("\"48 Wh of 54 Wh\"", csv[1]);

            // The purchase date is two years and 30 days back, about 2.08 years, which rounds up
            // to 2½. The age note then cites the purchase date instead of the processor.
            reg.Settings("CloudPurchased", DateTime.Now.AddYears(-2).AddDays(-30).ToString("yyyy-MM-dd"));
            asset = AssetInfo.Collect();
            Assert.Equal("2½ years old", asset.Age);
            Assert.StartsWith("Based on the purchase date", asset.AgeNote);
        }
    }

    [Fact]
    public void AntivirusIsConfirmedByItsRunningService()
    {
        using (var dir = new Scratch())
        using (var pc = new Pc())
        {
            Assert.Equal("Windows Defender is on and up to date.", Antivirus.Describe(Antivirus.Detect()));

            // The service added below runs from the same folder as this exe.
            string exe = dir.File("Bitdefender/bdagent.exe", 0);
            pc.Add("AntiVirusProduct", new { displayName = "Bitdefender Antivirus", productState = 266240, pathToSignedProductExe = exe })
              .Add("Win32_Service", new { Name = "VSSERV", State = "Running", PathName = "\"" + dir.Dir + "/Bitdefender/vsserv.exe\" -service" })
              .Set("MSFT_MpComputerStatus", "AntivirusSignatureAge", 30);
            // With that service running, the third-party product is named as the one protecting
            // the PC.
            Assert.Equal("Bitdefender Antivirus", Antivirus.Detect().protecting.name);

            // Instance edits the XML in memory only, unlike Set, so Save must follow before the
            // code reads the file.
            pc.Set("MSFT_MpComputerStatus", "RealTimeProtectionEnabled", false).Instance("Win32_Service", 5).SetAttributeValue("State", "Stopped");
            pc.Save();
            // The product is still listed, but its service is stopped and Defender's real-time
            // protection is off, so the product is reported as unconfirmed.
            Assert.Equal("Windows lists Bitdefender Antivirus as your antivirus, but PC Autotune couldn't confirm it's running. It may have been uninstalled or stopped. Open Windows Security to check.",
                Antivirus.Describe(Antivirus.Detect()));

            // No firewall product is listed yet.
            Assert.False(Antivirus.ThirdPartyFirewallRunning());
            // Shares the exe path with the antivirus product, so the same service confirms it once
            // it is running again.
            pc.Add("FirewallProduct", new { displayName = "Bitdefender Firewall", productState = 266240, pathToSignedProductExe = exe });
            pc.Instance("Win32_Service", 5).SetAttributeValue("State", "Running");
            pc.Save();
            Assert.True(Antivirus.ThirdPartyFirewallRunning());

            pc.Clear("AntiVirusProduct");
            // With no antivirus product listed at all, the description reports none.
            Assert.Equal("No antivirus is protecting this PC right now.", Antivirus.Describe(Antivirus.Detect()));
        }
    }

    [Fact]
    public void DiagnosticToolsReadTheMachine()
    {
        using (var pc = new Pc())
        {
            string summary = DiagnosticTools.GetSystemSummary();
            Assert.Contains("Microsoft Windows 11 Pro 64-bit, version 10.0.22631 (build 22631)", summary);
            Assert.Contains("Memory: 15.9 GB total, 7.0 GB free (56% in use)", summary);
            Assert.Contains("Dell Inc. Latitude 5430", summary);
            Assert.Contains("CPU: 12th Gen Intel(R) Core(TM) i5-1245U, 10 cores, current load 7%", summary);

            Assert.Matches(@"Top programs by memory:\r?\n  \S.* MB", DiagnosticTools.GetTopProcesses());

            // A predicted failure adds a back-up warning to the disk's text.
            pc.Set("MSStorageDriver_FailurePredictStatus", "PredictFailure", true);
            string disks = DiagnosticTools.GetDiskHealth();
            Assert.Contains("KIOXIA KBG50ZNV512G: SSD, 477 GB, health Healthy", disks);
            Assert.Contains("FAILURE PREDICTED - back up now", disks);

            // A print job whose name holds the printer name, then a comma and a job number.
            pc.Add("Win32_PrintJob", new { Name = "HP LaserJet M209, 7", Status = "Error", JobStatus = "Error | Printing" });
            string printers = DiagnosticTools.GetPrinters();
            Assert.Contains("[Print Spooler service]\n  Running", printers.Replace("\r", ""));
            Assert.Contains("HP LaserJet M209 (default): idle, error state 0", printers);
            Assert.Contains("HP LaserJet M209, 7: Error Error | Printing", printers);

            // "spool" finds the Spooler service, so the match is on part of the name and ignores
            // case.
            Assert.Contains("Print Spooler (Spooler): Running, start type Automatic", DiagnosticTools.GetServices("spool"));
            // Stops the first service instance, the Spooler.
            pc.Set("Win32_Service", "State", "Stopped");
            // With a null filter, the stopped Spooler is listed and BITS is not.
            string stopped = DiagnosticTools.GetServices(null);
            Assert.Contains("Print Spooler (Spooler): Stopped", stopped);
            Assert.DoesNotContain("BITS", stopped);
        }
    }

    [Fact]
    public void SpoolerAndRestorePointFixesChangeTheMachine()
    {
        using (var pc = new Pc())
        {
            // Stopped first, so the fix has to start it.
            pc.Set("Win32_Service", "State", "Stopped");
            Assert.Contains("Print Spooler started.", FixActions.Find("restart_print_spooler").Run());
            // pc.Now reloads the file, so this sees what the fix wrote.
            Assert.Equal("Running", (string)pc.Now.Descendants("instance").First(i => (string)i.Attribute("Name") == "Spooler").Attribute("State"));

            Assert.StartsWith("Restore point requested.", FixActions.Find("create_restore_point").Run());
            // The restore point is written as one SystemRestore instance carrying its description
            // and event type.
            XElement point = pc.Now.Descendants("class").Single(c => (string)c.Attribute("name") == "SystemRestore").Element("instance");
            Assert.Equal("PC Autotune AI Help Desk", (string)point.Attribute("Description"));
            Assert.Equal("100", (string)point.Attribute("EventType"));

            pc.Clear("Win32_Service");
            // With no service instances at all, the fix throws instead of reporting success.
            Assert.Throws<InvalidOperationException>(() => FixActions.Find("restart_print_spooler").Run());
        }
    }
}
