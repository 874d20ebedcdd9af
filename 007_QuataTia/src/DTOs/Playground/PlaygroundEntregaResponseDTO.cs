using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Playground
{
    /// <summary>
    /// The delivered backup of a working base: Url is the one-use download link.
    /// </summary>
    public class PlaygroundEntregaResponseDTO : ResponseModelDTO
    {
        public string? Url { get; set; }
        public string? Nombre { get; set; }
        public long Bytes { get; set; }
    }
}
