# Installa l'aggiornamento preparato da UpdateManager; lo avvia UpdateService.Launch (solo Windows).
# Ferma il servizio, salva la cartella d'installazione in backup-<ora>, copia i file nuovi e riavvia;
# se qualcosa va storto rimette il backup. L'esito finisce in $ResultFile, letto al riavvio.
param(
    [Parameter(Mandatory)][string]$InstallDir,
    [Parameter(Mandatory)][string]$StagingDir,
    [Parameter(Mandatory)][string]$Version,
    [Parameter(Mandatory)][string]$ResultFile,
    [Parameter(Mandatory)][string]$MaintenanceFile
)
$ErrorActionPreference = 'Stop'
$service = 'TeltarenService'
$backup = $null

# Copia l'albero $From dentro $To; un file bloccato viene prima rinominato *.old (il servizio lo cancella all'avvio).
function Copy-Tree([string]$From, [string]$To) {
    $root = (Resolve-Path -LiteralPath $From).ProviderPath.TrimEnd('\')
    foreach ($file in Get-ChildItem -LiteralPath $root -Recurse -File) {
        $target = Join-Path $To $file.FullName.Substring($root.Length + 1)
        New-Item -ItemType Directory -Force -Path (Split-Path $target) | Out-Null
        try { Copy-Item -LiteralPath $file.FullName -Destination $target -Force }
        catch {
            Move-Item -LiteralPath $target -Destination "$target.old" -Force
            Copy-Item -LiteralPath $file.FullName -Destination $target -Force
        }
    }
}

function Start-Teltaren {
    Start-Service -Name $service
    (Get-Service -Name $service).WaitForStatus('Running', [TimeSpan]::FromMinutes(1))
}

function Write-Result([bool]$Ok, [string]$Message) {
    $json = [ordered]@{ ok = $Ok; version = $Version; message = $Message } | ConvertTo-Json
    Set-Content -LiteralPath "$ResultFile.tmp" -Value $json -Encoding UTF8
    Move-Item -LiteralPath "$ResultFile.tmp" -Destination $ResultFile -Force
}

try {
    Stop-Service -Name $service -Force
    (Get-Service -Name $service).WaitForStatus('Stopped', [TimeSpan]::FromMinutes(2))
    $backup = Join-Path (Split-Path $ResultFile) ('backup-' + (Get-Date -Format 'yyyyMMdd-HHmmss'))
    Copy-Item -LiteralPath $InstallDir -Destination $backup -Recurse
    Copy-Tree $StagingDir $InstallDir
    Start-Teltaren
    Write-Result $true "Versione $Version installata"
}
catch {
    $reason = $_.Exception.Message
    try {
        if ($backup -and (Test-Path -LiteralPath $backup)) {
            Stop-Service -Name $service -Force -ErrorAction SilentlyContinue
            Copy-Tree $backup $InstallDir
            $reason += ' (rimessa la versione precedente)'
        }
        Start-Teltaren
    }
    catch { $reason += '; ripristino non riuscito: ' + $_.Exception.Message }
    Write-Result $false $reason
}
finally {
    Remove-Item -LiteralPath $MaintenanceFile -Force -ErrorAction SilentlyContinue
}
