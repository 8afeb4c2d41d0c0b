# Revokes the Exchange impersonation of the scan account IxrotixAgent: removes its role assignment and management
# scope EPSecurityAssignment. Exit codes: 0 done, 2000 any failure.
try
{
    Get-ManagementRoleAssignment -Identity 'EPSecurityAssignment' -ErrorAction SilentlyContinue | Remove-ManagementRoleAssignment -Confirm:$false -ErrorAction Stop
    Get-ManagementScope -Identity 'EPSecurityAssignment' -ErrorAction SilentlyContinue | Remove-ManagementScope -Confirm:$false -ErrorAction Stop
    exit 0
}
catch
{
    Write-Error $_
    exit 2000
}
