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

    [Fact]
    public void WithoutTheScannerTheOutputHoldsTheExceptionAndNoThreat()
    {
        File.Delete(Scanner);
        var result = WindowsDefenderHelper.ScanFileOrDirectory(file);
        Assert.StartsWith("Exception: ", result.Output);
        Assert.Null(result.ThreatType);
    }
}
