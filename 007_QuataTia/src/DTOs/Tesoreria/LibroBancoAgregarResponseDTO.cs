/*
 * Standard response plus the NumeroAsiento of the added entry.
 */
namespace QuataTia.DTOs.Tesoreria
{
    public class LibroBancoAgregarResponseDTO : QuataTia.DTOs.DTOModels.ResponseModelDTO
    {
        public int NumeroAsiento { get; set; }
    }
}
