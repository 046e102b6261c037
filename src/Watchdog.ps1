# Runs every few minutes as SYSTEM: starts the runner service when it is not running, except during an update.
if (Test-Path (Join-Path $env:ProgramData 'PrideNia\WorkRunner\update-in-progress.marker')) { exit 0 }
$service = Get-Service -Name 'PrideNiaWorkRunner' -ErrorAction Stop
if ($service.Status -ne 'Running') { Start-Service -Name 'PrideNiaWorkRunner' }
