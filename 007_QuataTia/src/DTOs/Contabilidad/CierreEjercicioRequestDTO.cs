/*
 * Requests a year-end close: the period being closed, the FechaAsiento, the UniNeg and Modo, and
 * an optional concept. Flags choose preview only, recording an opening entry and saving new period
 * dates, and the new dates are nullable.
 */
namespace QuataTia.DTOs.Contabilidad;

public class CierreEjercicioRequestDTO
{
    public string? Concepto { get; set; }
    public DateTime EjercicioDesde { get; set; }
    public DateTime EjercicioHasta { get; set; }
    public DateTime FechaAsiento { get; set; }
    public bool GrabarApertura { get; set; }
    public bool GrabarNuevasFechas { get; set; }
    /// <summary>
    /// When the request omits it, Modo holds the zero value of ModoCierreEjercicio, as every enum
    /// does by default.
    /// </summary>
    public ModoCierreEjercicio Modo { get; set; }
    public DateTime? NuevaFechaDesde { get; set; }
    public DateTime? NuevaFechaHasta { get; set; }
    public bool SoloPrevisualizar { get; set; }
    public short UniNeg { get; set; }
}
