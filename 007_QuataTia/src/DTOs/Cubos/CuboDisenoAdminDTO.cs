namespace QuataTia.DTOs.Cubos;

// Un diseño del cubo en el ABM: si tiene acceso directo y envío programado.
public class CuboDisenoAdminDTO
{
    public int Numero { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public bool Acceso { get; set; }
    public bool Envio { get; set; }
}
