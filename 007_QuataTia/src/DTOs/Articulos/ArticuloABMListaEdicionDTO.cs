namespace QuataTia.DTOs.Articulos;

public class ArticuloABMListaEdicionDTO
{
    public decimal Bonifi { get; set; }
    public int Codigo { get; set; }
    public string CodigoLista { get; set; } = string.Empty;
    public decimal? Comisi { get; set; }
    public decimal Cosrep { get; set; }
    // La vigencia que la ficha lee en Vigencia (dd/MM/yyyy) es la fecha que la grabación lee en Fecvig: una sola.
    public DateTime Fecvig
    {
        get => DateTime.TryParseExact(Vigencia, "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var f) ? f : default;
        set => Vigencia = value.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
    }
    public decimal Iva { get; set; }
    // La lista que la ficha lee en Codigo (y su nombre en Nombre) es la que la grabación lee en Lista: una sola.
    public short Lista { get => (short)Codigo; set => Codigo = value; }
    public string ListaNombre { get => Nombre; set => Nombre = value; }
    public decimal? Maxbon { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public int Numero { get; set; }
    public decimal Poruti { get; set; }
    // El precio que la ficha lee en Prelis es el que la grabación lee en Precio: uno solo.
    public decimal Precio { get => Prelis; set => Prelis = value; }
    public decimal PrecioConIva { get; set; }
    public decimal Prelis { get; set; }
    public string Strbon { get; set; } = string.Empty;
    public string Struti { get; set; } = string.Empty;
    public string Vigencia { get; set; } = string.Empty;
}
