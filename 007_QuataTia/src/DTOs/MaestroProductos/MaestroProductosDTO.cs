/*
 * A product master row and the response that carries a list of them. Required text fields start as
 * empty strings and optional ones are nullable. The three pack counts are plain ints that read 0
 * when unset, matching the existing note about the column.
 */
namespace QuataTia.DTOs.MaestroProductos
{
    public class MaestroProductosDTO
    {
        public string codigo { get; set; } = string.Empty;
        public string descri { get; set; } = string.Empty;
        public string nropack1 { get; set; } = string.Empty;
        public string nropack2 { get; set; } = string.Empty;
        public string nropack3 { get; set; } = string.Empty;
        public string? codbar { get; set; }
        public string? codabr { get; set; }
        public string? unidad { get; set; }
        public bool? conser { get; set; }
        // En Postgres, cantxpack es integer NO NULL con default 0.
        public int cantxpack1 { get; set; }
        public int cantxpack2 { get; set; }
        public int cantxpack3 { get; set; }

        public MaestroProductosDTO() { }
    }


    public class ObtenerMaestroProductosResponseDTO : DTOs.DTOModels.ResponseModelDTO
    {
        /// <summary>
        /// The list starts empty, so a query with no rows serializes as an empty array rather than
        /// null.
        /// </summary>
        public List<MaestroProductosDTO> maestroproductos { get; set; } = new List<MaestroProductosDTO>();
    }
}
