/*
 * Reports whether SabioIA is enabled and the path of its config file.
 */
namespace SabioAPI.SabioIA.Services
{
    public interface ISabioIAEnabledService
    {
        bool IsEnabled { get; }
        string ConfigFilePath { get; }
    }
}
