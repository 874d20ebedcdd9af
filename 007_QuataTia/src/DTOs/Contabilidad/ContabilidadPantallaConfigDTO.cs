/*
 * Carries accounting screen settings. It holds permission flags for adding, modifying and deleting
 * entries and for viewing comprobante detail, and switches for sub-types, budget accounting and
 * hidden entries. It also holds the nullable fiscal period bounds, a default CentroCosto and the
 * user's nullable unit. Every flag defaults to false when unset.
 */
namespace QuataTia.DTOs.Contabilidad;

public class ContabilidadPantallaConfigDTO
{
    public short CentroCostoPorDefecto { get; set; }
    public bool ConSubTiposAsiento { get; set; }
    public bool ContabilidadPresupuestaria { get; set; }
    public DateTime? FechaCierreEjercicio { get; set; }
    public DateTime? FechaInicioEjercicio { get; set; }
    public bool PermisoContaPresu { get; set; }
    public bool PuedeAltaAsiento { get; set; }
    public bool PuedeCambiarSucursal { get; set; }
    public bool PuedeEliminarAsiento { get; set; }
    public bool PuedeModificarAsiento { get; set; }
    public bool PuedeVerDetalleComprobante { get; set; }
    public short? UniNegUsuario { get; set; }
    public bool VerAsientosOcultos { get; set; }
}
