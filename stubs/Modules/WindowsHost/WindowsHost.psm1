# Stand-in for the Windows host's CIM, event-log and Authenticode cmdlets, with just the parameters
# that ServiceForge passes. Services and System-log events live in one state file that stubs/sc.exe
# also keeps: at $env:SERVICEFORGE_HOST_STATE (default: the temporary folder), made on first use
# from stubs/seed.json.
$StateFile = if ($env:SERVICEFORGE_HOST_STATE) { $env:SERVICEFORGE_HOST_STATE } else { Join-Path ([IO.Path]::GetTempPath()) 'serviceforge-host.json' }
$Stubs = (Resolve-Path "$PSScriptRoot/../..").Path

function Read-HostState {
    if (-not (Test-Path $StateFile)) {
        $state = (Get-Content "$Stubs/seed.json" -Raw).Replace('{stubs}', $Stubs) | ConvertFrom-Json
        $state.Services | Where-Object State -ne Stopped | ForEach-Object { $_ | Add-Member ProcessId (Start-HostProcess) }
        Save-HostState $state
    }
    Get-Content $StateFile -Raw | ConvertFrom-Json
}

function Save-HostState($state) { $state | ConvertTo-Json -Depth 4 | Set-Content $StateFile }

# The live process of a running service; its output goes nowhere, so no caller waits on it.
function Start-HostProcess {
    $info = [Diagnostics.ProcessStartInfo]::new('sleep', 'infinity')
    $info.RedirectStandardOutput = $info.RedirectStandardError = $true
    [Diagnostics.Process]::Start($info).Id
}

function Get-CimInstance([string]$ClassName) {
    (Read-HostState).Services | ForEach-Object { [pscustomobject]@{
        Name = $_.Name; DisplayName = $_.DisplayName; State = $_.State; Status = 'OK'; StartMode = ('Auto', 'Manual', 'Disabled')[$_.StartType - 2]
        StartName = $_.StartName; PathName = $_.PathName; ProcessId = [int]$_.ProcessId; ExitCode = [int]$_.ExitCode; ServiceSpecificExitCode = 0
        Description = $_.Description; DesktopInteract = $false } }
}

# The stand-in's System log holds Service Control Manager events only, their times kept relative to now.
function Get-WinEvent([hashtable]$FilterHashtable, [int]$MaxEvents) {
    $f = $FilterHashtable; $now = Get-Date
    $found = if ($f.LogName -eq 'System' -and $f.ProviderName -in $null, 'Service Control Manager') {
        (Read-HostState).Events | Where-Object { -not $f.Id -or $_.Id -in $f.Id } |
            Select-Object @{ n = 'TimeCreated'; e = { $now.AddHours(-$_.HoursAgo) } }, Id, LevelDisplayName, @{ n = 'ProviderName'; e = { 'Service Control Manager' } }, Message |
            Where-Object TimeCreated -ge $f.StartTime | Sort-Object TimeCreated -Descending | Select-Object -First $MaxEvents
    }
    if (-not $found) { Write-Error 'No events were found that match the specified selection criteria.' }
    $found
}

function Get-AuthenticodeSignature([string]$LiteralPath) { [pscustomobject]@{ Status = 'NotSigned'; SignerCertificate = $null; Path = $LiteralPath } }
