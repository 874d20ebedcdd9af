/*
 * Returns logo bytes, which may be null, alongside the shared success fields.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Escritorio
{
    public class EscritorioLogoResponse : ResponseModelDTO
    {
        public byte[]? Logo { get; set; }
    }
}
