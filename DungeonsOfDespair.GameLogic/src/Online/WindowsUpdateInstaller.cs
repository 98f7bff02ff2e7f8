/*
 * Starts a hidden Windows PowerShell process that waits for the game to exit, checks the
 * downloaded MSI's size and SHA-256 against the release, and then runs msiexec. The script reports
 * the outcome in a message box and in a file named after the installer with ".result.txt"
 * appended. Start checks that the release is newer than the installed version, passes all values
 * through environment variables, and returns without waiting for the script.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace DungeonsOfDespair.GameLogic.Online;

public static class WindowsUpdateInstaller
{
    /// <summary>
    /// The parent is awaited only if its start time still matches, so a reused process ID is not
    /// mistaken for the game. The file is opened with read-only sharing during hashing and
    /// installation. PowerShell's -ne compares strings case-insensitively, so the hash's letter
    /// case does not matter. Exit codes 1641 and 3010 mean a restart is needed, and 1602 means the
    /// user cancelled.
    /// </summary>
    private const string Worker = """
        $ErrorActionPreference = 'Stop'
        Add-Type -AssemblyName System.Windows.Forms
        function Notice([string]$message) {
            try { [IO.File]::WriteAllText(($env:DOD_UPDATE_FILE + '.result.txt'), $message) } catch { }
            [void][Windows.Forms.MessageBox]::Show($message, 'Dungeons of Despair update')
        }
        try {
            $parent = Get-Process -Id $env:DOD_UPDATE_PARENT -ErrorAction SilentlyContinue
            if ($parent -and $parent.StartTime.ToUniversalTime().Ticks -eq [long]$env:DOD_UPDATE_STARTED) {
                if (!$parent.WaitForExit(30000)) { throw 'The game is still running. Close it and retry.' }
            }
            $path = $env:DOD_UPDATE_FILE
            $stream = [IO.File]::Open($path, 'Open', 'Read', 'Read')
            try {
                if ($stream.Length -ne [long]$env:DOD_UPDATE_SIZE) { throw 'Installer size changed. Please download it again.' }
                $sha = [Security.Cryptography.SHA256]::Create()
                try { $digest = [BitConverter]::ToString($sha.ComputeHash($stream)).Replace('-', '') }
                finally { $sha.Dispose() }
                if ($digest -ne $env:DOD_UPDATE_HASH) { throw 'Installer verification failed. Please download it again.' }
                # Hold the read lock until Windows Installer finishes so the verified file cannot be replaced.
                $msi = Join-Path ([Environment]::SystemDirectory) 'msiexec.exe'
                $process = Start-Process $msi -ArgumentList @('/i', ('"' + $path + '"'), '/passive', '/norestart') -Wait -PassThru
                $code = $process.ExitCode
                if ($code -eq 0) { Notice 'Update installed. Start Dungeons of Despair from its usual shortcut.' }
                elseif ($code -in 1641,3010) { Notice 'Windows Installer completed the update and requires a restart.' }
                elseif ($code -eq 1602) { Notice 'Installation was cancelled.' }
                else { throw "Windows Installer returned error $code. Close other installer sessions and retry." }
            } finally { $stream.Dispose() }
        } catch { Notice ("Update did not finish. " + $_.Exception.Message); exit 1 }
        """;

    public static void Start(GameUpdateService.Release release, string directory)
    {
        var version = GameUpdateService.Validate(release);
        if (version <= GameUpdateService.Installed) throw new InvalidDataException("A newer version is required.");
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        // The script installs from this exact path, so the MSI must already be saved there under
        // the version's file name.
        var path = Path.GetFullPath(Path.Combine(directory, GameUpdateService.Filename(version)));
        using var parent = Process.GetCurrentProcess();
        // Uses the absolute system PowerShell path rather than a PATH lookup. UseShellExecute must
        // be false for the Environment and ArgumentList settings to apply.
        var info = new ProcessStartInfo(Path.Combine(
            Environment.SystemDirectory, "WindowsPowerShell\\v1.0\\powershell.exe"))
        { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Environment.SystemDirectory };
        // -EncodedCommand expects Base64 of UTF-16LE text, hence Encoding.Unicode. -STA is needed
        // for the Windows Forms message box.
        foreach (var argument in new[] { "-NoLogo", "-NoProfile", "-NonInteractive", "-STA", "-EncodedCommand",
            Convert.ToBase64String(Encoding.Unicode.GetBytes(Worker)) })
            info.ArgumentList.Add(argument);
        info.Environment["PSModulePath"] = Path.Combine(Environment.SystemDirectory,
            "WindowsPowerShell\\v1.0\\Modules");
        info.Environment["DOD_UPDATE_PARENT"] = parent.Id.ToString(CultureInfo.InvariantCulture);
        // Uses UTC ticks, the same form the script compares against the parent's StartTime.
        info.Environment["DOD_UPDATE_STARTED"] = parent.StartTime.ToUniversalTime().Ticks
            .ToString(CultureInfo.InvariantCulture);
        info.Environment["DOD_UPDATE_FILE"] = path;
        info.Environment["DOD_UPDATE_SIZE"] = release.SizeBytes.ToString(CultureInfo.InvariantCulture);
        info.Environment["DOD_UPDATE_HASH"] = release.Sha256;
        // Disposing only releases this handle; the updater keeps running after Start returns.
        using var process = Process.Start(info) ?? throw new IOException("Windows could not start the updater.");
    }
}
