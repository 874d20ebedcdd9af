using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

namespace SabioAPI.RalbeTia.Tools;

// =============================================================
// Lo que comparten el agente de comprobantes y la pantalla común
// del proyecto de clientes (SabioAgenteComprobantes). Una sola
// copia: nacieron duplicadas y ya se habían empezado a separar,
// con el riesgo debajo de ser interpretadas distinto por cada uno.
// =============================================================
public static class ComprobantesAgente
{
    // Tope de filas que el agente mira y le muestra al modelo.
    public const int PageSizeMaximo = 50;

    /// <summary>
    /// Amounts are formatted with this culture regardless of the server's culture, so a total of
    /// 1234.5 always reads "1.234,50" (dot groups thousands, comma for decimals).
    /// </summary>
    public static readonly System.Globalization.CultureInfo Cultura =
        System.Globalization.CultureInfo.GetCultureInfo("es-AR");

    // El único usecase que ESTE agente sabe leer con libertad
    // (sus filtros CHECK). La forma es la que reconoce
    // QuataTia.Comprobantes.ComprobantesUseCases: esa fuente
    // manda, los arrays de arriba son espejo de ella.
    public static readonly string[] FormulsConsulta =
        ["ConsultaComprobantes", "frmConsultaCom", "FrmConsultaCom"];

    // Los usecases declarativos de la misma grilla genérica. Se le
    // delegan a la pantalla común de ese proyecto: acá solo se
    // abren, sin turno y sin filtrar.
    public static readonly string[] CodigosConsultaGenerica =
        ["CONSCOMVEN", "CONSCOMCOM", "CONSCOMSTK"];

    /// <summary>
    /// The input is trimmed and compared case-insensitively, so " frmconsultacom " matches. A null,
    /// empty or blank value is never a search screen.
    /// </summary>
    public static bool EsPantallaDeConsulta(string formul) =>
        !string.IsNullOrWhiteSpace(formul)
        && FormulsConsulta.Any(f => string.Equals(f, formul.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Same rule as EsPantallaDeConsulta, but it accepts null. These codes are only opened, never
    /// filtered here.
    /// </summary>
    public static bool EsConsultaGenerica(string? codigo) =>
        !string.IsNullOrWhiteSpace(codigo)
        && CodigosConsultaGenerica.Any(c => string.Equals(c, codigo.Trim(), StringComparison.OrdinalIgnoreCase));

    // ---- valores de los CHECK del modo búsqueda -------------------

    private static readonly Dictionary<string, short> Saldos = new(StringComparer.OrdinalIgnoreCase)
    {
        ["todos"]         = 0,
        ["con_saldo"]     = 1,
        ["sin_saldo"]     = 2,
        ["solo_anulados"] = 3,
        ["no_anulados"]   = 4,
    };

    private static readonly Dictionary<string, short> Aplicaciones = new(StringComparer.OrdinalIgnoreCase)
    {
        ["todos"]          = 0,
        ["no_aplicados"]   = 1,
        ["aplicados"]      = 2,
        ["parcial"]        = 3,
    };

    private static readonly Dictionary<string, short> Registracion = new(StringComparer.OrdinalIgnoreCase)
    {
        ["todos"]        = 0,
        ["reales"]       = 1,
        ["presupuestos"] = 2,
    };

    private static readonly Dictionary<string, short> Cae = new(StringComparer.OrdinalIgnoreCase)
    {
        ["todos"]   = 0,
        ["con_cae"] = 1,
        ["sin_cae"] = 2,
    };

    private static readonly Dictionary<string, short> Tablas = new(StringComparer.OrdinalIgnoreCase)
    {
        ["todos"]        = 0,
        ["contables"]    = 1,
        ["no_contables"] = 2,
    };

    private static readonly Dictionary<string, short> TipoFecha = new(StringComparer.OrdinalIgnoreCase)
    {
        ["emision"]     = 0,
        ["vencimiento"] = 1,
    };

    // Cada uno devuelve null si el valor no es uno conocido. Nunca
    // inventa un default: el sentido por defecto NO es neutro. El
    // agente lo dice antes de correr, y si no alcanza con los valores
    // con nombre, el sistema pregunta o muestra el popup del campo.
    public static short? LeerSaldos(string? valor) => Buscar(Saldos, valor);
    public static short? LeerAplicaciones(string? valor) => Buscar(Aplicaciones, valor);
    public static short? LeerRegistracion(string? valor) => Buscar(Registracion, valor);
    public static short? LeerCae(string? valor) => Buscar(Cae, valor);
    public static short? LeerTablas(string? valor) => Buscar(Tablas, valor);
    public static short? LeerTipoFecha(string? valor) => Buscar(TipoFecha, valor);

    /// <summary>
    /// Keys are matched after trimming and ignoring case, so " Con_Saldo " gives 1. Blank or
    /// unknown text gives null, never 0.
    /// </summary>
    private static short? Buscar(Dictionary<string, short> mapa, string? valor) =>
        string.IsNullOrWhiteSpace(valor) || !mapa.TryGetValue(valor.Trim(), out var v) ? null : v;

    public static string ValoresSaldos => string.Join(" | ", Saldos.Keys);
    public static string ValoresAplicaciones => string.Join(" | ", Aplicaciones.Keys);
    public static string ValoresRegistracion => string.Join(" | ", Registracion.Keys);

    // Separa el número de un comprobante venga como venga: con dos
    // guiones o sin ninguno, con puntos o con espacios a los lados
    // — como escribe la gente.
    //
    // Solo se toca cuando ES un número. `Cliente::query` busca por
    // apellido, y un texto le sale mal a toda pregunta: "20-34567890-3"
    // devolvía filas porque entre otras cosas tiene guiones, y así el
    // agente seguía y buscaba clientes cuando lo que pidieron era un
    // comprobante. Un texto corrido hasta coincidir con una persona
    // viene respondido de a montones en cada pregunta: no es un cliente.
    public static string NormalizarNumero(string numero)
    {
        // Null and blank values come back untouched, so a caller can still tell "no number" apart
        // from an empty result.
        if (string.IsNullOrWhiteSpace(numero)) return numero;
        var n = numero.Trim();
        // Any other character (a letter, a slash) means it is not a number, and the trimmed text
        // is returned as it is.
        if (!n.All(c => char.IsDigit(c) || c is ' ' or '-' or '.')) return n;
        // Spaces and dots are removed but hyphens are kept, so " 0001.-00001234 " becomes
        // "0001-00001234".
        return new string(n.Where(c => c != ' ' && c != '.').ToArray());
    }

    // ---- el link a la pantalla ------------------------------------
    //
    // Llega el DTO de filtros, no la respuesta: es el criterio que
    // armó la base (COMF.NombreCompleto), y el cliente NO lo rehace
    // — compararía con Nombre o con NombreFantasia y no encontraría
    // el comprobante.
    public static string? ArmarLink(string codigoUseCase, ConsultaComprobantesFiltrosDTO f)
    {
        // Without a usecase there is no route to open, so the caller gets null instead of a broken
        // link.
        if (string.IsNullOrWhiteSpace(codigoUseCase)) return null;

        var partes = new List<string>();
        void Agregar(string clave, string? valor)
        {
            // Blank values add no parameter. Every value is percent-escaped, so "&" or "=" in a
            // search text cannot split the query string.
            if (!string.IsNullOrWhiteSpace(valor)) partes.Add(clave + "=" + Uri.EscapeDataString(valor));
        }

        // Dates use ISO format with no time part and no culture, so the link reads the same
        // whatever the server locale.
        if (f.FechaDesde.HasValue) Agregar("fd", f.FechaDesde.Value.ToString("yyyy-MM-dd"));
        if (f.FechaHasta.HasValue) Agregar("fh", f.FechaHasta.Value.ToString("yyyy-MM-dd"));
        // Zero and null ids are treated as "no filter" and never sent. A real filter whose value
        // is 0 cannot travel in this link.
        if (f.TipoFecha > 0)       Agregar("tipofecha", f.TipoFecha.ToString());
        if (f.TipoCom is > 0)      Agregar("tipo", f.TipoCom.Value.ToString());

        Agregar("compro", f.Compro);
        Agregar("compros", f.Compros);

        if (f.TablaGrupo > 0)      Agregar("tablas", f.TablaGrupo.ToString());
        if (f.Saldos > 0)          Agregar("saldos", f.Saldos.ToString());
        if (f.Aplicaciones > 0)    Agregar("aplic", f.Aplicaciones.ToString());

        if (f.Cuenta is > 0)       Agregar("cta", f.Cuenta.Value.ToString());
        if (f.Vendedor is > 0)     Agregar("vend", f.Vendedor.Value.ToString());
        if (f.Sucursal is > 0)     Agregar("suc", f.Sucursal.Value.ToString());
        if (f.Moneda is > 0)       Agregar("mon", f.Moneda.Value.ToString());
        if (f.Estado is > 0)       Agregar("est", f.Estado.Value.ToString());
        if (f.UnidadNegocio is > 0) Agregar("un", f.UnidadNegocio.Value.ToString());
        if (f.CentroCosto is > 0)  Agregar("cencos", f.CentroCosto.Value.ToString());
        if (f.FormaPago is > 0)    Agregar("forpag", f.FormaPago.Value.ToString());

        if (f.Registracion > 0)    Agregar("reg", f.Registracion.ToString());
        if (f.FiltroCae > 0)       Agregar("cae", f.FiltroCae.ToString());

        Agregar("letra", f.Letra);
        Agregar("boca", f.Boca);
        Agregar("nro", f.Numero);
        Agregar("art", f.Articulo);
        Agregar("obs", f.Obsolmedorn);
        if (f.NumAsiento is > 0)   Agregar("asiento", f.NumAsiento.Value.ToString());
        Agregar("q", f.SearchText);

        // Se abre con lo que se buscó, no con los totales de la última
        // página cargada (esa baja cuando cambia la cantidad por página,
        // y ahí pasaba: "hay 427 facturas" traía 394 y el botón miraba
        // los 394).
        partes.Add("abrir=1");
        // The code is escaped as a path segment. "abrir=1" is always the last parameter, so the
        // query is never empty.
        return "/usecase/" + Uri.EscapeDataString(codigoUseCase) + "?" + string.Join("&", partes);
    }

    public static string Monto(decimal v) => v.ToString("N2", Cultura);

    public static void EscribirFila(System.Text.StringBuilder sb, ConsultaComprobantesItemDTO i)
    {
        // The date is not given a culture here. Amounts go through Monto so every row uses the
        // same es-AR format.
        sb.Append("- ").Append(i.Fecha.ToString("dd/MM/yyyy")).Append(' ')
          .Append(i.Compro).Append(' ').Append(i.Nrocom)
          .Append(" · ").Append(i.Nombre)
          .Append(" · ").Append(Monto(i.TotalConSigno));
        // A zero balance is left out to keep settled rows short. Signed values keep credit notes
        // negative.
        if (i.SaldoConSigno != 0) sb.Append(" · saldo ").Append(Monto(i.SaldoConSigno));
        if (i.Anulado) sb.Append(" · ANULADO");
        if (!string.IsNullOrWhiteSpace(i.Estado)) sb.Append(" · ").Append(i.Estado);
        // The ledger entry and table are always written, even when empty, so every row ends with
        // the same fields in the same order.
        sb.Append(" · asient=").Append(i.Asient).Append(' ').Append(i.Tabla);
        sb.Append('\n');
    }

    // El bloque que lleva a la pantalla. Una sola función para que todos
    // los agentes escriban el mismo formato: el cliente lo reconoce por
    // eso, y si cada uno tiene el suyo acabamos con tres dialectos que el
    // cliente no entiende y el botón no aparece.
    public static string? BloqueVisual(string? codigoUseCase, string? titulo, IEnumerable<string>? camino, string? query)
    {
        if (string.IsNullOrWhiteSpace(codigoUseCase)) return null;
        var sb = new System.Text.StringBuilder();
        // Every value goes through the JSON serializer, so quotes or line breaks in the title
        // cannot break the block. A null title uses the fallback text.
        sb.Append("```sabio-view\n{\"type\":\"screen\",\"title\":")
          .Append(System.Text.Json.JsonSerializer.Serialize(titulo ?? "Ver en el sistema"));
        // Blank path steps are dropped, and "path" is left out entirely when none remain.
        var rutas = (camino ?? [])
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .ToList();
        if (rutas.Count > 0)
            sb.Append(",\"path\":").Append(System.Text.Json.JsonSerializer.Serialize(rutas));
        sb.Append(",\"useCase\":").Append(System.Text.Json.JsonSerializer.Serialize(codigoUseCase));
        if (!string.IsNullOrWhiteSpace(query))
            sb.Append(",\"query\":").Append(System.Text.Json.JsonSerializer.Serialize(query));
        sb.Append("}\n```");
        return sb.ToString();
    }
}
