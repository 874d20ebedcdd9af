namespace QuataTia.DTOs.CRM;

/// <summary>Lo que contesta la central al mandar un aviso por FCM.</summary>
public class PushCentralResultDTO
{
    public bool Entregado { get; set; }
    public bool TokenVencido { get; set; }
    public string? Detalle { get; set; }
}
