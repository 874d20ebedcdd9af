/*
 * Names of the two JSON settings files, kept as constants so every caller uses the same spelling.
 */
namespace SabioAPI.Services.Configuration;

public static class ArchivosConfig
{
    public const string App = "appsettings.json";

    public const string SabioIA = "sabioai-appsettings.json";
}
