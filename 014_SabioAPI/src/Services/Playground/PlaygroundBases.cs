using Comunes;
using SabioAPI.Interfaces;

namespace SabioAPI.Services.Playground;

/// <summary>
/// Describe a las bases para que el asistente y la consola sepan de qué copia se habla. Solo lee el catálogo:
/// nunca abre la base de un cliente.
/// </summary>
public static class PlaygroundBases
{
    public static List<QuataTia.DTOs.Playground.PlaygroundDemoDTO> Listar(IPlaygroundService playground)
    {
        try
        {
            var respuesta = playground.Listar();
            // An unsuccessful response is treated the same as an empty catalog, so callers never
            // see a partial or error list.
            return respuesta.Success ? respuesta.Demos : [];
        }
        catch (Exception ex)
        {
            // Any exception is logged and swallowed so the chat and the console still load with no
            // bases rather than failing.
            MyLogger.logger.Warning(ex, "Playground: no se pudieron listar las bases para el chat o la consola");
            return [];
        }
    }


    /// <summary>
    /// Aliases are grouped case-insensitively and the first demo Listar returned wins, so a second
    /// base with alias "Demo1" next to "demo1" is silently dropped. Lookups by alias ignore case as
    /// well.
    /// </summary>
    public static Dictionary<string, QuataTia.DTOs.Playground.PlaygroundDemoDTO> PorAlias(IPlaygroundService playground)
        => Listar(playground)
            .GroupBy(d => d.Alias, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);


    /// <summary>Qué es una base, para un humano.</summary>
    public static string Describir(QuataTia.DTOs.Playground.PlaygroundDemoDTO d)
    {
        // A blank or missing origin reads as "un cliente", so the sentence stays grammatical.
        var origen = string.IsNullOrWhiteSpace(d.Origen) ? "un cliente" : d.Origen.Trim();
        // Any type that normalizes to none of these labels, including null, is described as an
        // anonymized prospect demo.
        var que = QuataTia.DTOs.Playground.PlaygroundTipos.Normalizar(d.Tipo) switch
        {
            "investigacion" => $"copia para investigar de {origen}, tal cual vino en su backup",
            "copia" => $"copia de trabajo de {origen}, con la estructura al día",
            "corte" when d.Rol is { Length: > 0 } rol => $"corte histórico de {origen} (la {rol})",
            "corte" => $"base de {origen} para cortar",
            "migracion" => $"migración de {origen}",
            "preparacion" => $"preparación de la base de {origen}",
            _ => "demo para un prospecto (anonimizada)",
        };

        // The date carries no year, e.g. 03/07 14:05, so copies from different years can look
        // alike.
        return $"{que} ({d.Creada:dd/MM HH:mm})";
    }


    /// <summary>Una sola línea, para los desplegables del chat. El tipo va a la izquierda.</summary>
    public static string Etiqueta(QuataTia.DTOs.Playground.PlaygroundDemoDTO d)
        => $"{QuataTia.DTOs.Playground.PlaygroundTipos.Nombre(d.Tipo)}"
           + $"{(string.IsNullOrWhiteSpace(d.Origen) ? "" : " · " + d.Origen.Trim())}"
           + $" · {d.Creada:dd/MM HH:mm}";
}


/// <summary>
/// Lo que hizo una sentencia: si corrió, cuántas filas tocó y el error, si lo hubo.
/// </summary>
public sealed record SentenciaDeTrabajo(string Sentencia, bool Ok, int Filas, string? Error = null);


/// <summary>El punto al que se vuelve cuando algo sale mal.</summary>
public sealed record PuntoDeRestauracion(string Id, string? Etiqueta, DateTime Fecha, long Bytes, string? Usuario);


/// <summary>Lo que queda asentado de cada escritura.</summary>
public sealed record EntradaDiarioDeTrabajo(
    DateTime Fecha,
    string? Usuario,
    string Sentencia,
    int Filas,
    string? Motivo,
    string? Punto);


/// <summary>Lo que volvió la consola: si corrió, si se aplicó, qué hizo cada sentencia y si quedó un punto para volver.</summary>
public sealed record ResultadoSqlDeTrabajo(
    bool Ok,
    bool Aplicado,
    IReadOnlyList<SentenciaDeTrabajo> Sentencias,
    PuntoDeRestauracion? Punto = null,
    string? Motivo = null)
{
    /// <summary>
    /// A failure is never applied, lists no statements and leaves no restore point.
    /// </summary>
    public static ResultadoSqlDeTrabajo Fallo(string motivo)
        => new(false, false, [], null, motivo);
}
