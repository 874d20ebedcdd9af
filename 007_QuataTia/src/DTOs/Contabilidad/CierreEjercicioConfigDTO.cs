/*
 * Reports what a year-end close has configured. It gives the CuentaResultadoEjercicio with its
 * name and an existence flag, integer CuentasActivo, CuentasPasivo and CuentasPatrimonioNeto
 * values, and a CuentasResultado string. It also carries the period bounds, a
 * HayPeriodoConfigurado flag, the user's unit and the unit options.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Contabilidad;

public class CierreEjercicioConfigDTO : ResponseModelDTO
{
    public string CuentaResultadoEjercicio { get; set; } = string.Empty;
    public bool CuentaResultadoEjercicioExiste { get; set; }
    public int CuentasActivo { get; set; }
    public int CuentasPasivo { get; set; }
    public int CuentasPatrimonioNeto { get; set; }
    public string CuentasResultado { get; set; } = string.Empty;
    /// <summary>
    /// Both bounds are nullable, while CierreEjercicioRequestDTO takes them as required DateTime
    /// values. A null here has to be resolved before building a request.
    /// </summary>
    public DateTime? EjercicioDesde { get; set; }
    public DateTime? EjercicioHasta { get; set; }
    public bool HayPeriodoConfigurado { get; set; }
    public string NombreCuentaResultadoEjercicio { get; set; } = string.Empty;
    public short? UniNegUsuario { get; set; }
    public List<OpcionCierreDTO> UnidadesNegocio { get; set; } = new();
}
