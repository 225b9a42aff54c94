namespace VelteLio.Application.Services;

/// <summary>
/// Per-user folders and the registry key under which the program keeps its data.
/// </summary>
public static class AppDataPaths
{
    public static string RootDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelteLio");

    public static string LogsDirectory => Path.Combine(RootDirectory, "Logs");
    public static string UserSettingsDirectory => Path.Combine(RootDirectory, "Settings");
    public static string TempAttachmentsDirectory => Path.Combine(RootDirectory, "TempAttachments");
    public static string TenantsDirectory => Path.Combine(RootDirectory, "Tenants");
    public static string UserRegistryRootKey => @"Software\VelteLio";
}
