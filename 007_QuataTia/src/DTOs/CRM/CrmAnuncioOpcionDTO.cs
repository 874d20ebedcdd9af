namespace QuataTia.DTOs.CRM;

public class CrmAnuncioOpcionDTO
{
    /// <summary>El id en Meta (lo que vuelve en el filtro).</summary>
    public string Id { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;

}
