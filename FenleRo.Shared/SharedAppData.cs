/*
 * Creates the galroTor Viewer folders under the machine-wide application data directory and sets
 * their Windows permissions. SharedAppData adds create, delete and attribute-write rights for
 * ordinary and interactive users to a folder's existing ACL. For the secure subfolder it instead
 * builds a replacement, non-inherited ACL in which users may only list and traverse.
 * SecureUpdateStorage places its system-updates tree inside the shared folder and gives that
 * folder and each subfolder an ACL limited to SYSTEM and Administrators. Both classes apply
 * replacement ACLs through SetAccessControlWhereSupported.
 */
using System.Security.AccessControl;
using System.Security.Principal;

namespace FenleRo.Shared;

public static class SecureUpdateStorage
{
    /// <summary>
    /// All four paths are recomputed from SharedAppData.DirectoryPath on each access, and reading
    /// them creates nothing.
    /// </summary>
    public static string DirectoryPath => Path.Combine(SharedAppData.DirectoryPath, "system-updates");
    public static string InstallerDirectory => Path.Combine(DirectoryPath, "installers");
    public static string UpdaterDirectory => Path.Combine(DirectoryPath, "updater");
    public static string BackupDirectory => Path.Combine(DirectoryPath, "old");

    public static string EnsureInstallerDirectory()
    {
        return EnsureProtectedDirectory(InstallerDirectory);
    }

    public static string EnsureUpdaterDirectory()
    {
        return EnsureProtectedDirectory(UpdaterDirectory);
    }

    public static string EnsureBackupDirectory()
    {
        return EnsureProtectedDirectory(BackupDirectory);
    }

    /// <summary>
    /// The system-updates folder is secured before the subfolder is created. The subfolder then
    /// gets the ACL explicitly as well, so one that already existed with other permissions is
    /// replaced instead of relying on inheritance.
    /// </summary>
    private static string EnsureProtectedDirectory(string path)
    {
        ApplyProtectedAcl(DirectoryPath);
        Directory.CreateDirectory(path);
        ApplyProtectedAcl(path);
        return path;
    }

    /// <summary>
    /// Replaces the whole ACL rather than adding to it, makes Administrators the owner, and child
    /// items inherit it. A link in the folder's place is removed, not followed, so the ACL never
    /// lands on another folder. The caller needs rights to change permissions and owner.
    /// </summary>
    private static void ApplyProtectedAcl(string path)
    {
        var existing = new DirectoryInfo(path);
        if (existing.Exists && existing.Attributes.HasFlag(FileAttributes.ReparsePoint))
            existing.Delete();
        Directory.CreateDirectory(path);
        var info = new DirectoryInfo(path);
        var acl = new DirectorySecurity();
        acl.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
        // Blocks rules inherited from the parent, such as those TryAllowInteractiveUsers may have
        // added to the shared folder, and copies none of them in.
        acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        // ContainerInherit with ObjectInherit and no propagation flags makes each rule apply to
        // the folder, its subfolders and its files.
        var inheritance = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        acl.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            FileSystemRights.FullControl,
            inheritance,
            PropagationFlags.None,
            AccessControlType.Allow));
        acl.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            FileSystemRights.FullControl,
            inheritance,
            PropagationFlags.None,
            AccessControlType.Allow));
        SharedAppData.SetAccessControlWhereSupported(info, acl);
    }
}

public static class SharedAppData
{
    /// <summary>
    /// Fixed at type initialisation from the machine-wide program data folder, for example
    /// C:\ProgramData\galroTor Viewer on a default install.
    /// </summary>
    public static string DirectoryPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "galroTor Viewer");

    public static string SecureDirectoryPath { get; } = Path.Combine(
        DirectoryPath,
        "secure");

    /// <summary>
    /// Creating a folder that already exists does nothing. The permission change is tried on every
    /// call, and its failures are swallowed inside TryAllowInteractiveUsers.
    /// </summary>
    public static void EnsureDirectory()
    {
        Directory.CreateDirectory(DirectoryPath);
        TryAllowInteractiveUsers(DirectoryPath);
    }

    public static void EnsureDirectory(string path)
    {
        Directory.CreateDirectory(path);
        TryAllowInteractiveUsers(path);
    }

    /// <summary>
    /// Builds this ACL from scratch rather than adding to the current one. SYSTEM and
    /// Administrators get full control, and built-in Users and interactive logons get only the
    /// traverseOnly set, all inherited by contents. Failures other than an unsupported platform
    /// propagate to the caller.
    /// </summary>
    public static void EnsureSecureDirectory()
    {
        Directory.CreateDirectory(SecureDirectoryPath);
        var info = new DirectoryInfo(SecureDirectoryPath);
        var acl = new DirectorySecurity();
        acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        var inheritance = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        acl.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            FileSystemRights.FullControl,
            inheritance,
            PropagationFlags.None,
            AccessControlType.Allow));
        acl.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            FileSystemRights.FullControl,
            inheritance,
            PropagationFlags.None,
            AccessControlType.Allow));
        // Through ObjectInherit the same bits also apply to files. None of them is a create, write
        // or delete right.
        const FileSystemRights traverseOnly =
            FileSystemRights.ListDirectory |
            FileSystemRights.ReadExtendedAttributes |
            FileSystemRights.ExecuteFile |
            FileSystemRights.ReadAttributes |
            FileSystemRights.ReadPermissions |
            FileSystemRights.Synchronize;
        acl.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
            traverseOnly,
            inheritance,
            PropagationFlags.None,
            AccessControlType.Allow));
        acl.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
            traverseOnly,
            inheritance,
            PropagationFlags.None,
            AccessControlType.Allow));
        SetAccessControlWhereSupported(info, acl);
    }

    /// <summary>
    /// Mono has no ACLs and throws PlatformNotSupportedException; there only this call is passed over.
    /// </summary>
    internal static void SetAccessControlWhereSupported(DirectoryInfo info, DirectorySecurity acl)
    {
        try
        {
            info.SetAccessControl(acl);
        }
        catch (PlatformNotSupportedException)
        {
        }
    }

    /// <summary>
    /// Adds two Allow rules to the folder's current ACL instead of replacing it, so existing rules
    /// and inheritance stay. Any failure, such as lacking the right to change permissions or a
    /// platform without ACLs, is swallowed.
    /// </summary>
    private static void TryAllowInteractiveUsers(string path)
    {
        try
        {
            var info = new DirectoryInfo(path);
            var acl = info.GetAccessControl();
            // Through ObjectInherit these bits also reach files, where CreateFiles and AppendData
            // carry the meaning of writing and appending data.
            const FileSystemRights rights =
                FileSystemRights.ListDirectory |
                FileSystemRights.CreateFiles |
                FileSystemRights.AppendData |
                FileSystemRights.ReadExtendedAttributes |
                FileSystemRights.WriteExtendedAttributes |
                FileSystemRights.ExecuteFile |
                FileSystemRights.ReadAttributes |
                FileSystemRights.WriteAttributes |
                FileSystemRights.Delete |
                FileSystemRights.ReadPermissions |
                FileSystemRights.Synchronize;
            var inheritance = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            acl.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                rights,
                inheritance,
                PropagationFlags.None,
                AccessControlType.Allow));
            acl.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
                rights,
                inheritance,
                PropagationFlags.None,
                AccessControlType.Allow));
            info.SetAccessControl(acl);
        }
        catch
        {
        }
    }
}
