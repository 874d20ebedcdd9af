namespace QuataTia.DTOs.CRM;

/// <summary>Lo que contesta la central a un pedido de push: si se entregó, si el token venció y el detalle.</summary>
public class PushCentralResultDTO
{
    public bool Entregado { get; set; }
    public bool TokenVencido { get; set; }
    public string? Detalle { get; set; }
}
