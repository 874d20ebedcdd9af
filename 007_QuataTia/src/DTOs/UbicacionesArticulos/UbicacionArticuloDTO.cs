namespace QuataTia.DTOs.UbicacionesArticulos
{
    /// <summary>
    /// UbicacionesArticulos is null rather than empty when the query did not produce a list, so
    /// callers must check for null.
    /// </summary>
    public class ObtenerUbicacionesArticulosResponseDTO : DTOModels.ResponseModelDTO
    {
        public List<UbicacionArticuloDTO>? UbicacionesArticulos { get; set; }
    }

    public class UbicacionArticuloDTO
    {
        /// <summary>
        /// Numero identifies the location; every other field is nullable because the stored row may
        /// leave it blank.
        /// </summary>
        public int Numero { get; set; }
        public string? Nombre { get; set; }
        /// <summary>
        /// El nombre completo de la ubicación, en el formato que se carga a mano.
        /// El front solo lo muestra.
        /// </summary>
        public string? Codigo { get; set; }
        public short? Orden { get; set; }
        public int? Capaci { get; set; }
        public short? Picking { get; set; }
        public string? Fila { get; set; }
        public string? Columna { get; set; }
        public string? Altura { get; set; }
        public int? Hilo { get; set; }
        public int? Ancho { get; set; }
        public int? Alto { get; set; }
        public int? Fondo { get; set; }
        public short? SinCtrl { get; set; }
        /// <summary>
        /// Nullable bool, so null is a third state distinct from false.
        /// </summary>
        public bool? Sinuso { get; set; }
    }
}
