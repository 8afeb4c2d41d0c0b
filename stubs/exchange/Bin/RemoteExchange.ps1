# Stand-in for Exchange's management shell (RemoteExchange.ps1 and the Exchange cmdlets): the cmdlets the product
# calls, as functions over an organization data file (JSON). The file is $env:LANBEREX_EXCHANGE_ORG, else the
# organization.json beside this Bin folder.

function Get-ExchangeOrganizationFile
{
    if ($env:LANBEREX_EXCHANGE_ORG) { return $env:LANBEREX_EXCHANGE_ORG }
    return (Join-Path (Split-Path $PSScriptRoot -Parent) 'organization.json')
}

function Read-ExchangeOrganization
{
    $file = Get-ExchangeOrganizationFile
    if (-not (Test-Path -LiteralPath $file)) { throw "No Exchange server could be reached: organization file $file not found." }
    return (Get-Content -LiteralPath $file -Raw | ConvertFrom-Json)
}

function Save-ExchangeOrganization($organization)
{
    $organization | ConvertTo-Json -Depth 10 | Set-Content -LiteralPath (Get-ExchangeOrganizationFile)
}

function Connect-ExchangeServer
{
    param([switch]$auto, [string]$ServerFqdn)
    $null = Read-ExchangeOrganization
}

function Get-ExchangeServer
{
    (Read-ExchangeOrganization).Servers
}

function Get-MailboxDatabase
{
    (Read-ExchangeOrganization).Databases
}

function Get-Mailbox
{
    param([string]$Identity, [switch]$IgnoreDefaultScope, [string]$ResultSize)
    $mailboxes = (Read-ExchangeOrganization).Mailboxes
    if ($Identity)
    {
        $mailboxes = @($mailboxes | Where-Object { $_.Identity -eq $Identity -or $_.PrimarySmtpAddress -eq $Identity -or $_.SamAccountName -eq $Identity -or $_.Alias -eq $Identity })
        if ($mailboxes.Count -eq 0) { Write-Error "The operation couldn't be performed because object '$Identity' couldn't be found." }
    }
    $mailboxes
}

function Get-OrganizationConfig
{
    (Read-ExchangeOrganization).Organization
}

function Get-AcceptedDomain
{
    (Read-ExchangeOrganization).AcceptedDomains
}

# "localhost" in the file stands for this machine; an organization of "Version": 14 (Exchange 2010) has only
# Get-TransportServer
function Find-TransportService($organization, [string]$Identity)
{
    $services = $organization.TransportServices
    if ($Identity)
    {
        $services = @($services | Where-Object { $_.Identity -eq $Identity -or ($_.Identity -eq 'localhost' -and $Identity -eq [Environment]::MachineName) })
        if ($services.Count -eq 0) { Write-Error "The operation couldn't be performed because object '$Identity' couldn't be found." }
    }
    $services
}

function Get-TransportService
{
    param([string]$Identity)
    $organization = Read-ExchangeOrganization
    if ($organization.Version -eq 14) { throw "The term 'Get-TransportService' is not recognized as a name of a cmdlet." }
    Find-TransportService $organization $Identity
}

function Get-TransportServer
{
    param([string]$Identity)
    Find-TransportService (Read-ExchangeOrganization) $Identity
}

function Get-PublicFolder
{
    param([string]$Identity = '\', [switch]$Recurse)
    (Read-ExchangeOrganization).PublicFolders
}
