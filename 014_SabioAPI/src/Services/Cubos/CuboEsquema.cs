/*
 * Builds a pivot-cube schema from a loaded data set's columns and optional per-column settings,
 * answers lookups against that schema, and builds grouping levels from the column data when they
 * are first asked for. Desde reads the columns once. Numeric columns become measure fields with
 * several aggregate measures. Date columns become a field with a year-to-weekday hierarchy plus
 * one field per level, whose ids join the column and level with '|'. Other columns become grouping
 * fields with a distinct-count measure. The lookup methods resolve requested measures, including
 * formula measures, against the stored fields, formats and former-name aliases. Nivel turns a
 * field or level id into per-row codes, labels and sort ranks, reusing what the data already
 * holds.
 */
using System.Globalization;
using QuataTia.DTOs.Cubos;

namespace SabioAPI.Services.Cubos;

internal sealed class CuboEsquema
{
    public const string NivelAnio = "Anio";
    public const string NivelTrimestre = "Trimestre";
    public const string NivelMes = "Mes";
    public const string NivelSemana = "Semana";
    public const string NivelDia = "Dia";
    public const string NivelFecha = "Fecha";
    public const char Separador = '|';

    /// <summary>
    /// The five levels listed in a date field's Niveles, coarsest first; the Fecha level exists as
    /// its own field but is not part of this list.
    /// </summary>
    private static readonly string[] NivelesJerarquia = [NivelAnio, NivelTrimestre, NivelMes, NivelSemana, NivelDia];
    private static readonly CultureInfo Ar = CultureInfo.GetCultureInfo("es-AR");
    private static readonly string[] Meses = ["Enero", "Febrero", "Marzo", "Abril", "Mayo", "Junio", "Julio", "Agosto", "Septiembre", "Octubre", "Noviembre", "Diciembre"];
    private static readonly string[] DiasSemana = ["Lunes", "Martes", "Miércoles", "Jueves", "Viernes", "Sábado", "Domingo"];
    /// <summary>
    /// The quoted " %" is literal text, so the value is not multiplied by 100: 12.5 shows as "12.5
    /// %" with the current culture's separators.
    /// </summary>
    public const string FormatoPorcentajeValor = "#,##0.0' %'";

    private readonly Dictionary<string, CuboCampoDTO> _campos;
    private readonly Dictionary<string, string> _nombresNivel;
    /// <summary>
    /// Keyed by raw column name, this holds the display name and .NET format string that
    /// ResolverBase reuses when it rebuilds a measure.
    /// </summary>
    private readonly Dictionary<string, (string Mostrar, string Formato)> _columnas;
    /// <summary>
    /// Maps texts such as "Suma oldName" to a measure, so a formula or a lookup can still find a
    /// measure by a column's former names.
    /// </summary>
    private readonly Dictionary<string, CuboMedidaDTO> _alias;
    /// <summary>
    /// Column and aggregate chosen from the settings for the opening layout; null when no numeric
    /// column asked for a usable aggregate.
    /// </summary>
    private readonly (string Campo, PivotAgregado Agregado)? _medidaInicial;

    public CuboEsquemaDTO Dto { get; }
    public IReadOnlyList<CuboColumnaConfigDTO> Config { get; }

    private CuboEsquema(CuboEsquemaDTO dto, IReadOnlyList<CuboColumnaConfigDTO> config,
        Dictionary<string, (string, string)> columnas, Dictionary<string, CuboMedidaDTO> alias,
        (string, PivotAgregado)? medidaInicial)
    {
        Dto = dto;
        Config = config;
        _columnas = columnas;
        _alias = alias;
        _medidaInicial = medidaInicial;
        // Both maps are keyed by field id, ignoring case; ToDictionary throws if two fields share
        // an id under that comparison.
        _campos = dto.Campos.ToDictionary(c => c.Id, StringComparer.OrdinalIgnoreCase);
        _nombresNivel = dto.Campos.ToDictionary(c => c.Id, c => c.Nombre, StringComparer.OrdinalIgnoreCase);
    }

    public static CuboEsquema Desde(CuboDatos datos, IReadOnlyList<CuboColumnaConfigDTO>? config = null)
    {
        var dto = new CuboEsquemaDTO();
        // Settings are keyed by trimmed column name, ignoring case; when a name appears more than
        // once, the first entry wins.
        var cfg = (config ?? [])
            .Where(c => !string.IsNullOrWhiteSpace(c.Columna))
            .GroupBy(c => c.Columna.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var columnas = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);
        var anteriores = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        (string Campo, PivotAgregado Agregado)? medidaInicial = null;

        // Con varias columnas de fecha los niveles llevan entre paréntesis el nombre de cada una;
        // con una sola, los niveles van sin más.
        int fechas = datos.Columnas.Count(c => c.Tipo == CuboTipoColumna.Fecha
            && (!cfg.TryGetValue(c.Nombre, out var sinFecha) || sinFecha.Rol != CuboRolColumna.Ignorar));
        bool conteo = false;

        foreach (var col in datos.Columnas)
        {
            cfg.TryGetValue(col.Nombre, out var c);
            if (c?.Rol == CuboRolColumna.Ignorar) continue;

            // A configured name replaces both the field title and the display name used in measure
            // names; without one, the title only turns underscores into spaces.
            string? nombreA = string.IsNullOrWhiteSpace(c?.Nombre) ? null : c!.Nombre.Trim();
            string titulo = nombreA ?? NombreLindo(col.Nombre), mostrar = nombreA ?? col.Nombre;
            string? desc = string.IsNullOrWhiteSpace(c?.Descripcion) ? null : c!.Descripcion!.Trim();
            string? formato = FormatoDe(c?.Formato);
            columnas[col.Nombre] = (mostrar, formato!);

            // Los nombres anteriores de la columna, con el original delante; el nombre que se muestra no va.
            anteriores[col.Nombre] = new[] { col.Nombre }.Concat(c?.Anteriores ?? [])
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Select(n => n.Trim())
                .Where(n => !n.Equals(mostrar, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            switch (col.Tipo)
            {
                // A numeric column with the key role falls through to the default branch and
                // becomes a Concepto field with only a distinct-count measure.
                case CuboTipoColumna.Numero when c?.Rol != CuboRolColumna.Clave:
                    dto.Medidas.Add(Medida(col.Nombre, PivotAgregado.Sum, $"Suma {mostrar}", formato));
                    dto.Medidas.Add(Medida(col.Nombre, PivotAgregado.Max, $"Max. {mostrar}", formato));
                    dto.Medidas.Add(Medida(col.Nombre, PivotAgregado.Min, $"Min. {mostrar}", formato));
                    dto.Medidas.Add(Medida(col.Nombre, PivotAgregado.Average, $"Prom. {mostrar}", formato));
                    // The record-count measure is added once, right after the first numeric
                    // column's average, so it sits among that column's measures.
                    if (!conteo)
                    {
                        dto.Medidas.Add(Medida(string.Empty, PivotAgregado.Count, "Cantidad Registros", "N2"));
                        conteo = true;
                    }
                    dto.Medidas.Add(Medida(col.Nombre, PivotAgregado.Median, $"Media {mostrar}", formato));
                    dto.Campos.Add(Campo(col.Nombre, titulo, CuboTipoCampo.Medida, col.Nombre, desc));
                    // Only the first numeric column with a qualifying aggregate sets the opening
                    // measure; the range test follows the declaration order of PivotAgregado.
                    if (medidaInicial is null
                        && c?.Agregado is { } a
                        && (a == PivotAgregado.Sum || a is >= PivotAgregado.Min and <= PivotAgregado.Median))
                        medidaInicial = (col.Nombre, a);
                    break;

                case CuboTipoColumna.Fecha:
                    // With two date columns titled "Alta" and "Baja", the year field of the first
                    // is named "Año (Alta)"; with one date column it is just "Año".
                    string tag = fechas > 1 ? $" ({titulo})" : string.Empty;
                    dto.Campos.Add(new CuboCampoDTO
                    {
                        Id = col.Nombre, Nombre = titulo, Tipo = CuboTipoCampo.Fecha, Columna = col.Nombre,
                        Niveles = [.. NivelesJerarquia.Select(n => IdNivel(col.Nombre, n))],
                        Descripcion = desc,
                    });
                    // Each level field has an id such as "col|Anio" and names itself as its only
                    // level, so it can also be grouped on directly.
                    dto.Campos.Add(Campo(IdNivel(col.Nombre, NivelAnio), $"Año{tag}", CuboTipoCampo.NivelFecha, col.Nombre));
                    dto.Campos.Add(Campo(IdNivel(col.Nombre, NivelTrimestre), $"{NivelTrimestre}{tag}", CuboTipoCampo.NivelFecha, col.Nombre));
                    dto.Campos.Add(Campo(IdNivel(col.Nombre, NivelMes), $"{NivelMes}{tag}", CuboTipoCampo.NivelFecha, col.Nombre));
                    dto.Campos.Add(Campo(IdNivel(col.Nombre, NivelSemana), $"{NivelSemana}{tag}", CuboTipoCampo.NivelFecha, col.Nombre));
                    dto.Campos.Add(Campo(IdNivel(col.Nombre, NivelDia), $"Día de la semana{tag}", CuboTipoCampo.NivelFecha, col.Nombre));
                    dto.Campos.Add(Campo(IdNivel(col.Nombre, NivelFecha), $"Día{tag}", CuboTipoCampo.NivelFecha, col.Nombre));
                    break;

                default:
                    var tipoCampo = col.Tipo is CuboTipoColumna.Texto or CuboTipoColumna.Boolean
                        ? CuboTipoCampo.Dimension
                        : CuboTipoCampo.Concepto;
                    dto.Campos.Add(Campo(col.Nombre, titulo, tipoCampo, col.Nombre, desc));
                    dto.Medidas.Add(Medida(col.Nombre, PivotAgregado.CountDisticts, $"Cantidad {mostrar}", "N2"));
                    break;
            }
        }

        // With no numeric column the count measure goes first, so every schema holds exactly one
        // Count measure, which LayoutInicial relies on.
        if (!conteo)
            dto.Medidas.Insert(0, Medida(string.Empty, PivotAgregado.Count, "Cantidad Registros", "N2"));

        var alias = new Dictionary<string, CuboMedidaDTO>(StringComparer.OrdinalIgnoreCase);
        // Example: column "imp_total" shown as "Importe" gets aliases "Suma imp_total", "Max.
        // imp_total" and so on; TryAdd keeps the first measure when two aliases collide.
        foreach (var m in dto.Medidas.Where(m => m.Agregado != PivotAgregado.Count))
            foreach (var plazo in anteriores.GetValueOrDefault(m.Campo) ?? [])
                alias.TryAdd($"{Prefijo(m.Agregado)} {plazo}", m);

        return new CuboEsquema(dto, config: config!, columnas, alias, medidaInicial);
    }

    /// <summary>
    /// Settings without a format, or with an unlisted one, get two decimals.
    /// </summary>
    public static string FormatoDe(CuboFormatoColumna? f) => f switch
    {
        CuboFormatoColumna.Entero => "N0",
        CuboFormatoColumna.Moneda => "C2",
        CuboFormatoColumna.Porcentaje => FormatoPorcentajeValor,
        _ => "N2",
    };

    /// <summary>
    /// These prefixes must match the ones Desde writes into measure names, because alias keys are
    /// built from them.
    /// </summary>
    private static string Prefijo(PivotAgregado a) => a switch
    {
        PivotAgregado.Sum => "Suma",
        PivotAgregado.Max => "Max.",
        PivotAgregado.Min => "Min.",
        PivotAgregado.Average => "Prom.",
        PivotAgregado.Median => "Media",
        PivotAgregado.CountDisticts => "Cantidad",
        _ => string.Empty,
    };

    /// <summary>
    /// Example: IdNivel("Fecha", NivelMes) gives "Fecha|Mes"; Materializar splits at the first
    /// separator to reverse this.
    /// </summary>
    public static string IdNivel(string columna, string nivel) => columna + Separador + nivel;

    // ─── interrogar ───

    public bool Existe(string id) => _campos.ContainsKey(id);
    /// <summary>
    /// The lookup ignores case; Canonico returns the id exactly as it is stored.
    /// </summary>
    public CuboCampoDTO? Campo(string id) => _campos.GetValueOrDefault(id);
    public string? Canonico(string id) => _campos.TryGetValue(id, out var c) ? c.Id : null;

    /// <summary>
    /// A date field expands to its five hierarchy levels; any other id, including an unknown one,
    /// comes back alone.
    /// </summary>
    public IReadOnlyList<string> NivelesDe(string campo)
        => _campos.TryGetValue(campo, out var c) && c.Tipo == CuboTipoCampo.Fecha ? c.Niveles : [campo];

    /// <summary>
    /// Falls back to the id itself when no field has that id.
    /// </summary>
    public string NombreNivel(string nivel) => _nombresNivel.GetValueOrDefault(nivel, nivel);

    // Un campo que puede ir en filas, columnas o filtros: todo lo que no es una medida.
    public bool EsCampoAgrupador(string id) => Campo(id) is not { Tipo: CuboTipoCampo.Medida };

    /// <summary>
    /// The list is shared with Dto, so changes made through Dto show up here.
    /// </summary>
    public IReadOnlyList<CuboMedidaDTO> Medidas => Dto.Medidas;

    public CuboMedidaDTO? Resolver(PivotMedidaDTO m)
        => Resolver(m, out _);

    /// <summary>
    /// Resuelve una medida (columna cruda o calculada) y, si la calculada no se puede, dice por qué.
    /// </summary>
    public CuboMedidaDTO? Resolver(PivotMedidaDTO m, out string? error)
    {
        error = null;
        // Both branches build a new measure object, so the name and format changes below do not
        // touch the schema's own measures.
        var resuelta = m.Agregado == PivotAgregado.StoredFormula
            ? ResolverCalculada(m, out error)
            : ResolverBase(m);
        if (resuelta is null) return null;

        // An out-of-range display mode is treated as the plain value, not rejected.
        var como = Enum.IsDefined(m.MostrarComo) ? m.MostrarComo : PivotMostrarComo.Default;
        resuelta.MostrarComo = como;
        if (como == PivotMostrarComo.Default) return resuelta;

        resuelta.Nombre += " · " + PivotMostrarComoTextos.Nombre(como);
        // Differences, running totals and moving sums or averages keep the value's own format,
        // ranks are whole numbers, and every other mode is shown as a percentage.
        resuelta.Formato = como switch
        {
            PivotMostrarComo.DifferenceOf or PivotMostrarComo.RunningTotal
                or PivotMostrarComo.MovingAverage or PivotMostrarComo.MovingSum => resuelta.Formato,
            PivotMostrarComo.RankComp => "N0",
            _ => "P1",
        };
        return resuelta;
    }

    /// <summary>
    /// Exact display names are checked before aliases, so a current name always beats a former name
    /// with the same text; the comparison ignores case and surrounding spaces.
    /// </summary>
    public CuboMedidaDTO? MedidaPorNombre(string nombre)
        => Dto.Medidas.FirstOrDefault(x => string.Equals(x.Nombre, nombre.Trim(), StringComparison.OrdinalIgnoreCase))
           ?? _alias.GetValueOrDefault(nombre.Trim());

    private CuboMedidaDTO? ResolverCalculada(PivotMedidaDTO m, out string? error)
    {
        var nombre = string.IsNullOrWhiteSpace(m.Titulo) ? "Medida calculada" : m.Titulo.Trim();
        // A parse failure reports the parser's message, prefixed with the measure's title or a
        // default title when none was given.
        if (!CuboFormula.TryParse(m.Formula, out var formula, out var mal))
        {
            error = $"\"{nombre}\": {mal}";
            return null;
        }

        // Only the first missing reference is reported, even when several are missing.
        var falta = formula.Referencias.FirstOrDefault(r => MedidaPorNombre(r) is null);
        if (falta is not null)
        {
            error = $"\"{nombre}\": no existe la medida [{falta}] en este cubo.";
            return null;
        }

        error = null;
        return new CuboMedidaDTO
        {
            Campo = string.Empty, Agregado = PivotAgregado.StoredFormula,
            Formula = m.Formula.Trim(), Titulo = nombre, FormatoValor = m.FormatoValor,
            Nombre = nombre,
            Formato = m.FormatoValor switch { PivotFormatoValor.Entero => "N0", PivotFormatoValor.Porcentaje => "P1", _ => "N2" },
        };
    }

    private CuboMedidaDTO? ResolverBase(PivotMedidaDTO m)
    {
        // Count needs no field, so it resolves even when m.Campo is empty or unknown.
        if (m.Agregado == PivotAgregado.Count)
            return Medida(string.Empty, PivotAgregado.Count, "Cantidad Registros", "N2");

        if (!_campos.TryGetValue(m.Campo, out var campo)) return null;
        var columna = campo.Columna;
        // A field with no stored column entry falls back to the raw column name and two decimals.
        var (mostrar, formato) = _columnas.GetValueOrDefault(columna, (columna, "N2"));
        bool medida = campo.Tipo == CuboTipoCampo.Medida;

        // Distinct counts are allowed on grouping and measure fields, but not on date fields or
        // date levels; the other aggregates need a numeric measure field. Any other pairing yields
        // null.
        return m.Agregado switch
        {
            PivotAgregado.CountDisticts when campo.Tipo is CuboTipoCampo.Concepto or CuboTipoCampo.Dimension or CuboTipoCampo.Medida
                => Medida(campo.Id, m.Agregado, $"Cantidad {mostrar}", "N2"),
            PivotAgregado.Sum or PivotAgregado.Min or PivotAgregado.Max or PivotAgregado.Average or PivotAgregado.Median
                when medida => Medida(columna, m.Agregado, $"{Prefijo(m.Agregado)} {mostrar}", formato),
            _ => null,
        };
    }

    /// <summary>
    /// El primer tablero: el primer concepto por filas, la primera fecha por columnas y
    /// la medida inicial encima (si no, la primera suma o la cantidad de registros).
    /// </summary>
    public PivotLayoutDTO LayoutInicial()
    {
        var layout = new PivotLayoutDTO();
        // Dimension and Concepto fields both qualify for rows, and the first one in field order is
        // used.
        var fila = Dto.Campos.FirstOrDefault(c => c.Tipo is CuboTipoCampo.Concepto or CuboTipoCampo.Dimension);
        var colFecha = Dto.Campos.FirstOrDefault(c => c.Tipo == CuboTipoCampo.Fecha);
        if (fila is not null) layout.Filas.Add(fila.Id);
        if (colFecha is not null) layout.Columnas.Add(colFecha.Id);
        // If the configured measure is not found, the first sum is used, then the record count.
        // First cannot throw because Desde always adds a Count measure.
        var inicial = _medidaInicial is (var campo, var agregado)
            ? Dto.Medidas.FirstOrDefault(m => m.Campo == campo && m.Agregado == agregado)
            : null;
        inicial ??= Dto.Medidas.FirstOrDefault(m => m.Agregado == PivotAgregado.Sum)
            ?? Dto.Medidas.First(m => m.Agregado == PivotAgregado.Count);
        layout.Medidas.Add(new PivotMedidaDTO { Campo = inicial.Campo, Agregado = inicial.Agregado });
        return layout;
    }

    // ─── materializar ───

    public CuboNivel Nivel(CuboDatos datos, string nivelId)
        => datos.Niveles.GetOrAdd(nivelId, id => Materializar(datos, id));

    /// <summary>
    /// An id with the separator after its first character is read as a date level; a whole date
    /// column falls back to the day-by-day Fecha level.
    /// </summary>
    private CuboNivel Materializar(CuboDatos datos, string id)
    {
        int sep = id.IndexOf(Separador);
        if (sep > 0)
            return NivelDeFecha(id, datos.Columna(id[..sep]) as CuboColumnaFecha
                ?? throw new InvalidOperationException($"El nivel {id} no es de una fecha."),
                id[(sep + 1)..]);

        return datos.Columna(id) switch
        {
            CuboColumnaDimension d => NivelDimension(id, d),
            CuboColumnaNumero n => NivelNumero(id, n),
            CuboColumnaFecha f => NivelDeFecha(IdNivel(f.Nombre, NivelFecha), f, NivelFecha),
            _ => throw new InvalidOperationException($"El campo {id} no existe en el cubo."),
        };
    }

    private static CuboNivel NivelDimension(string id, CuboColumnaDimension d)
    {
        // Codes and labels come straight from the column. Only the sort order is computed: by
        // integer value when the column has one, otherwise by label under es-AR rules, ignoring
        // case.
        var ord = Enumerable.Range(0, d.Etiquetas.Length).ToArray();
        var valores = d.ValoresEnteros;
        if (valores is not null)
            Array.Sort(ord, (a, b) => valores[a].CompareTo(valores[b]));
        else
            Array.Sort(ord, (a, b) => Ar.CompareInfo.Compare(d.Etiquetas[a], d.Etiquetas[b], CompareOptions.IgnoreCase));

        return new CuboNivel { Id = id, Codigos = d.Codigos, Etiquetas = d.Etiquetas, Orden = Rangos(ord) };
    }

    /// <summary>
    /// Cada número es un punto de la escala: se agrupa por valor, no en rangos "a 10".
    /// </summary>
    private static CuboNivel NivelNumero(string id, CuboColumnaNumero n)
    {
        // Values get codes in order of first appearance. Dictionary equality treats every NaN as
        // equal, so all missing values share a single code.
        var pos = new Dictionary<double, int>();
        var valores = new List<double>();
        var codigos = new int[n.Valores.Length];
        for (int i = 0; i < codigos.Length; i++)
        {
            double v = n.Valores[i];
            if (!pos.TryGetValue(v, out int k)) { pos[v] = k = valores.Count; valores.Add(v); }
            codigos[i] = k;
        }

        // Labels use es-AR separators with up to two decimals, so 1234.5 shows as "1.234,5".
        var etiquetas = valores.Select(v => double.IsNaN(v) ? "(Sin dato)" : v.ToString("#,0.##", Ar)).ToArray();
        var ord = Enumerable.Range(0, valores.Count).ToArray();
        Array.Sort(ord, (a, b) => ValorOrden(valores[a]).CompareTo(ValorOrden(valores[b])));

        return new CuboNivel { Id = id, Codigos = codigos, Etiquetas = etiquetas, Orden = Rangos(ord) };
    }

    /// <summary>
    /// El código de un día bajo un nivel. El día de la semana va de lunes (1) a domingo (7);
    /// la semana es la ISO del año.
    /// </summary>
    public static int ClaveFecha(string nivel, DateOnly d) => nivel switch
    {
        NivelAnio => d.Year,
        NivelTrimestre => (d.Month - 1) / 3 + 1,
        NivelMes => d.Month,
        NivelSemana => ISOWeek.GetWeekOfYear(d.ToDateTime(TimeOnly.MinValue)),
        NivelDia => d.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)d.DayOfWeek,
        NivelFecha => d.DayNumber,
        _ => throw new InvalidOperationException($"Nivel de fecha desconocido: {nivel}."),
    };

    /// <summary>
    /// int.MinValue marks a missing date. Month and weekday keys index name arrays from 1, so they
    /// must be 1 to 12 and 1 to 7.
    /// </summary>
    public static string EtiquetaFecha(string nivel, int k) => k == int.MinValue ? "(Sin fecha)" : nivel switch
    {
        NivelAnio => k.ToString(CultureInfo.InvariantCulture),
        NivelTrimestre => $"Trimestre {k}",
        NivelMes => Meses[k - 1],
        NivelSemana => $"Semana {k:00}",
        NivelDia => DiasSemana[k - 1],
        _ => System.DateOnly.FromDayNumber(k).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
    };

    private static CuboNivel NivelDeFecha(string id, CuboColumnaFecha f, string nivel)
    {
        Func<DateOnly, int> clave = d => ClaveFecha(nivel, d);
        Func<int, string> etiqueta = k => EtiquetaFecha(nivel, k);

        var pos = new Dictionary<int, int>();
        var claves = new List<int>();
        var codigos = new int[f.Dias.Length];
        for (int i = 0; i < codigos.Length; i++)
        {
            int dn = f.Dias[i];
            // A negative day number means no date; it gets the int.MinValue key, so all such rows
            // share one code that sorts first.
            int k = dn < 0 ? int.MinValue : clave(System.DateOnly.FromDayNumber(dn));
            if (!pos.TryGetValue(k, out int p)) { pos[k] = p = claves.Count; claves.Add(k); }
            codigos[i] = p;
        }

        // Claves stay on the level alongside the labels, so the numeric key of each code remains
        // available.
        var etiquetas = claves.Select(etiqueta).ToArray();
        var ord = Enumerable.Range(0, claves.Count).ToArray();
        Array.Sort(ord, (a, b) => claves[a].CompareTo(claves[b]));

        return new CuboNivel
        {
            Id = id, Codigos = codigos, Etiquetas = etiquetas, Orden = Rangos(ord),
            Claves = claves.ToArray(), ColumnaFecha = f.Nombre, NivelFecha = nivel,
        };
    }

    /// <summary>
    /// Valor para ordenar: el dato faltante (NaN) va primero.
    /// </summary>
    internal static double ValorOrden(double v) => double.IsNaN(v) ? double.NegativeInfinity : v;

    /// <summary>
    /// Inverts the sorted permutation into a rank per code: sorted [2,0,1] gives ranks [1,2,0], so
    /// code 2 is shown first.
    /// </summary>
    private static int[] Rangos(int[] ordenados)
    {
        var r = new int[ordenados.Length];
        for (int i = 0; i < ordenados.Length; i++) r[ordenados[i]] = i;
        return r;
    }

    private static CuboCampoDTO Campo(string id, string nombre, CuboTipoCampo tipo, string columna, string? descripcion = null)
        => new() { Id = id, Nombre = nombre, Tipo = tipo, Columna = columna, Niveles = [id], Descripcion = descripcion };

    /// <summary>
    /// Count and distinct-count measures always get whole-number format, whatever format is passed.
    /// </summary>
    private static CuboMedidaDTO Medida(string campo, PivotAgregado agregado, string nombre, string formato = "N2")
        => new()
        {
            Campo = campo, Agregado = agregado, Nombre = nombre,
            Formato = agregado is PivotAgregado.Count or PivotAgregado.CountDisticts ? "N0" : formato,
        };

    private static string NombreLindo(string alias)
        => alias.Replace('_', ' ').Trim();
}
