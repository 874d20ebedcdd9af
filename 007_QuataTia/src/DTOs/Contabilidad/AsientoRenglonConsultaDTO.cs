/*
 * Flattens one entry line for query results. Header values such as Fecha, Numero, Concepto, Compro
 * and Nrocom are repeated on every line next to that line's Cuenta, Debe and Haber.
 */
namespace QuataTia.DTOs.Contabilidad;

public class AsientoRenglonConsultaDTO
{
    public string CentroCosto { get; set; } = string.Empty;
    public string Compro { get; set; } = string.Empty;
    public string Concepto { get; set; } = string.Empty;
    public string Cuenta { get; set; } = string.Empty;
    public decimal Debe { get; set; }
    public DateTime Fecha { get; set; }
    public string Grupo { get; set; } = string.Empty;
    public decimal Haber { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string Nrocom { get; set; } = string.Empty;
    public int Numero { get; set; }
    public bool Presupuesto { get; set; }
    /// <summary>
    /// Declared as an int here, while the edit and request line types use short, so a value copied
    /// back must fit between -32768 and 32767.
    /// </summary>
    public int Renglon { get; set; }
}
