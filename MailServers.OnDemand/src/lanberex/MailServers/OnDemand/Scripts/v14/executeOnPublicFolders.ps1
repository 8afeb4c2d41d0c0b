# Gives the scan account IxrotixAgent owner rights on every public folder. Exit codes: 0 done, 2001 user not found,
# 2000 any other failure.
try
{
    if (-not (Get-User -Identity 'IxrotixAgent' -ErrorAction SilentlyContinue))
    {
        exit 2001
    }

    foreach ($folder in @(Get-PublicFolder -Identity '\' -Recurse -ErrorAction Stop #{EX2013_NO_SERVER} -Server $env:COMPUTERNAME
    ))
    {
        if (-not (Get-PublicFolderClientPermission -Identity $folder.Identity -User 'IxrotixAgent' -ErrorAction SilentlyContinue))
        {
            Add-PublicFolderClientPermission -Identity $folder.Identity -User 'IxrotixAgent' -AccessRights 'Owner' -ErrorAction Stop | Out-Null
        }
    }
    exit 0
}
catch
{
    Write-Error $_
    exit 2000
}
