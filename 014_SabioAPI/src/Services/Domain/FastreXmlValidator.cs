/*
 * Checks that a FastReport XML string loads into a report, returning success or the load error
 * message.
 */
namespace SabioAPI.Services.Domain;

public static class FastreXmlValidator
{
    public static (bool Ok, string? Error) Validar(string fastreXml)
    {
        // Strings under 50 characters are rejected before any load attempt.
        if (string.IsNullOrEmpty(fastreXml) || fastreXml.Length < 50)
            return (false, "XML vacío o demasiado corto.");

        try
        {
            using var report = new FastReport.Report();
            report.LoadFromString(fastreXml);
            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }
}
