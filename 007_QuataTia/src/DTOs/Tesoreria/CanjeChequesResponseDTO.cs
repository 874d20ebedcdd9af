using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tesoreria;

/// <summary>Respuesta de canje de cheques.</summary>
public class CanjeChequesResponseDTO : ResponseModelDTO
{
    /// <summary>Asiento generado por el canje.</summary>
    public int NumeroAsiento { get; set; }
}
