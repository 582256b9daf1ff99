using System;
using System.Diagnostics;

public class WindowsDefenderHelper
{
    internal static readonly string DefenderPath = "C:\\Program Files\\Windows Defender\\MpCmdRun.exe";
    /// <summary>
    /// Scans a file or directory with Windows Defender
    /// </summary>
    public static (bool IsClean, string ThreatType, ModWatcher.ModWatcher.DangerLevel Danger, string Output) ScanFileOrDirectory(string path)
    {
        // Quotes are stripped so the path cannot close the quoted -File argument early. A null
        // path becomes an empty quoted argument.
        string args = $"-Scan -ScanType 3 -File \"{path?.Replace("\"", string.Empty)}\"";
        
        string  output = RunDefenderCommand(args);
        
        // Detection relies only on this literal text in the tool's output. Error results embed the
        // output too, so a threat reported alongside a nonzero exit code still matches.
        if (output.Contains("Threat detected"))
        {
            string threatType = ExtractThreatType(output);
            return (false, threatType, DetermineThreatLevel(threatType), output);
        }
        
        // A scanner that could not start, or that ended with an error, reports no threat but is not clean.
        bool failed = output.StartsWith("Exception: ") || output.StartsWith("Error: ");
        return (!failed, null, ModWatcher.ModWatcher.DangerLevel.Low, output);
    }
    private static string ExtractThreatType(string output)
    {
        // The colon is part of the search, so output containing the phrase without a colon yields
        // "Unknown Threat".
        int startIndex = output.IndexOf("Threat detected:");
        if (startIndex >= 0)
        {
            string threatLine = output.Substring(startIndex);
            int endIndex = threatLine.IndexOf(Environment.NewLine);
            if (endIndex >= 0)
            {
                threatLine = threatLine.Substring(0, endIndex);
            }
            
            // Splitting with a limit of 2 keeps any later colons in the name. For example, "Threat
            // detected: Trojan:Win32/X" becomes "Trojan:Win32/X".
            string[] parts = threatLine.Split(new[] { ':' }, 2);
            if (parts.Length > 1)
            {
                return parts[1].Trim();
            }
        }
        
        return "Unknown Threat";
    }
    private static ModWatcher.ModWatcher.DangerLevel DetermineThreatLevel(string threatType)
    {
        // Checks are ordinal and case-sensitive, and Trojan/Ransom is tested first, so a name
        // holding both "Trojan" and "Adware" is High. "Unknown Threat" falls through to Low.
        if (threatType.Contains("Trojan") || threatType.Contains("Ransom"))
            return ModWatcher.ModWatcher.DangerLevel.High;
        
        if (threatType.Contains("Adware") || threatType.Contains("PUP"))
            return ModWatcher.ModWatcher.DangerLevel.Middle;
        
        return ModWatcher.ModWatcher.DangerLevel.Low;
    }
    private static string RunDefenderCommand(string arguments)
    {
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = DefenderPath,
                Arguments = arguments,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            
            using (Process process = new Process())
            {
                process.StartInfo = psi;
                process.Start();
                // Both pipes are read before the wait, so a scanner that writes much can't block on a full pipe.
                var errorReader = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                string error = errorReader.Result;
                process.WaitForExit();
                
                // A nonzero exit code returns the combined error and output text instead of the
                // plain output.
                return process.ExitCode == 0 ? output : $"Error: {error}, output: {output}";
            }
        }
        catch (Exception ex)
        {
            // This method never throws. Any failure to start or run the scanner comes back as
            // text, which the caller then reports as not clean.
            return $"Exception: {ex.Message}";
        }
    }
}
