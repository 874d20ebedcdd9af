namespace QuataTia.DTOs.Cubos;

// Una columna que devolvió el SQL al probarlo: su tipo, cómo la usa el cubo y un valor de ejemplo.
public class CuboColumnaPruebaDTO
{
    public string Columna { get; set; } = string.Empty;
    public string TipoSql { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public string Uso { get; set; } = string.Empty;
    public string? Ejemplo { get; set; }
}
