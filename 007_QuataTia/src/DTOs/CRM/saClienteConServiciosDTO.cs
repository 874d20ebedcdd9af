/*
 * Carries per-account service counts: a detailed shape that also holds Pf counts, and a lighter
 * shape with only active and total counts.
 */
namespace QuataTia.DTOs.CRM
{
    /// <summary>
    /// DTO detallado: cuenta con información agregada de servicios
    /// </summary>
    public class ClienteConServiciosDTO
    {
        public int Cuenta { get; set; }
        public string NombreCuenta { get; set; } = string.Empty;
        public int CantidadServicios { get; set; }
        public int CantidadActivos { get; set; }
        /// <summary>
        /// The Pf totals are separate fields next to the general counts.
        /// </summary>
        public int CantidadServiciosPf { get; set; }
        public int CantidadActivosPf { get; set; }
    }

    public class ServiciosCuentaAgregadoCuentaDTO
    {
        public int Cuenta { get; set; }
        public int CantidadActivos { get; set; }
        public int CantidadTotal { get; set; }
    }
}
