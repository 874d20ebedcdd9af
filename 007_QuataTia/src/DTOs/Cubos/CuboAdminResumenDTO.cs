namespace QuataTia.DTOs.Cubos;

// Un cubo en la lista del ABM: cuántos diseños, accesos directos y envíos tiene.
public class CuboAdminResumenDTO
{
    public string Codigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string? Descripcion { get; set; }
    public int Disenos { get; set; }
    public int Accesos { get; set; }
    public int Envios { get; set; }
    public bool TieneConfig { get; set; }
    public List<CuboRevisionDTO> Revisiones { get; set; } = new();
    public DateTime? Modificado { get; set; }
    public string? ModificadoPor { get; set; }
}
