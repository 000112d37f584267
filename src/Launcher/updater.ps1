# Client updater that the launcher writes next to itself as Atualizar.ps1 and runs hidden.
# It reads the file list from the update server ("files.txt": one "<sha256> <path>" line a file,
# as sha256sum writes it), checks every listed client file against its SHA-256 and downloads the
# missing or damaged ones. Output lines are read by the launcher:
#   "Verificando: i/n", "Baixando <file>", "Progresso: done/total", and on failure one line
#   "Nao foi possivel ..." with exit code 1; exit code 0 means the client is up to date.
param(
    [switch]$NoLaunch,
    [int]$LauncherPid = 0,
    # The update server's address; LAUNCHER_UPDATE_URL overrides the default.
    [string]$Server = $(if ($env:LAUNCHER_UPDATE_URL) { $env:LAUNCHER_UPDATE_URL } else { 'http://updates.example/cliente/' })
)

$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
$root = $PSScriptRoot
$base = $Server.TrimEnd('/') + '/'
$client = New-Object System.Net.Http.HttpClient
$client.Timeout = [TimeSpan]::FromSeconds(60)

function Get-Sha256([string]$path) {
    (Get-FileHash -LiteralPath $path -Algorithm SHA256).Hash.ToLowerInvariant()
}

try {
    try {
        $list = $client.GetStringAsync($base + 'files.txt').GetAwaiter().GetResult()
    } catch {
        throw "baixar a lista de arquivos de $base ($($_.Exception.GetBaseException().Message))"
    }

    $entries = @()
    foreach ($line in ($list -split "`r?`n")) {
        $line = $line.Trim()
        if ($line -eq '' -or $line.StartsWith('#')) { continue }
        $hash, $path = $line -split '\s+\*?', 2
        $entries += [pscustomobject]@{ Hash = $hash.ToLowerInvariant(); Path = $path.Trim() }
    }

    $pending = @()
    $i = 0
    foreach ($entry in $entries) {
        $i++
        Write-Output "Verificando: $i/$($entries.Count)"
        $local = Join-Path $root $entry.Path
        if (-not (Test-Path -LiteralPath $local -PathType Leaf) -or (Get-Sha256 $local) -ne $entry.Hash) {
            $pending += $entry
        }
    }

    $done = 0
    foreach ($entry in $pending) {
        Write-Output "Baixando $($entry.Path)"
        $local = Join-Path $root $entry.Path
        $temp = "$local.download"
        $folder = Split-Path -Parent $local
        if (-not (Test-Path -LiteralPath $folder)) { New-Item -ItemType Directory -Path $folder | Out-Null }
        try {
            $bytes = $client.GetByteArrayAsync($base + $entry.Path.Replace('\', '/')).GetAwaiter().GetResult()
        } catch {
            throw "baixar $($entry.Path) ($($_.Exception.GetBaseException().Message))"
        }
        [System.IO.File]::WriteAllBytes($temp, $bytes)
        if ((Get-Sha256 $temp) -ne $entry.Hash) {
            Remove-Item -LiteralPath $temp -Force
            throw "verificar $($entry.Path): o arquivo baixado nao confere com o SHA-256 da lista"
        }
        Move-Item -LiteralPath $temp -Destination $local -Force
        $done++
        Write-Output "Progresso: $done/$($pending.Count)"
    }

    if (-not $NoLaunch) {
        Start-Process -FilePath (Join-Path $root 'Conquer.exe') -WorkingDirectory $root
    }
    exit 0
} catch {
    Write-Output "Nao foi possivel $($_.Exception.Message)"
    exit 1
}
