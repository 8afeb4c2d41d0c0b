# Exchange 2007 has no management roles: the scan account IxrotixAgent gets the impersonation rights on every
# Exchange server and may impersonate the users of every mailbox database. Exit codes: 0 done, 2001 user not found,
# 2000 any other failure.
try
{
    if (-not (Get-User -Identity 'IxrotixAgent' -ErrorAction SilentlyContinue))
    {
        exit 2001
    }

    foreach ($server in @(Get-ExchangeServer -ErrorAction Stop))
    {
        Add-ADPermission -Identity $server.DistinguishedName -User 'IxrotixAgent' -ExtendedRights 'ms-Exch-EPI-Impersonation' -ErrorAction Stop | Out-Null
    }
    foreach ($database in @(Get-MailboxDatabase -ErrorAction Stop))
    {
        Add-ADPermission -Identity $database.DistinguishedName -User 'IxrotixAgent' -ExtendedRights 'ms-Exch-EPI-May-Impersonate' -ErrorAction Stop | Out-Null
    }
    exit 0
}
catch
{
    Write-Error $_
    exit 2000
}
