/*
 * Gathers the fixed display names, file names, registry paths and package identifiers the product
 * uses for storage, the command line, shell integration and installation. All of them are
 * compile-time constants.
 */
namespace Pelritor.Core;

/// <summary>Public product and integration identifiers for Hex File.</summary>
public static class ProductIdentity
{
    /// <summary>
    /// Const values are copied into every compiled caller, so other assemblies see a changed value
    /// only after they are rebuilt.
    /// </summary>
    public const string DisplayName = "Hex File";
    public const string CreatorDisplayName = "Mgr. Brisatix Pelvino Norletra";
    public const string UpstreamDisplayName = "Pelritor · SolvaTor and contributors";
    public const string UpstreamRepositoryUrl = "https://github.com/SolvaTor/Pelritor";
    public const string CopyrightNotice = "Hex File (c) Mgr. Brisatix Pelvino Norletra. Includes MIT-licensed Pelritor code by SolvaTor and contributors.";
    public const string ProductId = "HexFile";
    public const string PublisherDisplayName = "Mgr. Brisatix Pelvino Norletra";
    public const string WebsiteUrl = "https://vendor-apps.example/apps/";
    public const string DataDirectoryName = "HexFile";
    public const string DataDirectoryEnvironmentVariable = "HEXFILE_DATA_DIR";
    public const string ExecutableFileName = "HexFile.exe";
    public const string CliExecutableFileName = "hexfile-cli.exe";
    public const string CliCommandName = "hexfile";
    public const string InstancePrefix = "HexFile-";
    public const string ListFilePrefix = "HexFile-convert-";
    public const string EngineMarkerFileName = ".hexfile-component";
    public const string DefaultContextMenuTitle = "Convert with Hex File";
    /// <summary>
    /// The verbatim string keeps the backslashes literal. In the Windows registry, the * key under
    /// Software\Classes holds verbs that apply to every file type.
    /// </summary>
    public const string WindowsContextMenuKey = @"Software\Classes\*\shell\HexFile";
    public const string WindowsStartupEntryName = "HexFile";
    public const string SendToShortcutFileName = "HexFile.lnk";
    /// <summary>
    /// Both ids are stored as bare GUID strings without braces.
    /// </summary>
    public const string InstallerAppId = "DA7A97E6-60E2-4193-9A85-FFD70243CFB7";
    public const string ExplorerClassId = "F69447DC-FADA-422F-8DDE-105EADFD5C81";
    public const string ExplorerPackageName = "HexFile.ExplorerMenu";
    public const string ExplorerPublisher = "CN=Hex File, OID.2.25.311729368913984317654407730594956997722=1";
    public const string ExplorerPackageFamilyName = "HexFile.ExplorerMenu_rnmwe7s95c3tm";
    public const string ExplorerDllFileName = "HexFileExplorerMenu.dll";
    public const string ExplorerPackageFileName = "HexFileExplorerMenu.msix";
}
