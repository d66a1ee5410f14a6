# Previews, or with -Apply removes, the ObdeRix Windows Client's uninstall registrations and renames its folders.
param(
    [switch]$Apply,
    [string]$AdditionalRoot,
    [string]$ExpectedPlan
)

$keys = @()
$locations = @()
$plan = @()
foreach ($base in 'HKLM:\Software\Microsoft\Windows\CurrentVersion\Uninstall',
    'HKLM:\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall',
    'HKCU:\Software\Microsoft\Windows\CurrentVersion\Uninstall')
{
    foreach ($key in Get-ChildItem -LiteralPath $base -ErrorAction SilentlyContinue)
    {
        $name = $key.GetValue('DisplayName')
        if ($name -like 'ObdeRix Windows Client*')
        {
            $path = "$base\$($key.PSChildName)"
            $keys += $path
            $locations += $key.GetValue('InstallLocation')
            $plan += "Registration: $path ($name)"
        }
    }
}
if ($AdditionalRoot)
{
    if (-not [IO.Path]::IsPathRooted($AdditionalRoot) -or -not (Test-Path -LiteralPath $AdditionalRoot -PathType Container))
    {
        throw "The root '$AdditionalRoot' is not an absolute path to an existing folder."
    }
    $locations += $AdditionalRoot
}
$folders = @()
foreach ($location in $locations)
{
    if ($location -and (Test-Path -LiteralPath $location -PathType Container))
    {
        # Listed once, whatever its case or trailing separator.
        $folder = (Get-Item -LiteralPath $location).FullName.TrimEnd('\', '/')
        if ($folders -notcontains $folder)
        {
            $folders += $folder
            $plan += "Folder: $folder"
        }
    }
}
$hash = [Security.Cryptography.SHA256]::Create().ComputeHash([Text.Encoding]::UTF8.GetBytes($plan -join "`n"))
$fingerprint = [BitConverter]::ToString($hash).Replace('-', '')

if (-not $Apply)
{
    if ($plan.Count -eq 0)
    {
        'No ObdeRix Windows Client registrations or folders were found.'
    }
    $plan
    "PLAN-SHA256 $fingerprint"
    return
}
if ($ExpectedPlan -and $ExpectedPlan -ne $fingerprint)
{
    throw 'The registrations or folders changed after the preview; nothing was changed.'
}
$stamp = Get-Date -Format 'yyyyMMddHHmmss'
foreach ($key in $keys)
{
    Remove-Item -LiteralPath $key -Recurse -Force
    "Removed $key"
}
foreach ($folder in $folders)
{
    $name = (Split-Path -Leaf $folder) + ".removed-$stamp"
    Rename-Item -LiteralPath $folder -NewName $name
    "Renamed $folder to $name"
}
if ($plan.Count -eq 0)
{
    'Nothing to remove.'
}
