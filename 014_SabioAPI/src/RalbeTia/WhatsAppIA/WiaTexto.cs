using System.Globalization;
using System.Text.RegularExpressions;

namespace SabioAPI.RalbeTia.WhatsAppIA;

/// <summary>Los textos que el agente le muestra a la IA: montos, stock y precios según la
/// política de la línea.</summary>
public static class WiaTexto
{
    private static readonly CultureInfo Ar = CultureInfo.GetCultureInfo("es-AR");

    /// <summary>
    /// Example: 1234.5 gives "$ 1.234,50" with es-AR grouping and decimal comma.
    /// </summary>
    public static string Plata(decimal monto) => "$ " + monto.ToString("N2", Ar);

    /// <summary>El texto sin los bloques <c>```sabio-*```</c> que arma el portal.</summary>
    public static string SinBloquesDelPortal(string texto)
        => BloqueVista.Replace(texto ?? "", "").Trim();

    /// <summary>
    /// Lazy match so two blocks in one text are removed separately, keeping the text between them.
    /// </summary>
    private static readonly Regex BloqueVista = new(@"```sabio-[a-z]+[\s\S]*?```", RegexOptions.Compiled);

    /// <summary>Cuánto se le muestra al contacto según la política de la línea. Null es NO
    /// decirle nada de stock; con semáforo alcanza con tres niveles, sin semáforo va la
    /// cantidad disponible.</summary>
    public static string? Stock(decimal disponible, WiaTurno turno)
    {
        var modo = turno.Politica.MostrarStock;
        // "nada" or a store that hides stock means saying nothing at all, not "sin stock".
        if (modo == "nada" || TiendaOcultaStock(turno)) return null;

        var tienda = turno.Tienda;
        // "hay" forces traffic-light levels; "tienda" uses them only if the store does.
        var enSemaforo = modo == "hay" || (modo == "tienda" && tienda.Semaforo);

        if (!enSemaforo)
            return disponible > 0
                ? "stock: " + disponible.ToString("0.##", Ar)
                : "sin stock";

        // Thresholds come from the store; below AmarilloDesde counts as no stock even if some
        // units remain.
        if (disponible >= tienda.VerdeDesde) return "hay stock";
        if (disponible >= tienda.AmarilloDesde) return "quedan pocas unidades";
        return "sin stock";
    }

    /// <summary>Si la respuesta no debe llevar la cantidad exacta de stock: la política muestra
    /// sólo si hay o nada, la tienda usa semáforo, o la tienda oculta el stock.</summary>
    public static bool OcultaCantidad(WiaTurno turno)
    {
        var hayONada = turno.Politica.MostrarStock is "hay" or "nada";
        // With "tienda" the store must be set, since it is dereferenced without a null check.
        return hayONada || (turno.Politica.MostrarStock == "tienda" && turno.Tienda!.Semaforo)
            || TiendaOcultaStock(turno);
    }

    /// <summary>Que la tienda pide no mostrar stock, cuando la política de la línea deja
    /// el stock en manos de la tienda.</summary>
    public static bool TiendaOcultaStock(WiaTurno turno)
        => turno.Politica.MostrarStock == "tienda" && turno.Tienda!.OcultaStock;

    /// <summary>El precio de la única lista que muestra el agente, con o sin IVA según la
    /// política. Sin lista o con el precio en cero no se muestra nada.</summary>
    public static string? Precio(Comunes.Models.Stock.Producto p, WiaTurno turno)
    {
        if (turno.Tienda?.Lista is null) return null;
        var sinIva = turno.Politica.MostrarIva == "sin";
        // Only one price list is shown; the policy value "sin" picks the pre-tax price, anything
        // else the price with tax.
        var monto = sinIva ? p.PRECIOSINIVA : p.PRECIOCONIVA;
        if (monto <= 0) return null;
        return Plata(monto) + (sinIva ? " + IVA" : " con IVA");
    }
}
