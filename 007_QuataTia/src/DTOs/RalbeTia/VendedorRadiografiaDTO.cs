namespace QuataTia.DTOs.RalbeTia;

public class VendedorRadiografiaDTO
{
    public bool Activo { get; set; }
    public string? Mail { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public short NumInt { get; set; }

    /// <summary>The salesperson's number in the master.</summary>
    public short Numero { get; set; }
    public bool Deshabilitado { get; set; }

    /// <summary>Number of accounts assigned to the salesperson.</summary>
    public int Cartera { get; set; }
    public string? Zona { get; set; }
    public string? Categoria { get; set; }
    public string? Tarea { get; set; }
    public DateTime? Ingreso { get; set; }
    public string? UsuarioInterno { get; set; }
    public string? Formula1 { get; set; }
    public string? Formula2 { get; set; }
    public decimal Factor { get; set; }
    public bool EntraAlPortal { get; set; }

    /// <summary>Why the salesperson cannot log into the portal, when EntraAlPortal is false.</summary>
    public string? MotivoSinPortal { get; set; }

    /// <summary>Web template whose permissions the salesperson inherits.</summary>
    public string? PlantillaWeb { get; set; }
    public List<string> Avisos { get; set; } = new();
}
