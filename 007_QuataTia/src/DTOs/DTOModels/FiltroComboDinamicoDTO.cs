namespace QuataTia.DTOs.DTOModels
{
    /// <summary>
    /// Combo armado sobre una tabla: la columna que da el id y las que forman el texto.
    /// </summary>
    public class FiltroComboDinamicoDTO<T>
    {
        public string ColumnaId { get; set; } = string.Empty;

        public List<Func<T, object>> ColumnaLabel { get; set; } = new();
    }
}
