namespace QuataTia.DTOs.ComprobantesCon
{
    /// <summary>
    /// Serial numbers or lots picked for one line of a VenComDraftSnapshot; IndiceLinea is the
    /// line's position in Lineas.
    /// </summary>
    public sealed class VenComDraftSerialesLinea
    {
        public int IndiceLinea { get; set; }
        public List<int> Numints { get; set; } = new();
    }
}
