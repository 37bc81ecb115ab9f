# Uninstall verifier that UninstallGuardian.exe starts through Windows PowerShell. It checks that
# InstallRoot holds the product, says READY in ReadyFile, waits for the guardian's COMMIT and exit,
# removes InstallRoot and writes the result to ResultFile in every outcome.
param(
  [string]$Mode,
  [string]$InstallRoot,
  [string]$PackId,
  [string]$ProductName,
  [string]$LegacyProductName,
  [string]$MainExe,
  [string]$LegacyMainExe,
  [int]$GuardianPid,
  [string]$ReadyFile,
  [string]$ResultFile,
  [switch]$Silent
)
$ErrorActionPreference = 'Stop'
$status = 'Failed'
try {
  if (Test-Path -LiteralPath (Join-Path $InstallRoot $MainExe) -PathType Leaf) {
    $found = $ProductName
  } elseif (Test-Path -LiteralPath (Join-Path $InstallRoot $LegacyMainExe) -PathType Leaf) {
    $found = $LegacyProductName
  } else {
    throw "$InstallRoot holds neither $MainExe nor $LegacyMainExe. Nothing was removed."
  }
  [IO.File]::WriteAllText($ReadyFile, 'READY')
  # Liveness is sampled before the file is read, so a COMMIT written just before the guardian exits counts.
  do {
    Start-Sleep -Milliseconds 50
    $alive = $null -ne (Get-Process -Id $GuardianPid -ErrorAction SilentlyContinue)
    $answer = try { [IO.File]::ReadAllText($ReadyFile) } catch { '' }
  } until ($answer -ceq 'COMMIT' -or -not $alive)
  if ($answer -cne 'COMMIT') {
    throw 'The uninstall guardian exited without COMMIT. Nothing was removed.'
  }
  # The guardian runs from inside InstallRoot, so the root is removed only after it exits.
  while (Get-Process -Id $GuardianPid -ErrorAction SilentlyContinue) {
    Start-Sleep -Milliseconds 50
  }
  Remove-Item -LiteralPath $ReadyFile -Force
  Remove-Item -LiteralPath $InstallRoot -Recurse -Force
  $status = 'Uninstalled'
  $message = "$found was uninstalled."
} catch {
  $message = $_.Exception.Message
}
[void][IO.Directory]::CreateDirectory((Split-Path -Parent $ResultFile))
$result = [ordered]@{ packId = $PackId; installRoot = $InstallRoot; status = $status; message = $message }
[IO.File]::WriteAllText($ResultFile, (ConvertTo-Json $result))
if (-not $Silent) {
  Write-Host $message
}
if ($status -eq 'Uninstalled') {
  exit 0
}
exit 1
