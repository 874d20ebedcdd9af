namespace QuataTia.DTOs.CRM;

/// <summary>Una opción de los desplegables del soporte remoto (sucursal o equipo del cliente).</summary>
public class SoporteOpcionDTO
{
    public string Valor { get; set; } = string.Empty;
    public string Texto { get; set; } = string.Empty;
    /// <summary>La sucursal del equipo; nula en las opciones de sucursal.</summary>
    public int? Sucursal { get; set; }
}
