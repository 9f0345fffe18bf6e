namespace EvreNia.Core.Web.ApplicationStartup.Models;

public class EnvironmentVariableOptions
{
    /// <summary>
    ///     Name of the hosting environment.
    /// </summary>
    public string ASPNETCORE_ENVIRONMENT { get; set; }

    /// <summary>
    ///     Application url
    /// </summary>
    public string APP_HOST { get; set; }

    /// <summary>
    ///     Directory in which all application data is stored.
    /// </summary>
    public string APP_DATA_PATH { get; set; }

    /// <summary>
    ///     Absolute path of configuration parameters json files.
    /// </summary>
    public string APP_HOSTED_APPSETTINGS_JSON_PATH { get; set; }

    /// <summary>
    /// The comparison is ordinal and case-sensitive, and a null value counts as not development.
    /// </summary>
    public bool IsDevelopmentEnvironment => ASPNETCORE_ENVIRONMENT?.Equals("Development") ?? false;
}
