/*
 * Describes an article two ways: ArticuloBuhoDTO as read, with codes, description, packs, photo
 * numbers and the PuedeModificar and PuedeFotos flags, and ArticuloCambioBuhoRequest as a change
 * request carrying only Codbar, Codabr and Packs. Both Packs lists, and Fotos, start as empty
 * lists rather than null.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.BuhoV2
{
    public class ArticuloBuhoDTO : ResponseModelDTO
    {
        public string Codigo { get; set; } = string.Empty;
        public string Descri { get; set; } = string.Empty;
        public string? Codbar { get; set; }
        public string? Codabr { get; set; }
        public bool PuedeModificar { get; set; }
        public bool PuedeFotos { get; set; }
        public List<PackBuhoDTO> Packs { get; set; } = new();
        public List<int> Fotos { get; set; } = new();
    }

    public class PackBuhoDTO
    {
        public string Codigo { get; set; }
        public int Cantidad { get; set; }
    }

    public class ArticuloCambioBuhoRequest
    {
        public string? Codbar { get; set; }
        public string? Codabr { get; set; }
        public List<PackBuhoDTO> Packs { get; set; } = new();
    }
}
