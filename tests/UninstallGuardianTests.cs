/*
 * Tests the uninstall guardian both by launching its built executable and by calling its helpers
 * directly. Refused command lines are checked by exit code and standard error, while AddArgument,
 * CreateVerifierStartInfo and WaitForReady each get their own test. The theory chains the helpers
 * in guardian order: it builds the verifier command line, starts PowerShell from the stubs folder,
 * waits for READY and writes COMMIT, and then kills the process whose id was passed as the
 * guardian pid.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

public class UninstallGuardianTests {
  private static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
  /// <summary>
  /// Four folders above the test output directory; CreateVerifierStartInfo looks for
  /// WindowsPowerShell/v1.0/powershell.exe beneath it.
  /// </summary>
  private static readonly string Stubs = Path.GetFullPath(Path.Combine(Output, "../../../../stubs"));

  private static string NewTempPath() {
    // The "N" format drops hyphens, and each GUID makes a distinct name; nothing is created on
    // disk here.
    return Path.Combine(Path.GetTempPath(), "guardian-test-" + Guid.NewGuid().ToString("N"));
  }

  private static string RunGuardian(params string[] args) {
    // Arguments are wrapped in plain quotes with no escaping, which works because none of the test
    // values holds a quote.
    var startInfo = new ProcessStartInfo(Path.Combine(Output, "UninstallGuardian.exe"),
      string.Join(" ", args.Select(arg => "\"" + arg + "\""))) { UseShellExecute = false, RedirectStandardError = true };
    using (var guardian = Process.Start(startInfo)) {
      // Standard error is read to the end before WaitForExit so a full pipe buffer cannot stall
      // the child.
      var error = guardian.StandardError.ReadToEnd();
      guardian.WaitForExit();
      // "2:" thus means exit code 2 with nothing on standard error.
      return guardian.ExitCode + ":" + error;
    }
  }

  [Fact]
  public void RefusedCommandLinesExit2WithTheDialogUnlessSilent() {
    var trusted = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
      "CalmeLix", "install-ownership", GuardianRelease.PackId, "uninstall-result.json");
    // Refused in turn: an unknown switch, a repeated result switch, a result switch with no value,
    // and a result path other than the expected one.
    Assert.Equal("2:", RunGuardian("--silent", "--calmelix-uninstall-result", trusted, "--unknown"));
    Assert.Equal("2:", RunGuardian("--silent", "--calmelix-uninstall-result", trusted, "--calmelix-uninstall-result", trusted));
    Assert.Equal("2:", RunGuardian("--silent", "--calmelix-uninstall-result"));
    Assert.Equal("2:", RunGuardian("--silent", "--calmelix-uninstall-result", trusted + ".other"));
    // Without --silent the refusal text reaches standard error, prefixed with the product name and
    // the bracketed code.
    Assert.StartsWith("2:" + GuardianRelease.ProductName + " [0x10]: " + GuardianRelease.FailureMessage,
      RunGuardian("--calmelix-uninstall-guardian", "--calmelix-uninstall-result", "elsewhere.json"));
  }

  [Fact]
  public void AddArgumentQuotesValuesByWindowsRules() {
    var arguments = new StringBuilder("-X");
    UninstallGuardian.AddArgument(arguments, "-A", "C:\\Program Files\\App");
    UninstallGuardian.AddArgument(arguments, "-B", "C:\\a\\");
    UninstallGuardian.AddArgument(arguments, "-C", "say \\\"hi\\\\\"");
    // "C:\a\" ends as "C:\a\\" so its last backslash cannot escape the closing quote; in -C, every
    // backslash run before a quote is doubled and the quote becomes \".
    Assert.Equal("-X -A \"C:\\Program Files\\App\" -B \"C:\\a\\\\\" -C \"say \\\\\\\"hi\\\\\\\\\\\"\"", arguments.ToString());
  }

  [Fact]
  public void CreateVerifierStartInfoRunsPowerShellWithoutTheCallersOwnershipVariables() {
    // A whitespace-only system directory is rejected.
    Assert.Throws<InvalidOperationException>(() => UninstallGuardian.CreateVerifierStartInfo(" ", "-X"));
    // Set in this process, so the child inherits them unless the start info removes them.
    Environment.SetEnvironmentVariable("HILO_OWNERSHIP_ROOT", "/elsewhere");
    Environment.SetEnvironmentVariable("HILO_INSTALL_INTENT", "uninstall");
    var start = UninstallGuardian.CreateVerifierStartInfo(Stubs, "-X");
    // Arguments pass through unchanged, no shell or window is used, and the working directory is
    // the given system folder.
    Assert.Equal(Path.Combine(Stubs, "WindowsPowerShell", "v1.0", "powershell.exe") + " -X False True " + Stubs,
      string.Join(" ", start.FileName, start.Arguments, start.UseShellExecute, start.CreateNoWindow, start.WorkingDirectory));
    Assert.False(start.EnvironmentVariables.ContainsKey("HILO_OWNERSHIP_ROOT") || start.EnvironmentVariables.ContainsKey("HILO_INSTALL_INTENT"));
  }

  [Fact]
  public void WaitForReadyNeedsExactlyReadyAndStopsWhenTheVerifierExits() {
    var ready = NewTempPath();
    // The trailing newline means this content does not count as ready.
    File.WriteAllText(ready, "READY\n");
    var waited = Stopwatch.StartNew();
    // The exit check stays false, so only the 300 ms timeout ends the wait.
    Assert.False(UninstallGuardian.WaitForReady(ready, () => false, 300));
    Assert.InRange(waited.ElapsedMilliseconds, 300, 5000);
    // The exit check turns true after 500 ms, which ends the wait long before its 60 s timeout.
    Assert.False(UninstallGuardian.WaitForReady(ready, () => waited.ElapsedMilliseconds > 500, 60000));
    Assert.InRange(waited.ElapsedMilliseconds, 500, 5000);
    File.WriteAllText(ready, "READY");
    Assert.True(UninstallGuardian.WaitForReady(ready, () => false, 60000));
  }

  // Runs the shipped verifier as Main starts it, with stubs/ as the System directory, on an install root
  // holding exeName; a stand-in guardian ends after COMMIT, or after READY when commit is false.
  [Theory]
  [InlineData(GuardianRelease.ProductName + ".exe", true, "True 0 Uninstalled")]
  [InlineData("Other.exe", true, "False 1 Failed")]
  [InlineData(GuardianRelease.LegacyProductName + ".exe", false, "True 1 Failed")]
  public void VerifierRemovesOnlyTheProductsRootAndOnlyAfterCommit(string exeName, bool commit, string expected) {
    var root = NewTempPath();
    Directory.CreateDirectory(Path.Combine(root, "bin", "uninstall", "guardian"));
    File.WriteAllText(Path.Combine(root, exeName), "");
    string ready = NewTempPath(), result = Path.Combine(NewTempPath(), "uninstall-result.json");
    // The verifier receives this process's id as the guardian; killing it is the guardian exiting.
    using (var guardian = Process.Start(new ProcessStartInfo("sleep", "120") { UseShellExecute = false })) {
      var arguments = new StringBuilder("-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass");
      UninstallGuardian.AddArgument(arguments, "-File", Path.Combine(Output, "verify-install-ownership.ps1"));
      UninstallGuardian.AddArgument(arguments, "-Mode", "GuardedUninstall");
      UninstallGuardian.AddArgument(arguments, "-InstallRoot", root);
      UninstallGuardian.AddArgument(arguments, "-PackId", GuardianRelease.PackId);
      UninstallGuardian.AddArgument(arguments, "-ProductName", GuardianRelease.ProductName);
      UninstallGuardian.AddArgument(arguments, "-LegacyProductName", GuardianRelease.LegacyProductName);
      UninstallGuardian.AddArgument(arguments, "-MainExe", GuardianRelease.ProductName + ".exe");
      UninstallGuardian.AddArgument(arguments, "-LegacyMainExe", GuardianRelease.LegacyProductName + ".exe");
      UninstallGuardian.AddArgument(arguments, "-GuardianPid", guardian.Id.ToString());
      UninstallGuardian.AddArgument(arguments, "-ReadyFile", ready);
      UninstallGuardian.AddArgument(arguments, "-ResultFile", result);
      // -Silent is a bare switch, so it takes no value.
      arguments.Append(" -Silent");
      using (var verifier = Process.Start(UninstallGuardian.CreateVerifierStartInfo(Stubs, arguments.ToString()))) {
        // This is false when the verifier exits before writing READY.
        var isReady = UninstallGuardian.WaitForReady(ready, () => verifier.HasExited, 120000);
        if (isReady && commit) {
          // UTF-8 without a BOM, so the file holds exactly the bytes COMMIT.
          File.WriteAllText(ready, "COMMIT", new UTF8Encoding(false));
          Thread.Sleep(1000);
          Assert.True(Directory.Exists(root), "The root went before the guardian exited.");
        }
        guardian.Kill();
        Assert.True(verifier.WaitForExit(60000));
        // The status is read from the result JSON by pattern rather than by parsing it.
        var status = Regex.Match(File.ReadAllText(result), "\"status\":\\s*\"(\\w+)\"").Groups[1].Value;
        // For example, Other.exe gives "False 1 Failed" because the verifier exits before READY,
        // and the legacy exe without commit gives "True 1 Failed".
        Assert.Equal(expected, isReady + " " + verifier.ExitCode + " " + status);
        // The exe must survive exactly when the status is Failed.
        Assert.Equal(status == "Failed", File.Exists(Path.Combine(root, exeName)));
      }
    }
  }
}
