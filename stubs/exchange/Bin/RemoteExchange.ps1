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
    [CmdletBinding()]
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
    [CmdletBinding()]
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
    [CmdletBinding()]
    param([string]$Identity)
    $organization = Read-ExchangeOrganization
    if ($organization.Version -eq 14) { throw "The term 'Get-TransportService' is not recognized as a name of a cmdlet." }
    Find-TransportService $organization $Identity
}

function Get-TransportServer
{
    [CmdletBinding()]
    param([string]$Identity)
    Find-TransportService (Read-ExchangeOrganization) $Identity
}

function Get-PublicFolder
{
    [CmdletBinding()]
    param([string]$Identity = '\', [switch]$Recurse, [string]$Server)
    (Read-ExchangeOrganization).PublicFolders
}

# Permissions: users, management scopes, role assignments, public folder and AD permissions, recorded in the file

# Removes the record of that name (or of the piped object's name) from a list of the file
function Remove-ExchangeRecord([string]$list, $identity)
{
    $name = if ($identity.Name) { $identity.Name } else { "$identity" }
    $organization = Read-ExchangeOrganization
    $organization.$list = @($organization.$list | Where-Object { $_.Name -ne $name })
    Save-ExchangeOrganization $organization
}

function Get-User
{
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Identity)
    $organization = Read-ExchangeOrganization
    $users = @($organization.Mailboxes) + @($organization.Users) | Where-Object { $_ -and ($_.Identity -eq $Identity -or $_.SamAccountName -eq $Identity -or $_.Alias -eq $Identity -or $_.PrimarySmtpAddress -eq $Identity) }
    if (-not $users) { Write-Error "The operation couldn't be performed because object '$Identity' couldn't be found." }
    $users
}

function Get-ManagementScope
{
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Identity)
    $scopes = @((Read-ExchangeOrganization).ManagementScopes | Where-Object { -not $Identity -or $_.Name -eq $Identity })
    if ($Identity -and $scopes.Count -eq 0) { Write-Error "The operation couldn't be performed because object '$Identity' couldn't be found." }
    $scopes
}

function New-ManagementScope
{
    [CmdletBinding()]
    param([string]$Name, $RecipientRestrictionFilter)
    $organization = Read-ExchangeOrganization
    if (@($organization.ManagementScopes | Where-Object { $_.Name -eq $Name }).Count -gt 0) { Write-Error "The management scope '$Name' already exists."; return }
    $scope = [pscustomobject]@{ Name = $Name; RecipientFilter = "$RecipientRestrictionFilter".Trim() }
    $organization.ManagementScopes = @($organization.ManagementScopes) + $scope
    Save-ExchangeOrganization $organization
    $scope
}

function Remove-ManagementScope
{
    [CmdletBinding()]
    param([Parameter(ValueFromPipeline = $true, Position = 0)]$Identity, [switch]$Confirm)
    process { Remove-ExchangeRecord 'ManagementScopes' $Identity }
}

function Get-ManagementRoleAssignment
{
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Identity, [string]$RoleAssignee, [string]$Role)
    $assignments = @((Read-ExchangeOrganization).RoleAssignments | Where-Object { (-not $Identity -or $_.Name -eq $Identity) -and (-not $RoleAssignee -or $_.User -eq $RoleAssignee) -and (-not $Role -or $_.Role -eq $Role) })
    if ($Identity -and $assignments.Count -eq 0) { Write-Error "The operation couldn't be performed because object '$Identity' couldn't be found." }
    $assignments
}

function New-ManagementRoleAssignment
{
    [CmdletBinding()]
    param([string]$Name, [string]$Role, [string]$User, [string]$CustomRecipientWriteScope)
    $organization = Read-ExchangeOrganization
    if (-not (Get-User -Identity $User -ErrorAction SilentlyContinue)) { Write-Error "The user '$User' couldn't be found."; return }
    if ($CustomRecipientWriteScope -and -not (@($organization.ManagementScopes | Where-Object { $_.Name -eq $CustomRecipientWriteScope }).Count)) { Write-Error "The management scope '$CustomRecipientWriteScope' couldn't be found."; return }
    $assignment = [pscustomobject]@{ Name = $Name; Role = $Role; User = $User; CustomRecipientWriteScope = $CustomRecipientWriteScope }
    $organization.RoleAssignments = @($organization.RoleAssignments) + $assignment
    Save-ExchangeOrganization $organization
    $assignment
}

function Remove-ManagementRoleAssignment
{
    [CmdletBinding()]
    param([Parameter(ValueFromPipeline = $true, Position = 0)]$Identity, [switch]$Confirm)
    process { Remove-ExchangeRecord 'RoleAssignments' $Identity }
}

function Get-PublicFolderClientPermission
{
    [CmdletBinding()]
    param([string]$Identity, [string]$User, [string]$Server)
    $permissions = @((Read-ExchangeOrganization).PublicFolderPermissions | Where-Object { $_.Identity -eq $Identity -and (-not $User -or $_.User -eq $User) })
    if ($User -and $permissions.Count -eq 0) { Write-Error "There is no permission for '$User' on '$Identity'." }
    $permissions
}

function Add-PublicFolderClientPermission
{
    [CmdletBinding()]
    param([string]$Identity, [string]$User, [string]$AccessRights, [string]$Server)
    $organization = Read-ExchangeOrganization
    if (-not (Get-User -Identity $User -ErrorAction SilentlyContinue)) { throw "The user '$User' couldn't be found." }
    if (-not (@($organization.PublicFolders | Where-Object { $_.Identity -eq $Identity }).Count)) { throw "The public folder '$Identity' couldn't be found." }
    $permission = [pscustomobject]@{ Identity = $Identity; User = $User; AccessRights = $AccessRights }
    $organization.PublicFolderPermissions = @($organization.PublicFolderPermissions) + $permission
    Save-ExchangeOrganization $organization
    $permission
}

function Add-ADPermission
{
    [CmdletBinding()]
    param([string]$Identity, [string]$User, [string]$ExtendedRights)
    $organization = Read-ExchangeOrganization
    if (-not (Get-User -Identity $User -ErrorAction SilentlyContinue)) { throw "The user '$User' couldn't be found." }
    $permission = [pscustomobject]@{ Identity = $Identity; User = $User; ExtendedRights = $ExtendedRights }
    $organization.ADPermissions = @($organization.ADPermissions) + $permission
    Save-ExchangeOrganization $organization
    $permission
}
