# The helper's logic, embedded in the program and run once in its runspace. HelperBackend then calls
# its three functions. It targets the PowerShell 3.0 engine.

# Values are matched as the game writes them, "key = value", tolerant of spacing.
$HelperSection = '^\s*\[(.+)\]\s*$'
$HelperValue = '^(\s*([^=]+?)\s*=\s*)(.*?)\s*$'

function Test-HelperOptions
{
    param([string]$Folder)
    $Folder -and (Test-Path -LiteralPath (Join-Path $Folder 'Options.ini') -PathType Leaf)
}

function Find-HelperUserFolder
{
    param([string]$StartFolder)
    # The program is meant to sit inside the user folder's Mods tree.
    $folder = $StartFolder
    while ($folder)
    {
        if (Test-HelperOptions $folder) { return $folder }
        $folder = [IO.Path]::GetDirectoryName($folder)
    }
    # Documents is empty where the system has no such folder.
    $documents = [Environment]::GetFolderPath('MyDocuments')
    if (-not $documents) { return }
    $folder = Join-Path (Join-Path $documents 'Electronic Arts') 'The Sims 4'
    if (Test-HelperOptions $folder) { return $folder }
}

function Get-HelperStatus
{
    param([string]$UserFolder)
    $found = Test-HelperOptions $UserFolder
    $message = ''; $options = @{}
    if ($found)
    {
        try
        {
            $section = ''
            foreach ($line in Get-Content -LiteralPath (Join-Path $UserFolder 'Options.ini') -ErrorAction Stop)
            {
                if ($line -match $HelperSection) { $section = $matches[1].Trim() }
                elseif ($section -eq 'options' -and $line -match $HelperValue) { $options[$matches[2]] = $matches[3] }
            }
        }
        catch { $message = 'Options.ini could not be read: ' + $_.Exception.Message }
    }
    [pscustomobject]@{
        OptionsFound = $found
        Error = $message
        ModsEnabled = $options['modsdisabled'] -eq '0' -and $options['scriptmodsenabled'] -eq '1'
        StartupModListHidden = $options['showmodliststartup'] -eq '0'
    }
}

function Enable-HelperMods
{
    param([string]$UserFolder)
    if (-not (Test-HelperOptions $UserFolder))
    {
        throw "Options.ini was not found in the folder '$UserFolder'. Choose your Sims folder first."
    }
    $path = Join-Path $UserFolder 'Options.ini'
    $wanted = [ordered]@{ modsdisabled = '0'; scriptmodsenabled = '1'; showmodliststartup = '0' }
    $seen = @{}; $lines = New-Object System.Collections.ArrayList
    $section = ''; $changed = $false; $insertAt = -1
    foreach ($line in Get-Content -LiteralPath $path)
    {
        if ($line -match $HelperSection) { $section = $matches[1].Trim() }
        elseif ($section -eq 'options' -and $line -match $HelperValue -and $wanted.Contains($matches[2]))
        {
            $seen[$matches[2]] = $true
            if ($matches[3] -ne $wanted[$matches[2]]) { $line = $matches[1] + $wanted[$matches[2]]; $changed = $true }
        }
        [void]$lines.Add($line)
        # A missing key goes after the last line of the [options] section.
        if ($section -eq 'options' -and $line.Trim()) { $insertAt = $lines.Count }
    }
    if ($insertAt -lt 0) { [void]$lines.Add('[options]'); $insertAt = $lines.Count }
    foreach ($key in $wanted.Keys)
    {
        if (-not $seen[$key]) { $lines.Insert($insertAt, $key + ' = ' + $wanted[$key]); $insertAt++; $changed = $true }
    }
    if ($changed) { Set-Content -LiteralPath $path -Value $lines }
    [pscustomobject]@{ Changed = $changed }
}
