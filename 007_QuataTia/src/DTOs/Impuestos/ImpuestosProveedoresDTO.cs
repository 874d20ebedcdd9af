using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Impuestos;

public class ImpuestosProveedoresDTO : ResponseModelDTO
{
    /// <summary>Los proveedores con compras en el período, de mayor a menor importe.</summary>
    public List<ImpuestosProveedorFilaDTO> Filas { get; set; } = new();
}

public class ImpuestosProveedorFilaDTO
{
    public int CtaCte { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string? Cuit { get; set; }
    public int Comprobantes { get; set; }
    public decimal Total { get; set; }
}
