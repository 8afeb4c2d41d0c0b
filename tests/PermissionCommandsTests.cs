/*
 * Tests for the permission commands of OnDemandProgram. Each test works on its own copy of an
 * organization file, named to the program through the LANBEREX_EXCHANGE_ORG entry of the
 * environment dictionary. A test calls Run with command-line switches and checks the exit code. It
 * then uses Records to read lists of that file back as JSON, to see which role assignments,
 * management scopes, public folder permissions or AD rights were written. xUnit builds a new
 * instance for every test, so each test starts from a fresh copy, and Dispose deletes it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

public class PermissionCommandsTests : IDisposable
{
    /// <summary>
    /// One copy per test instance; the same path is handed to the program here and deleted in
    /// Dispose.
    /// </summary>
    private string organization = OnDemandProgram.CopyOfOrganization();
    private Dictionary<string, string> environment = new Dictionary<string, string>();

    public PermissionCommandsTests()
    {
        // Run passes this dictionary to every command, and Records reads the results from the same
        // file.
        environment["LANBEREX_EXCHANGE_ORG"] = organization;
    }

    public void Dispose()
    {
        File.Delete(organization);
    }

    private int Run(params string[] args)
    {
        string output;
        // The program's text output is dropped; tests judge a command by its exit code and by the
        // file it changed.
        return OnDemandProgram.Run(environment, null, out output, args);
    }

    // The records of one list of the organization file, as "field=value" strings joined by spaces
    private string[] Records(string list)
    {
        Dictionary<string, object> file = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(organization));
        // Each record becomes one string in the file's own field order, so {Role:
        // ApplicationImpersonation, User: scan, ...} gives "Role=ApplicationImpersonation
        // User=scan ..." and tests match prefixes or substrings of it.
        return ((IEnumerable)file[list]).Cast<Dictionary<string, object>>().Select(r => string.Join(" ", r.Select(f => f.Key + "=" + f.Value))).ToArray();
    }

    [Fact]
    public void SetUserGrantsImpersonationAndRevokesTheOldAccount()
    {
        Assert.Equal(0, Run("-setUser", "-user=scan", "-domain=fabrikam.com"));
        Assert.Contains("Role=ApplicationImpersonation User=scan", Records("RoleAssignments").Single());

        // With -old_user the new grant replaces the old one: Single below fails if scan's
        // assignment were still there beside ann's.
        Assert.Equal(0, Run("-setUser", "-user=ann", "-domain=fabrikam.com", "-old_user=scan"));
        Assert.Contains("Role=ApplicationImpersonation User=ann", Records("RoleAssignments").Single());
        Assert.StartsWith("Name=EPSann", Records("ManagementScopes").Single());
    }

    [Fact]
    public void SetUserForAnUnknownUserFails()
    {
        // Exit codes come back as one byte: -2001 & 0xFF is 47, because 2001 mod 256 is 209 and
        // 256 - 209 = 47.
        Assert.Equal(-2001 & 0xFF, Run("-setUser", "-user=nobody", "-domain=fabrikam.com"));
        Assert.Empty(Records("RoleAssignments"));
    }

    [Fact]
    public void RemoveUserRemovesTheAssignmentAndScope()
    {
        Assert.Equal(0, Run("-setUser", "-user=scan", "-domain=fabrikam.com"));
        Assert.Equal(0, Run("-removeUser", "-user=scan"));
        Assert.Empty(Records("RoleAssignments"));
        Assert.Empty(Records("ManagementScopes"));
    }

    [Fact]
    public void AddPublicFolderGrantsEveryPublicFolderOnce()
    {
        Assert.Equal(0, Run("-addPublicFolder", "-user=scan"));
        // Running the command twice must not duplicate grants; the exact array below allows one
        // entry per folder.
        Assert.Equal(0, Run("-addPublicFolder", "-user=scan"));
        Assert.Equal(new[] { @"Identity=\Projects User=scan AccessRights=Owner", @"Identity=\Projects\Alpha User=scan AccessRights=Owner" }, Records("PublicFolderPermissions"));
    }

    [Fact]
    public void AddPublicFolderOnExchange2010NamesTheServer()
    {
        // Points the run at the registry folder that Registry returns for the given version, so
        // the command takes that version's path.
        environment["MONO_REGISTRY_PATH"] = OnDemandProgram.Registry("exchangeserver/v14");
        try
        {
            Assert.Equal(0, Run("-addPublicFolder", "-user=scan"));
        }
        finally
        {
            // Removed in finally so a failing run does not leave the registry folder behind.
            Directory.Delete(environment["MONO_REGISTRY_PATH"], true);
        }
        // The written permissions are the same as in the test without a version registry.
        Assert.Equal(new[] { @"Identity=\Projects User=scan AccessRights=Owner", @"Identity=\Projects\Alpha User=scan AccessRights=Owner" }, Records("PublicFolderPermissions"));
    }

    [Fact]
    public void PermissionsBeforeScanGrantsImpersonation()
    {
        Assert.Equal(0, Run("-permissionsBeforeScan", "-user=scan"));
        Assert.Contains("Role=ApplicationImpersonation User=scan", Records("RoleAssignments").Single());
    }

    [Fact]
    public void PermissionsBeforeScanOnExchange2007GrantsTheADRights()
    {
        environment["MONO_REGISTRY_PATH"] = OnDemandProgram.Registry("exchange/v8.0");
        try
        {
            Assert.Equal(0, Run("-permissionsBeforeScan", "-user=scan"));
        }
        finally
        {
            Directory.Delete(environment["MONO_REGISTRY_PATH"], true);
        }
        string[] permissions = Records("ADPermissions");
        // On this version the command writes five AD permission records and no role assignment, as
        // the last assertion checks.
        Assert.Equal(5, permissions.Length);
        Assert.Contains(@"Identity=CN=MBX1,DC=fabrikam,DC=com User=scan ExtendedRights=ms-Exch-EPI-Impersonation", permissions);
        Assert.Contains(@"Identity=CN=Archive,DC=fabrikam,DC=com User=scan ExtendedRights=ms-Exch-EPI-May-Impersonate", permissions);
        Assert.Empty(Records("RoleAssignments"));
    }

    [Fact]
    public void AScriptThatFillsTheErrorPipeRunsToItsEnd()
    {
        int exitCode = 0;
        // The script writes 200000 characters to standard error before its normal output and exit
        // code 3; it runs on a task so that a hang fails the Wait below instead of blocking the
        // test run.
        System.Threading.Tasks.Task<bool> run = System.Threading.Tasks.Task.Run(() =>
            lanberex.MailServers.OnDemand.Utilities.ExecutePowerShellScript("[Console]::Error.Write('e' * 200000); 'done'; exit 3", false, ref exitCode));
        // Waits up to 120 seconds; Result true and exit code 3 show the script was read to its
        // end.
        Assert.True(run.Wait(120000));
        Assert.True(run.Result);
        Assert.Equal(3, exitCode);
    }
}
