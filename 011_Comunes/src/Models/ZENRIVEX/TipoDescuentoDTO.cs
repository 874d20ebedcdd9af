/*
 * A discount type record with a short number, three strings that start as empty, and four nullable
 * flags where null stays distinct from false.
 */
namespace Comunes.Models.ZENRIVEX
{
    public class TipoDescuentoDTO
    {
        public short Numero { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public string Descri { get; set; } = string.Empty;
        public string Color { get; set; } = string.Empty;
        public bool? Desact { get; set; }
        public bool? Engrupo { get; set; }
        public bool? Ctrvig { get; set; }
        public bool? Sumcob { get; set; }
    }
}
