// Stand-in for FastReport (not served): the engine settings the code sets (script security). No scripts run here.
namespace FastReport.Utils
{
    public static class Config
    {
        public static bool EnableScriptSecurity { get; set; }
    }
}
