/*
 * Launches a PowerShell verification script for an uninstall and reports through its exit code
 * whether that script signalled readiness. Main accepts only a fixed set of switches and one
 * result path under local application data, builds the script's command line with AddArgument and
 * starts it from CreateVerifierStartInfo. WaitForReady polls a fresh temporary file until the
 * script writes READY, the script exits or 120 seconds pass. On READY the guardian writes COMMIT
 * to that file and returns 0; any exception yields exit code 2, with an error box unless --silent
 * was given.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

internal static class UninstallGuardian {
  private const int FailureExitCode = 2;
  private const int ReadyTimeoutSeconds = 120;
  private const int ReadyPollMilliseconds = 50;

  [DllImport("user32.dll", CharSet = CharSet.Unicode)]
  private static extern int MessageBox(
    IntPtr window,
    string text,
    string caption,
    uint type);

  private static int Main(string[] args) {
    // This check runs before parsing, so the catch block can still suppress the dialog when
    // parsing throws.
    var silent = Array.IndexOf(args, "--silent") >= 0;
    try {
      var trustedResult = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CalmeLix", "install-ownership", GuardianRelease.PackId, "uninstall-result.json");
      string requestedResult = null;
      for (var i = 0; i < args.Length; i++) {
        if (args[i] == "--silent" || args[i] == "--calmelix-uninstall-guardian") {
          continue;
        }
        // The result switch is accepted only once and only when a value follows it. A repeat or a
        // trailing switch falls through to the throw.
        if (args[i] == "--calmelix-uninstall-result" && requestedResult == null && i + 1 < args.Length) {
          requestedResult = args[++i];
          continue;
        }
        throw new InvalidOperationException("Unsupported uninstall argument.");
      }
      // Both paths are normalised and compared case-insensitively, so relative or differently
      // cased spellings of the same file pass.
      if (requestedResult == null ||
          !string.Equals(Path.GetFullPath(requestedResult), Path.GetFullPath(trustedResult), StringComparison.OrdinalIgnoreCase)) {
        throw new InvalidOperationException("Uninstall result path is not trusted.");
      }
      var guardianDirectory = AppDomain.CurrentDomain.BaseDirectory;
      // Goes three levels up from the executable's folder: for example, C:\App\a\b\c\ gives
      // C:\App.
      var installRoot = Path.GetFullPath(Path.Combine(guardianDirectory, "..", "..", ".."));
      var verifier = Path.Combine(guardianDirectory, "verify-install-ownership.ps1");
      if (!File.Exists(verifier)) {
        throw new FileNotFoundException("Uninstall verifier is missing.");
      }
      var ready = Path.Combine(Path.GetTempPath(),
        "calmelix-uninstall-" + Guid.NewGuid().ToString("N") + ".ready");
      var arguments = new StringBuilder(
        "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass");
      AddArgument(arguments, "-File", verifier);
      AddArgument(arguments, "-Mode", "GuardedUninstall");
      AddArgument(arguments, "-InstallRoot", installRoot);
      AddArgument(arguments, "-PackId", GuardianRelease.PackId);
      AddArgument(arguments, "-ProductName", GuardianRelease.ProductName);
      AddArgument(arguments, "-LegacyProductName", GuardianRelease.LegacyProductName);
      AddArgument(arguments, "-MainExe", GuardianRelease.ProductName + ".exe");
      AddArgument(arguments, "-LegacyMainExe", GuardianRelease.LegacyProductName + ".exe");
      AddArgument(arguments, "-GuardianPid", Process.GetCurrentProcess().Id.ToString());
      AddArgument(arguments, "-ReadyFile", ready);
      AddArgument(arguments, "-ResultFile", trustedResult);
      if (silent) {
        arguments.Append(" -Silent");
      }
      var startInfo = CreateVerifierStartInfo(
        Environment.GetFolderPath(Environment.SpecialFolder.System), arguments.ToString());
      using (var verifierProcess = Process.Start(startInfo)) {
        if (verifierProcess == null) {
          throw new InvalidOperationException("Could not start uninstall verifier.");
        }
        // The exit check lets the wait end early when the script quits without writing READY.
        if (WaitForReady(ready, () => verifierProcess.HasExited, ReadyTimeoutSeconds * 1000)) {
          // READY is replaced with COMMIT in the file passed to the script as -ReadyFile, and then
          // the guardian exits with 0.
          File.WriteAllText(ready, "COMMIT", new UTF8Encoding(false));
          return 0;
        }
        // Killing the script and deleting the file are best-effort: their exceptions are swallowed
        // so that the throw below still runs.
        if (!verifierProcess.HasExited) {
          try {
            verifierProcess.Kill();
            verifierProcess.WaitForExit(3000);
          } catch {}
        }
        try {
          if (File.Exists(ready)) File.Delete(ready);
        } catch {}
        throw new InvalidOperationException("Uninstall verification did not complete. No uninstall was authorized.");
      }
    } catch (Exception) {
      if (!silent) {
        MessageBox(
          IntPtr.Zero,
          GuardianRelease.FailureMessage,
          GuardianRelease.ProductName,
          0x00000010);
      }
      return FailureExitCode;
    }
  }

  internal static ProcessStartInfo CreateVerifierStartInfo(string systemDirectory, string arguments) {
    if (string.IsNullOrWhiteSpace(systemDirectory)) {
      throw new InvalidOperationException("Windows system directory is unavailable.");
    }
    // An absolute path under the system directory avoids a PATH lookup.
    var startInfo = new ProcessStartInfo {
      FileName = Path.Combine(systemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
      Arguments = arguments,
      UseShellExecute = false,
      CreateNoWindow = true,
      WorkingDirectory = systemDirectory
    };
    // These variables are dropped from the environment the child would inherit, so the script does
    // not see them.
    startInfo.EnvironmentVariables.Remove("HILO_OWNERSHIP_ROOT");
    startInfo.EnvironmentVariables.Remove("HILO_INSTALL_INTENT");
    return startInfo;
  }

  internal static bool WaitForReady(
    string ready,
    Func<bool> hasExited,
    int timeoutMilliseconds) {
    var waited = Stopwatch.StartNew();
    // Exit and timeout are tested before each read, so once the script has exited the result is
    // false.
    while (!hasExited() && waited.ElapsedMilliseconds < timeoutMilliseconds) {
      try {
        // The comparison is exact, so text with a trailing newline does not match.
        if (File.ReadAllText(ready) == "READY") {
          return true;
        }
      } catch (IOException) {
      } catch (UnauthorizedAccessException) {
      }
      Thread.Sleep(ReadyPollMilliseconds);
    }
    return false;
  }

  /// <summary>
  /// Quotes the value using Windows argument rules: n backslashes before a quote become 2n+1, and
  /// before the closing quote they become 2n. For example, C:\dir\ is written as "C:\dir\\".
  /// </summary>
  internal static void AddArgument(StringBuilder target, string name, string value) {
    target.Append(' ').Append(name).Append(" \"");
    var pendingBackslashes = 0;
    foreach (var character in value) {
      if (character == '\\') {
        pendingBackslashes++;
        continue;
      }
      target.Append('\\', character == '"' ? pendingBackslashes * 2 + 1 : pendingBackslashes);
      target.Append(character);
      pendingBackslashes = 0;
    }
    target.Append('\\', pendingBackslashes * 2).Append('"');
  }
}

internal static class GuardianRelease {
  internal const string PackId = "com.calmelix.hub.global";
  internal const string ProductName = "CalmeLix Design";
  internal const string LegacyProductName = "CalmeLix Hub";
  internal const string FailureMessage =
    "Uninstall did not complete. Run the official installer to repair the uninstall component, or contact support.";
}
