/*
 * Three plain data shapes with no logic: a transport record, and the vehicle and driver entries
 * attached to it.
 */
namespace QuataTia.DTOs.Transportes
{
    /// <summary>Transporte tal como lo muestra/lo recibe la UI.</summary>
    public class TransporteDTO
    {
        /// <summary>
        /// Not nullable, so an unset value reads as 0.
        /// </summary>
        public int Cuenta { get; set; }
        public string? Nombre { get; set; }
        public string? Cuit { get; set; }
        public string? Domici { get; set; }
        public string? Locali { get; set; }
        public string? Telefo { get; set; }
        public string? Salida { get; set; }
        public string? Observ { get; set; }
        public short? Priori { get; set; }
        public string? Color { get; set; }
    }

    public class TransporteVehiculoDTO
    {
        /// <summary>
        /// A short, like the vehicle and driver numbers GrabarTransporteRequest sends to mark
        /// entries.
        /// </summary>
        public short Numero { get; set; }
        public string? Descri { get; set; }
        public string? Patcha { get; set; }
    }

    public class TransporteChoferDTO
    {
        public short Numero { get; set; }
        public string? Nombre { get; set; }
        public string? Dni { get; set; }
    }
}
