# STAND-IN for the Talnovia runtime module (utils\auto-zapret.ps1): the DPI strategy tester and
# the control of the VPN core's service, which are not rebuilt here. It only keeps the state the
# window reads (connected, chosen strategy) in auto-zapret.state.json beside itself, so the
# window's Connect, Disconnect, Status and Install jobs can run. Nothing is routed or filtered.
# Windows PowerShell 5.1 syntax.
param(
    [string]$Action = 'Status',
    [switch]$NoElevation
)

$statePath = Join-Path $PSScriptRoot 'auto-zapret.state.json'
# Beside the executable the module sits in utils\ with vpn\ one level up; in a .runtime folder
# vpn\ is beside it.
$runtimeRoot = if (Test-Path (Join-Path $PSScriptRoot 'vpn')) { $PSScriptRoot } else { Split-Path $PSScriptRoot -Parent }
$routingConfig = Join-Path (Join-Path $runtimeRoot 'vpn') 'sing-box.json'

function Read-State {
    if (Test-Path $statePath) { return Get-Content $statePath -Raw | ConvertFrom-Json }
    return [pscustomobject]@{ Connected = $false; Strategy = '' }
}

function Save-State($state) {
    $state | ConvertTo-Json | Set-Content -Path $statePath -Encoding UTF8
}

function Confirm-RoutingConfig {
    if (-not (Test-Path $routingConfig)) {
        Write-Output "VPN configuration not found: $routingConfig"
        exit 1
    }
}

function Connect-Vpn($state) {
    Confirm-RoutingConfig
    $state.Connected = $true
    Save-State $state
}

$state = Read-State
switch ($Action) {
    'Status' {
        Write-Output "Connected: $(([string]$state.Connected).ToLowerInvariant())"
        Write-Output "Service: $(if ($state.Connected) { 'Running' } else { 'Stopped' })"
        Write-Output "Strategy: $($state.Strategy)"
        exit 0
    }
    'Connect' {
        Confirm-RoutingConfig
        if ([string]::IsNullOrWhiteSpace($state.Strategy)) {
            Write-Output 'No DPI strategy has been chosen for this network.'
            Write-Output 'NeedsSetup: true'
            exit 1
        }
        Connect-Vpn $state
        Write-Output "Connected with strategy $($state.Strategy)"
        exit 0
    }
    'Disconnect' {
        $state.Connected = $false
        Save-State $state
        Write-Output 'Disconnected'
        exit 0
    }
    'Install' {
        $best = $null
        $bestScore = -1
        foreach ($strategy in @('split-2', 'fake-tls', 'disorder')) {
            Write-Output "Testing strategy $strategy"
            Start-Sleep -Milliseconds 300
            $score = Get-Random -Minimum 1 -Maximum 10
            Write-Output "$strategy score=$score"
            if ($score -gt $bestScore) { $best = $strategy; $bestScore = $score }
        }
        $state.Strategy = $best
        Save-State $state
        Write-Output "Strategy settings saved: $best"
        Write-Output 'Maintenance scheduled'
        Connect-Vpn $state
        Write-Output "VPN connected with strategy $best"
        exit 0
    }
    default {
        Write-Output "Unknown action: $Action"
        exit 1
    }
}
