namespace QuataTia.DTOs.RalbeTia;

/// <summary>Pedido de una corrida de Selrovik por POST /ralbetia/minimal/run (y su diagnóstico de tools).</summary>
public class RalbeTiaRunRequest
{
    /// <summary>Lo que escribió el usuario.</summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>Lo que el cliente tiene abierto al mandar el pedido.</summary>
    public RalbeTiaEstadoEntornoDTO EstadoEntorno { get; set; } = new();

    /// <summary>Cuándo (UTC) el cliente empezó la corrida; null si no lo dice.</summary>
    public DateTime? RunStartedUtc { get; set; }
}
