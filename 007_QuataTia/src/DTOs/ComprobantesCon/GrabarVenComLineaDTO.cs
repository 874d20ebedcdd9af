/*
 * Describes one line of a GrabarVenComRequest: quantities, prices, tax, discount, account, stock
 * and origin values, plus an optional list of GrabarHijoComposicionDTO children. It has no logic,
 * and every member is a plain auto-property, so values arrive exactly as the caller set them and
 * nothing is derived or checked here. Non-nullable strings start empty rather than null, numbers
 * start at zero and flags start false.
 */
using QuataTia.DTOs.Comprobantes;

namespace QuataTia.DTOs.ComprobantesCon;

public class GrabarVenComLineaDTO
{
    public decimal Alicuota { get; set; }
    public decimal AlicuotaPer { get; set; }
    public string Articulo { get; set; } = string.Empty;
    public decimal Bonifica { get; set; }
    /// <summary>
    /// Cantid and Cantidad are separate properties, and nothing here copies one into the other, so
    /// each has to be set on its own.
    /// </summary>
    public decimal Cantid { get; set; }
    public decimal Cantidad { get; set; }
    public short Cencos { get; set; }
    public string Codart { get; set; } = string.Empty;
    public string Codigo { get; set; } = string.Empty;
    public string Comproasoc { get; set; } = string.Empty;
    public string Controlaso { get; set; } = string.Empty;
    public decimal Cosrep { get; set; }
    /// <summary>
    /// Costo, CtrAsi, Cuentain, Debe, Neto and Pesos are int, unlike the decimal price fields, so
    /// they cannot hold a fraction.
    /// </summary>
    public int Costo { get; set; }
    public int CtrAsi { get; set; }
    public short CtrReg { get; set; }
    /// <summary>
    /// Cuenta is the only nullable string on the line: it starts null, while every other text field
    /// starts empty.
    /// </summary>
    public string? Cuenta { get; set; }
    public int Cuentain { get; set; }
    public int Debe { get; set; }
    public string Deposi { get; set; } = string.Empty;
    public string Descri { get; set; } = string.Empty;
    /// <summary>
    /// Descri, Descripci and Descripcion are three independent strings, and setting one leaves the
    /// others empty.
    /// </summary>
    public string Descripci { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public decimal Descue { get; set; }
    /// <summary>
    /// Discrimina, DiscriminaIva and IvaDiscrimina are three unrelated bools, all false unless
    /// assigned.
    /// </summary>
    public bool Discrimina { get; set; }
    public bool DiscriminaIva { get; set; }
    /// <summary>
    /// Fecha is a non-nullable DateTime, so a line built without a date carries DateTime.MinValue,
    /// and that cannot be told apart from a real value.
    /// </summary>
    public DateTime Fecha { get; set; }
    /// <summary>
    /// Hijos is declared nullable but starts as an empty list, so it is null only if null is
    /// assigned to it; readers should handle both null and empty.
    /// </summary>
    public List<GrabarHijoComposicionDTO>? Hijos { get; set; } = new();
    public decimal Impint { get; set; }
    public decimal Iva { get; set; }
    public bool IvaDiscrimina { get; set; }
    public bool Lineabonif { get; set; }
    public short Lispre { get; set; }
    public bool Master { get; set; }
    public bool MueveStock { get; set; }
    public bool Mueveme { get; set; }
    public int Neto { get; set; }
    public bool NoImprime { get; set; }
    public int NumintOrigen { get; set; }
    public int Numinv { get; set; }
    public short Orden { get; set; }
    public int Origen { get; set; }
    public int Pesos { get; set; }
    /// <summary>
    /// Precio, PrecioOriginal, PrecioUnitario, Preuni and Unipre are separate decimals with no
    /// arithmetic linking them here.
    /// </summary>
    public decimal Precio { get; set; }
    public decimal PrecioOriginal { get; set; }
    public decimal PrecioUnitario { get; set; }
    public decimal Presen { get; set; }
    public decimal Preuni { get; set; }
    public string Recargo { get; set; } = string.Empty;
    public int Sector { get; set; }
    public string Serie { get; set; } = string.Empty;
    public string SitioAso { get; set; } = string.Empty;
    public string Strdes { get; set; } = string.Empty;
    public string Tasadescue { get; set; } = string.Empty;
    public string Tasaiva { get; set; } = string.Empty;
    public string Tasarecargo { get; set; } = string.Empty;
    public string Theman { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public string TipoDinora { get; set; } = string.Empty;
    public short Tipoes { get; set; }
    /// <summary>
    /// TotalLinea is stored as given, not computed from quantity, price or discount, and nothing
    /// here checks that it agrees with them.
    /// </summary>
    public decimal TotalLinea { get; set; }
    public int Ubicar { get; set; }
    public decimal Unipre { get; set; }
}
