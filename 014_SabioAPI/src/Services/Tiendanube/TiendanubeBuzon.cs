/*
 * A plain settable holder of an Id, a PorLaCentral flag and a long Desde value.
 */
namespace SabioAPI.Services.Tiendanube
{
    public sealed class TiendanubeBuzon
    {
        public string Id { get; set; } = string.Empty;
        public bool PorLaCentral { get; set; }
        public long Desde { get; set; }
    }
}
