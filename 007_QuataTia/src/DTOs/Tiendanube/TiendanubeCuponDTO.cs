/*
 * A store discount coupon, with its id, code, type, value, dates, use counts and limit, minimum
 * purchase, and the product and category ids it lists.
 */
namespace QuataTia.DTOs.Tiendanube;

public class TiendanubeCuponDTO
{
    public bool Activo { get; set; }
    /// <summary>
    /// The category ids are longs, the same type as Id and Productos.
    /// </summary>
    public List<long> Categorias { get; set; } = new();
    public string? Codigo { get; set; }
    public bool Combina { get; set; }
    public decimal? CompraMinima { get; set; }
    public DateTime? Desde { get; set; }
    public string Estado { get; set; } = string.Empty;
    public bool Fijado { get; set; }
    public DateTime? Hasta { get; set; }
    public long Id { get; set; }
    public bool IncluyeEnvio { get; set; }
    /// <summary>
    /// MaxUsos is nullable and may stay null, while Usos is a plain int that starts at 0.
    /// </summary>
    public int? MaxUsos { get; set; }
    public bool PrimeraCompra { get; set; }
    public List<long> Productos { get; set; } = new();
    public string Tipo { get; set; } = string.Empty;
    public int Usos { get; set; }
    public decimal Valor { get; set; }
}
