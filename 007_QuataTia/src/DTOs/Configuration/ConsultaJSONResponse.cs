using System.Text.Json;

namespace QuataTia.DTOs.Configuration;

/// <summary>
/// Resultado de leer una fila de la base como JSON: si la lectura anduvo y la fila (columnas en minúscula), o null si no hay.
/// </summary>
public class ConsultaJSONResponse
{
    public bool? EjecucionExitosa { get; set; }
    public JsonDocument? RegistroJSON { get; set; }
}
