/*
 * Checks the plug-in's Windows Defender helper against a scanner script copied from the
 * repository's stubs/MpCmdRun to the path the helper runs. The script is recopied before each test
 * and deleted after it. Each case writes content to a temp file, scans it and compares the parsed
 * verdict.
 */
using static ModWatcher.ModWatcher;
using Xunit;

public class WindowsDefenderHelperTests : IDisposable
{
    // The helper's fixed path is, on this machine, a file name taken relative to the working folder.
    const string Scanner = @"C:\Program Files\Windows Defender\MpCmdRun.exe";
    readonly string file = Path.GetTempFileName();

    public WindowsDefenderHelperTests() => File.Copy(Path.Combine(ModWatcherTests.Repo, "stubs", "MpCmdRun"), Scanner, true);

    public void Dispose() => File.Delete(Scanner);

    [Theory]
    [InlineData("nothing to see", true, null, DangerLevel.Low)]
    [InlineData("X5O!EICAR-STANDARD-ANTIVIRUS-TEST-FILE!", false, "Virus:DOS/EICAR_Test_File", DangerLevel.Low)]
    [InlineData("MPCMDRUN-STAND-IN-TROJAN-MARKER", false, "Trojan:Win32/StandInTrojan", DangerLevel.High)]
    [InlineData("MPCMDRUN-STAND-IN-ADWARE-MARKER", false, "Adware:Win32/StandInAdware", DangerLevel.Middle)]
    public void ScanReportsTheScannersVerdict(string content, bool clean, string threat, DangerLevel danger)
    {
        File.WriteAllText(file, content);
        var result = WindowsDefenderHelper.ScanFileOrDirectory(file);
        Assert.Equal((clean, threat, danger), (result.IsClean, result.ThreatType, result.Danger));
    }

    [Theory]
    [InlineData(true, "Exception: ")]
    [InlineData(false, "Error: ")]
    public void AScanThatFailsIsNotClean(bool withoutScanner, string output)
    {
        // Without the scanner, the run fails with Exception: output. Without the file, the output
        // starts with Error: instead, and both cases count as not clean. Dispose still works,
        // because File.Delete ignores a missing file.
        File.Delete(withoutScanner ? Scanner : file);
        var result = WindowsDefenderHelper.ScanFileOrDirectory(file);
        Assert.StartsWith(output, result.Output);
        Assert.Equal((false, null), (result.IsClean, result.ThreatType));
    }

    [Fact]
    public void OutputLargerThanAPipeHoldsIsReadWithoutHanging()
    {
        // A million dots is far more than a pipe buffers, so a helper that waited for the process
        // to exit before reading would block. The 30-second Wait turns such a hang into a failure.
        File.WriteAllText(Scanner, "#!/usr/bin/env bash\nhead -c 1000000 /dev/zero | tr '\\0' .\necho\necho 'Threat detected: Trojan:Win32/Verbose'\nexit 2\n");
        var scan = Task.Run(() => WindowsDefenderHelper.ScanFileOrDirectory(file));
        Assert.True(scan.Wait(TimeSpan.FromSeconds(30)));
        Assert.Equal("Trojan:Win32/Verbose", scan.Result.ThreatType);
    }
}
