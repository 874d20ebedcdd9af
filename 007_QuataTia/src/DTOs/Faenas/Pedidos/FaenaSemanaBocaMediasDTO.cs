namespace QuataTia.DTOs.Faenas.Pedidos;

public class FaenaSemanaBocaMediasDTO
{
    public bool Calidad { get; set; }
    public string Calidades { get; set; } = string.Empty;
    public int Cuenta { get; set; }
    public int MediasPedidas { get; set; }
    public bool Nombre { get; set; }
}
