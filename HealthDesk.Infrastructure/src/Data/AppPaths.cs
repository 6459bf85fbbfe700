namespace HealthDesk.Infrastructure.Data;

/// <summary>
/// Where the program keeps its files: one folder under LocalApplicationData (XDG_DATA_HOME on
/// Linux), read on every call so that a changed environment is honoured.
/// </summary>
public static class AppPaths
{
    /// <summary>LocalApplicationData/HealthDesk.</summary>
    public static string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "HealthDesk");

    /// <summary>The one SQLite database file.</summary>
    public static string DatabasePath => Path.Combine(DataDirectory, "healthdesk.db");
}
