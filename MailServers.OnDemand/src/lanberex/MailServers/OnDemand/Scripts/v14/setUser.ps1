# Grants the scan account IxrotixAgent Exchange impersonation through the management scope and role assignment
# EPSecurityAssignment, after revoking the old account's (IxrotixOldAgent, EPSecurityOldAssignment).
# Exit codes: 0 done, 2001 user not found, 2002 management scope not created, 2003 management role not created,
# 2000 any other failure.
try
{
    if (-not (Get-User -Identity 'IxrotixAgent' -ErrorAction SilentlyContinue))
    {
        exit 2001
    }

    if ('IxrotixOldAgent' -ne '')
    {
        Get-ManagementRoleAssignment -Identity 'EPSecurityOldAssignment' -ErrorAction SilentlyContinue | Remove-ManagementRoleAssignment -Confirm:$false
        Get-ManagementScope -Identity 'EPSecurityOldAssignment' -ErrorAction SilentlyContinue | Remove-ManagementScope -Confirm:$false
    }

    if (-not (Get-ManagementScope -Identity 'EPSecurityAssignment' -ErrorAction SilentlyContinue))
    {
        New-ManagementScope -Name 'EPSecurityAssignment' -RecipientRestrictionFilter { RecipientType -eq 'UserMailbox' } -ErrorAction SilentlyContinue | Out-Null
        if (-not (Get-ManagementScope -Identity 'EPSecurityAssignment' -ErrorAction SilentlyContinue))
        {
            exit 2002
        }
    }

    if (-not (Get-ManagementRoleAssignment -Identity 'EPSecurityAssignment' -ErrorAction SilentlyContinue))
    {
        New-ManagementRoleAssignment -Name 'EPSecurityAssignment' -Role 'ApplicationImpersonation' -User 'IxrotixAgent' -CustomRecipientWriteScope 'EPSecurityAssignment' -ErrorAction SilentlyContinue | Out-Null
        if (-not (Get-ManagementRoleAssignment -Identity 'EPSecurityAssignment' -ErrorAction SilentlyContinue))
        {
            exit 2003
        }
    }
    exit 0
}
catch
{
    Write-Error $_
    exit 2000
}
