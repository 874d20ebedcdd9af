namespace QuataTia.DTOs.RalbeTia;

/// <summary>El entorno del cliente en una corrida: el panel de la hoja de detalle, los adjuntos y las tools a las que se acota.</summary>
public class RalbeTiaEstadoEntornoDTO
{
    /// <summary>Cuándo (UTC) el usuario abrió la hoja de detalle en el panel (opt-in); null si no la abrió.</summary>
    public DateTime? HojaDetalleUtc { get; set; }

    /// <summary>Si la charla trae adjuntos.</summary>
    public bool Hayako { get; set; }

    /// <summary>Las tools a las que el entorno acota la sesión; vacía, las de la plataforma.</summary>
    public List<string> Herramientas { get; set; } = new();

    /// <summary>
    /// La hoja de detalle toca si se abrió dentro de la corrida: desde su inicio (o sin inicio dicho)
    /// hasta ahora, los dos límites incluidos.
    /// </summary>
    public bool TocaHojaDetalle(DateTime? inicioCorridaUtc, DateTime ahoraUtc) =>
        HojaDetalleUtc is { } hoja && hoja <= ahoraUtc && (inicioCorridaUtc is null || hoja >= inicioCorridaUtc);
}
