using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.TiendaActividad;

public class TiendaRegistroDTO : ResponseModelDTO
{
    public int Total { get; set; }
    public List<TiendaEventoFilaDTO> Eventos { get; set; } = [];
    /// <summary>
    /// Counts per event type for the current filter, keyed by the TiendaEventoTipo text.
    /// </summary>
    public Dictionary<string, int> PorTipo { get; set; } = [];
}

/// <summary>
/// Ajustes del seguimiento: los meses que se guardan en cada tabla.
/// </summary>
public class TiendaAjustesDTO : ResponseModelDTO
{
    /// <summary>
    /// Default keep times: 13 months of events and 25 months of visits.
    /// </summary>
    public int MesesEventos { get; set; } = 13;
    public int MesesVisitas { get; set; } = 25;
    public string? MensajeRecordatorio { get; set; }
    /// <summary>Registrar también lo que hacen los vendedores.</summary>
    public bool RegistrarVendedores { get; set; } = true;
    /// <summary>Cuentas que no se registran (cuentas de prueba), con el nombre al lado para acordarte de cuál es.</summary>
    public List<int> CuentasExcluidas { get; set; } = [];
    /// <summary>
    /// Runs in parallel with CuentasExcluidas: entry i names account i, so both lists must have the
    /// same length and order.
    /// </summary>
    public List<string> CuentasExcluidasNombres { get; set; } = [];
    /// <summary>IPs que no se registran (las que se usan para probar).</summary>
    public List<string> IpsExcluidas { get; set; } = [];
    /// <summary>Resultado de una depuración: cuántas filas se borraron.</summary>
    public int Eventos { get; set; }
    public int Visitas { get; set; }
    public DateTime? Desde { get; set; }
}

/// <summary>
/// Los filtros de una consulta del registro. Todos son opcionales y se combinan.
/// </summary>
public class TiendaFiltrosDTO
{
    public List<short> Vendedores { get; set; } = [];
    public List<int> Cuentas { get; set; } = [];
    /// <summary>cuenta | vendedor</summary>
    public string? Quien { get; set; }
    public List<string> Dispositivos { get; set; } = [];
    public List<short> Rubros { get; set; } = [];
    public List<short> Subrubros { get; set; } = [];
    public List<int> Marcas { get; set; } = [];
    /// <summary>Códigos de artículo.</summary>
    public List<string> Articulos { get; set; } = [];
    public bool Ofertas { get; set; }
    public bool Liquidacion { get; set; }
    public bool Destacados { get; set; }

    /// <summary>
    /// True when any filter acts on accounts (seller, account, who, device); it tells the query
    /// whether to apply account-side conditions.
    /// </summary>
    public bool HayDeCuentas =>
        Vendedores.Count > 0 || Cuentas.Count > 0 || !string.IsNullOrEmpty(Quien) || Dispositivos.Count > 0;

    public bool HayDeArticulos =>
        Rubros.Count > 0 || Subrubros.Count > 0 || Marcas.Count > 0 || Articulos.Count > 0 ||
        Ofertas || Liquidacion || Destacados;

    /// <summary>
    /// Counts active filters, not values: three sellers add 1, the same as one.
    /// </summary>
    public int Cantidad =>
        (Vendedores.Count > 0 ? 1 : 0) + (Cuentas.Count > 0 ? 1 : 0) + (string.IsNullOrEmpty(Quien) ? 0 : 1) +
        (Dispositivos.Count > 0 ? 1 : 0) + (Rubros.Count > 0 ? 1 : 0) + (Subrubros.Count > 0 ? 1 : 0) +
        (Marcas.Count > 0 ? 1 : 0) + (Articulos.Count > 0 ? 1 : 0) +
        (Ofertas ? 1 : 0) + (Liquidacion ? 1 : 0) + (Destacados ? 1 : 0);

    /// <summary>Los filtros como query string: los artículos van unidos con |, el resto separado por coma.</summary>
    public string Query()
    {
        var partes = new List<string>();
        // Adds nothing for an empty list, so parameters with no values never go into the query.
        void G<T>(string nombre, IEnumerable<T> valores, string separador = ",") where T : notnull
        {
            // Invariant culture keeps numbers free of regional separators.
            var v = string.Join(separador, valores.Select(v => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)));
            if (v.Length > 0)
                partes.Add($"{nombre}={Uri.EscapeDataString(v)}");
        }
        G("vendedores", Vendedores);
        G("cuentas", Cuentas);
        if (!string.IsNullOrEmpty(Quien))
            partes.Add($"quien={Uri.EscapeDataString(Quien)}");
        G("dispositivos", Dispositivos);
        G("rubros", Rubros);
        G("subrubros", Subrubros);
        G("marcas", Marcas);
        // Item codes are joined with | because a code may contain a comma; example: "A1|B,2" is
        // sent as one escaped value.
        G("articulos", Articulos, "|");
        if (Ofertas) partes.Add("ofertas=true");
        if (Liquidacion) partes.Add("liquidacion=true");
        if (Destacados) partes.Add("destacados=true");
        // Starts with & so it can be appended to a URL that already has parameters; returns empty
        // when no filter is set.
        return partes.Count == 0 ? "" : "&" + string.Join("&", partes);
    }
}

/// <summary>Una opción de las listas del registro: el valor que va al filtro y su texto.</summary>
public class TiendaOpcionDTO
{
    /// <summary>
    /// Valor is always text, even for numeric codes, so the screen has to convert it back for the
    /// filter.
    /// </summary>
    public string Valor { get; set; } = "";
    public string Texto { get; set; } = "";
    public string? Detalle { get; set; }
}

/// <summary>Las listas de los filtros que miran la tabla: quiénes hay, no todos los de la base.</summary>
public class TiendaOpcionesDTO : ResponseModelDTO
{
    public List<TiendaOpcionDTO> Vendedores { get; set; } = [];
    public List<TiendaOpcionDTO> Rubros { get; set; } = [];
    public List<TiendaOpcionDTO> Subrubros { get; set; } = [];
    public List<TiendaOpcionDTO> Marcas { get; set; } = [];
}

/// <summary>Las cuentas de la tabla para pedirles el importe de su carrito.</summary>
public class TiendaCarritosImportesRequestDTO
{
    public List<int> Cuentas { get; set; } = [];
}

/// <summary>El importe que dejo una cuenta, o null si no se pudo calcular.</summary>
public class TiendaCarritoImporteDTO
{
    public int Cuenta { get; set; }
    /// <summary>
    /// Null when the amount can't be calculated, which is different from an empty cart at zero.
    /// </summary>
    public decimal? Importe { get; set; }
}

public class TiendaCarritosImportesDTO : ResponseModelDTO
{
    public List<TiendaCarritoImporteDTO> Importes { get; set; } = [];
}
