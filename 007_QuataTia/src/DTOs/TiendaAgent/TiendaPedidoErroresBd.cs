/*
 * Holds one rejected store order row in one of two shapes, chosen by which constructor is called.
 * All the other fields are left for callers to set afterwards through their setters.
 */
namespace QuataTia.DTOs.TiendaAgent;

/// <summary>
/// Un pedido de la tienda rechazado, tal como lo guarda la base: el error literal de un pedido
/// (Id, Fecha, Error, la cuenta en Ctacte) o el global del día (cuántos rechazos y sus mensajes distintos).
/// </summary>
public class TiendaPedidoErroresBd
{
    /// <summary>
    /// This is the single-order form: it sets Id, Fecha and Error, leaving Cantidad at 0 and
    /// Errores as an empty array. There is no parameterless constructor, so every instance goes
    /// through one of these two constructors.
    /// </summary>
    public TiendaPedidoErroresBd(int id, DateTime fecha, string error)
    {
        Id = id;
        Fecha = fecha;
        Error = error;
    }

    /// <summary>
    /// This is the daily-summary form: it sets Cantidad and Errores while Error stays empty, and a
    /// null array passed here replaces the empty default.
    /// </summary>
    public TiendaPedidoErroresBd(int id, DateTime fecha, int cantidad, string[] errores)
    {
        Id = id;
        Fecha = fecha;
        Cantidad = cantidad;
        Errores = errores;
    }

    public int Id { get; set; }
    public DateTime Fecha { get; set; }
    public string Error { get; set; } = string.Empty;
    /// <summary>
    /// Neither constructor sets Ctacte, so it stays null until assigned.
    /// </summary>
    public int? Ctacte { get; set; }
    public int Cantidad { get; set; }
    public string[] Errores { get; set; } = [];
    /// <summary>
    /// Neither constructor sets any of these nullable strings, so each stays null until assigned.
    /// </summary>
    public string? Alias { get; set; }
    public string? Sitio { get; set; }
    public string? Banco { get; set; }
    public string? NumeroCta { get; set; }
    public string? NombreCta { get; set; }
    public string? Personal { get; set; }
    public string? Pendiente { get; set; }
    public string? Email { get; set; }
    public string? Contacto { get; set; }
    public string? Instalacion { get; set; }
    public string? Materia { get; set; }
    public string? Origen { get; set; }
    public string? Cotdef { get; set; }
    public string? Cotiz { get; set; }
    public string? Natlig { get; set; }
    public string? Natsab { get; set; }
    public string? Obs { get; set; }
    public string? Xcot { get; set; }
    public string? Pass { get; set; }
    public string? Casos { get; set; }
    public string? Referencia { get; set; }
    public string? Empresa { get; set; }
    public string? Personal2 { get; set; }
    public string? Renglones { get; set; }
    public string? Casos2 { get; set; }
    public string? Obs2 { get; set; }
    public string? Xcot2 { get; set; }
    public string? Cond1 { get; set; }
    public string? Cond2 { get; set; }
    public string? Contacto2 { get; set; }
    public string? Email2 { get; set; }
    public string? Nombre2 { get; set; }
    public string? Renov { get; set; }
    public string? InstalM { get; set; }
    public string? InstalO { get; set; }
    public string? ZuckerMailno { get; set; }
    public string? VezPvu2 { get; set; }
}
