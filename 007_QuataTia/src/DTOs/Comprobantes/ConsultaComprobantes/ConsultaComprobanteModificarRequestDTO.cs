/*
 * A request to modify one comprobante identified by Tabla and Asient. Most editable fields are
 * nullable, so each can be omitted. Modo, several flags and the VencimientosModificaciones list go
 * along with them.
 */
namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

public class ConsultaComprobanteModificarRequestDTO
{
    /// <summary>
    /// Anio, Mes and DiasModificar are plain ints that default to zero.
    /// </summary>
    public int Anio { get; set; }
    public bool AplicarModificacionesCae { get; set; }
    public int Asient { get; set; }
    public short? Chofer { get; set; }
    public string Compro { get; set; } = string.Empty;
    public string? CuentaNueva { get; set; }
    public short? Deposito { get; set; }
    public string Detota { get; set; } = string.Empty;
    public int DiasModificar { get; set; }
    public string Diferencia { get; set; } = string.Empty;
    public short? Estado { get; set; }
    public DateTime? Feccae { get; set; }
    public DateTime? Fecha { get; set; }
    public DateTime? Fecven { get; set; }
    /// <summary>
    /// LimpiarCamposFiscales, AplicarModificacionesCae and RenumerarCruces are independent flags,
    /// all false by default.
    /// </summary>
    public bool LimpiarCamposFiscales { get; set; }
    public int Mes { get; set; }
    public string Modo { get; set; } = string.Empty;
    public string? Nrocae { get; set; }
    public string? Nrocom { get; set; }
    public string? Nrodes { get; set; }
    public string? Obsolmedorn { get; set; }
    public bool RenumerarCruces { get; set; }
    public string Tabla { get; set; } = string.Empty;
    /// <summary>
    /// Tipcom is a string here, but a short in ConsultaComprobantesItemDTO and the other query
    /// types.
    /// </summary>
    public string Tipcom { get; set; } = string.Empty;
    public int? Transp { get; set; }
    public short? Vehicu { get; set; }
    public string Vencimien { get; set; } = string.Empty;
    /// <summary>
    /// An untyped list; this class does not check its elements.
    /// </summary>
    public List<object> VencimientosModificaciones { get; set; } = new();
    public short? Vended { get; set; }
}
