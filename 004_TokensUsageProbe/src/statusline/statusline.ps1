# Claude Code status line for TokensUsage: reads the status-line JSON on stdin, posts it to the
# Probe on this computer (POST api/statusline) and prints one status line.
# Usage (as StatuslineSetup registers it): statusline.ps1 -Port <port> -Config <config>
param([int]$Port, [string]$Config)
$payload = [Console]::In.ReadToEnd()
try {
    Invoke-RestMethod -Uri "http://127.0.0.1:$Port/api/statusline" -Method Post -TimeoutSec 2 `
        -ContentType 'application/json' -Body ([Text.Encoding]::UTF8.GetBytes($payload)) | Out-Null
} catch { }
$model = 'Claude'
try { $name = ($payload | ConvertFrom-Json).model.display_name; if ($name) { $model = $name } } catch { }
Write-Output "TokensUsage | $model"
