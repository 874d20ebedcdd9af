namespace QuataTia.DTOs.Consola.Estructura;

public class EstructuraDiffItemDTO
{
    public EstructuraAccion Accion { get; set; }
    public EstructuraCategoria Categoria { get; set; }
    public string Detalle { get; set; } = string.Empty;
    public string Objeto { get; set; } = string.Empty;
    public string Script { get; set; } = string.Empty;
}
