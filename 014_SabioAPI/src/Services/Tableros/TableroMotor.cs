using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using SabioAPI.Services.Cubos;
using QuataTia.DTOs.Tableros;

namespace SabioAPI.Services.Tableros;

/// <summary>
/// Calcula los visuales de un tablero sobre el cubo de su página: la parte pura, sin base ni red.
///
/// Las medidas se agregan una sola vez leyendo los arreglos del cubo directo, y recién al
/// final las etiquetas se arman por celda.
///
/// Un campo es una <see cref="CuboColumna"/> del cubo. Los filtros, la seguridad, las
/// medidas con nombre del TableroPaginaDTO y el contexto del tablero resuelven la
/// misma columna desde el mismo cubo, así que nunca dicen cosas distintas.
/// </summary>
internal sealed partial class TableroMotor
{
    /// <summary>
    /// Default number of rows a table shows when the visual sets no Top; the table clamps any Top
    /// to 1..MaxFilasTabla.
    /// </summary>
    private const int TopTabla = 100;
    private const int MaxFilasTabla = 1000;
    private const int MaxFilasMatriz = 2000;
    /// <summary>
    /// Series beyond the eight largest are merged into a single «Otros» series.
    /// </summary>
    private const int MaxSeries = 8;
    private const int MaxMiembros = 2000;

    /// <summary>
    /// Codes computed per cube and per key ("FECHA|mes", "IMPORTE|#"); the weak table lets the
    /// cache die with the cube, so codes are never reused across cubes.
    /// </summary>
    private static readonly ConditionalWeakTable<
        CuboDatos, ConcurrentDictionary<string, int[]>> CacheClaves = new();

    private readonly CuboDatos _datos;
    private readonly DateOnly _hoy;
    private readonly Dictionary<string, TableroCampoDTO> _campos;
    private readonly Dictionary<string, TableroMedidaDTO> _medidas;
    private readonly int[] _base;

    public TableroMotor(
        CuboDatos datos,
        TableroPaginaDTO pagina,
        DateOnly hoy,
        IReadOnlyList<TableroFiltroDTO> seguridad)
    {
        _datos = datos;
        _hoy = hoy;
        _campos = new(StringComparer.OrdinalIgnoreCase);
        foreach (TableroCampoDTO c in
            (from c in pagina.Campos
             where !string.IsNullOrWhiteSpace(c.Nombre)
             select c))
        {
            // Later fields with the same trimmed name, compared ignoring case, overwrite earlier
            // ones.
            _campos[c.Nombre.Trim()] = c;
        }

        _medidas = new(StringComparer.OrdinalIgnoreCase);
        foreach (TableroMedidaDTO m in
            (from m in pagina.Medidas
             where !string.IsNullOrWhiteSpace(m.Id)
             select m))
        {
            _medidas[m.Id.Trim()] = m;
        }

        // Every row of the cube, in order; security filtering starts from this, and with no
        // security rules it is the base as is.
        int[] translada = [.. Enumerable.Range(0, datos.Filas)];
        // Security is applied once here, so every later filter starts from _base and can never see
        // rows security removed. A rule over a column this cube lacks leaves no row to see.
        _base = seguridad.Count == 0
            ? translada
            : seguridad.Any(s => !string.IsNullOrWhiteSpace(s.Campo) && datos.Columna(s.Campo.Split('|', 2)[0].Trim()) is null)
                ? []
                : Filtrar(translada, seguridad, null, null);
    }

    /// <summary>Cuántas filas llegan a los visuales.</summary>
    public int FilasVisibles => _base.Length;

    // ------------------------------------------------------------------
    // entrada
    // ------------------------------------------------------------------

    /// <summary>
    /// Calcula un visual. Los pedidos mal escritos vuelven como
    /// <see cref="TableroResultadoDTO.Error"/> y no rompen el tablero entero:
    /// los demás visuales siguen andando.
    /// </summary>
    public TableroResultadoDTO Calcular(
        TableroVisualDTO v,
        IReadOnlyList<TableroFiltroDTO> filtros,
        IReadOnlyList<string> drill)
    {
        var r = new TableroResultadoDTO { Tipo = v.Tipo };
        try
        {
            // El propio visual no se filtra a sí mismo: un segmentador puesto sobre el
            // gráfico que lo usa seguiría mostrando todas las barras y sólo recortaría
            // el total, que nunca es para lo que se pone ahí.
            var efectivos = (from f in filtros
                             where !string.Equals(f.Origen, v.Id, StringComparison.Ordinal)
                             select f).Concat(v.Filtros).ToList();

            switch (v.Tipo)
            {
                case "kpi" or "medidor":
                    Kpi(v, efectivos, r); break;
                case "tabla": Tabla(v, efectivos, r); break;
                case "matriz": Matriz(v, efectivos, r); break;
                case "calor": Calor(v, efectivos, r); break;
                case "arbol": Arbol(v, efectivos, r); break;
                case "dispersion": Dispersion(v, efectivos, r); break;
                case "descomposicion": Descomposicion(v, efectivos, drill, r); break;
                case "texto": Texto(v, efectivos, r); break;
                // The slicer receives the unfiltered list, because it excludes its own field by
                // column later instead of by origin.
                case "segmentador": Segmentador(v, filtros, r); break;
                default:
                    if (!TableroVisualTipos.PorEje.Contains(v.Tipo))
                    {
                        throw new FormatException($"«{v.Tipo}» no es un tipo de visual. " +
                            $"Se usan: {string.Join(", ", TableroVisualTipos.Todos)}.");
                    }
                    PorEje(v, efectivos, drill, r);
                    break;
            }
        }
        catch (FormatException e)
        {
            r.Error = e.Message;
        }
        return r;
    }

    // ------------------------------------------------------------------
    // referencias a campos
    // ------------------------------------------------------------------

    /// <summary>
    /// Un campo agrupable. Para una fecha hay que meter el nivel: FECHA|mes, FECHA|semana,
    /// FECHA|dia; por defecto <paramref name="nivelFecha"/>.
    /// </summary>
    private Ref Referencia(string texto, string nivelFecha = "mes")
    {
        // Splits at the first '|' only, so "FECHA|mes" gives field and level and any further '|'
        // stays in the level.
        string[] partes = texto.Split('|', 2, StringSplitOptions.TrimEntries);
        CuboColumna col = _datos.Columna(partes[0])
            ?? throw SinCampo(partes[0]);
        string etiquetaCampo = EtiquetaCampo(col.Nombre);

        switch (col)
        {
            case CuboColumnaFecha fecha:
            {
                string nivel = partes.Length > 1 && !string.IsNullOrWhiteSpace(partes[1])
                    ? partes[1].ToLowerInvariant()
                    : nivelFecha;
                // A level is checked even when it came from the default, so an unknown default is
                // reported too.
                if (!TableroNivelesFecha.Todos.Contains(nivel))
                {
                    throw new FormatException($"«{partes[1]}» no es un nivel de fecha. " +
                        $"Se usan: {string.Join(", ", TableroNivelesFecha.Todos)}.");
                }
                // Date codes are cached per column and level, so the same level is computed once
                // per cube.
                int[] codigos = Claves($"{col.Nombre}|{nivel}",
                    () => fecha.Dias.Select(d => TableroFechas.Clave(nivel, d)).ToArray());
                return new Ref
                {
                    Campo = col.Nombre,
                    Nivel = nivel,
                    Nombre = etiquetaCampo,
                    Codigos = codigos,
                    Etiqueta = k => TableroFechas.Etiqueta(nivel, k),
                    Clave = k => TableroFechas.ClaveTexto(nivel, k),
                    DesdeClave = t => TableroFechas.ClaveDesdeTexto(nivel, t),
                    Orden = k => k,
                };
            }
            case CuboColumnaDimension dim:
            {
                // Índice etiqueta → código para DesdeClave, que corre por cada valor de un
                // filtro. Se arma una sola vez, la primera vez que se usa.
                var indice = new Lazy<Dictionary<string, int>>(() =>
                {
                    // When two labels differ only by case, TryAdd keeps the first code.
                    var m = new Dictionary<string, int>(dim.Etiquetas.Length,
                        StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < dim.Etiquetas.Length; i++)
                    {
                        m.TryAdd(dim.Etiquetas[i], i);
                    }
                    return m;
                });
                // With integer values the dimension sorts by number rather than by text.
                long[]? enteros = dim.ValoresEnteros;
                return new Ref
                {
                    Campo = col.Nombre,
                    Nombre = etiquetaCampo,
                    Codigos = dim.Codigos,
                    Etiqueta = k => dim.Etiquetas[k],
                    Clave = k => dim.Etiquetas[k],
                    DesdeClave = t => indice.Value.TryGetValue(t.Trim(), out var k) ? k : null,
                    Orden = enteros != null
                        ? k => enteros[k] : k => dim.Etiquetas[k],
                };
            }
            case CuboColumnaNumero num:
            {
                // Un número como campo de agrupar: cada valor distinto es un código, y se
                // ordena por el número, no por el texto.
                var distintos = new List<double>();
                // Each distinct value gets the next code in order of first appearance; NaN
                // compares equal to itself as a key, so all missing values share one code.
                // Example: values 5, 3, 5 give codes 0, 1, 0.
                int[] codigos = Claves($"{col.Nombre}|#", () =>
                {
                    var idx = new Dictionary<double, int>();
                    var c = new int[num.Valores.Length];
                    for (int i = 0; i < c.Length; i++)
                    {
                        double v = num.Valores[i];
                        if (!idx.TryGetValue(v, out int code))
                        {
                            code = idx.Count;
                            idx[v] = code;
                        }
                        c[i] = code;
                    }
                    return c;
                });
                // Fills one slot per code, max code + 1, before placing each value at its code.
                for (int n = codigos.Length == 0 ? 0 : codigos.Max() + 1; n > 0; n--)
                {
                    distintos.Add(double.NaN);
                }
                for (int i = 0; i < codigos.Length; i++)
                {
                    distintos[codigos[i]] = num.Valores[i];
                }
                return new Ref
                {
                    Campo = col.Nombre,
                    Nombre = etiquetaCampo,
                    Codigos = codigos,
                    Etiqueta = k => Etiqueta(k),
                    Clave = k => Etiqueta(k),
                    DesdeClave = t =>
                    {
                        // Linear search over the distinct values, comparing the formatted label,
                        // so "2.5" matches 2.5 but "2.50" does not.
                        for (int k = 0; k < distintos.Count; k++)
                        {
                            if (Etiqueta(k) == t.Trim())
                            {
                                return k;
                            }
                        }
                        return null;
                    },
                    Orden = k => distintos[k],
                };
                // Labels round to two decimals, so values like 1.001 and 1.004 both show "1" while
                // keeping separate codes.
                string Etiqueta(int k) => double.IsNaN(distintos[k])
                    ? "(Sin dato)"
                    : distintos[k].ToString("0.##", CultureInfo.InvariantCulture);
            }
        }
        // Reached only for a column type the switch does not handle.
        throw SinCampo(partes[0]);
    }

    /// <summary>Los códigos de un campo, una sola vez por cubo y por combinación.</summary>
    private int[] Claves(string id, Func<int[]> armar) =>
        CacheClaves.GetOrCreateValue(_datos).GetOrAdd(id, _ => armar());

    private FormatException SinCampo(string campo) => new(
        $"«{campo}» no es una columna de la consulta de esta página. " +
        $"Columnas: {string.Join(", ", _datos.Columnas.Select(c => c.Nombre).Take(40))}.");

    // ------------------------------------------------------------------
    // filtros
    // ------------------------------------------------------------------

    /// <summary>
    /// Devuelve las filas que pasan todos los filtros.
    ///
    /// <c>excluirCampo</c> deja el filtro fuera de una lista entera (segmentador: el
    /// recuadro tiene que seguir mostrando todos sus valores, el que eligió sólo recorta
    /// los demás); <c>reemplazarFecha</c> corta el rango de fecha que venga en la lista
    /// por el pedido. Los rangos comparan por día, con los límites incluidos.
    /// </summary>
    private int[] Filtrar(int[] filas, IEnumerable<TableroFiltroDTO> filtros,
        string? excluirCampo, string? reemplazarFecha, (DateOnly, DateOnly)? rangoReemplazo = null)
    {
        var condiciones = new List<Func<int, bool>>();
        foreach (TableroFiltroDTO f in filtros)
        {
            if (string.IsNullOrWhiteSpace(f.Campo))
            {
                continue;
            }
            // `campo|nivel` filtra por el valor ya redondeado al mes o a la semana: lo
            // manda el click para bajar de un punto de la tendencia.
            string campo = f.Campo.Split('|', 2)[0].Trim();
            CuboColumna? columna = _datos.Columna(campo);
            if (columna is null)
            {
                continue; // un filtro sobre un campo que no existe no le corta nada a nadie
            }
            // Skipping the slicer's own column lets it keep listing every value while its choice
            // still cuts the other visuals.
            if (excluirCampo != null && string.Equals(columna.Nombre, excluirCampo,
                    StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // Period filters on the compared date column are removed so the replacement range
            // below stands in for them.
            if (reemplazarFecha != null && string.Equals(columna.Nombre, reemplazarFecha,
                    StringComparison.OrdinalIgnoreCase) && EsFiltroDePeriodo(f))
            {
                continue;
            }
            Func<int, bool>? c = Condicion(columna, f);
            if (c != null)
            {
                condiciones.Add(c);
            }
        }
        // The replacement range is added even when no period filter was removed.
        if (reemplazarFecha != null && rangoReemplazo is { } r &&
            _datos.Columna(reemplazarFecha) is CuboColumnaFecha fr)
        {
            int d1 = r.Item1.DayNumber, d2 = r.Item2.DayNumber;
            condiciones.Add(i => fr.Dias[i] >= d1 && fr.Dias[i] <= d2);
        }
        // With no condition the input array itself is returned, not a copy.
        if (condiciones.Count == 0)
        {
            return filas;
        }

        var salida = new List<int>(filas.Length);
        foreach (int fila in filas)
        {
            bool pasa = true;
            // Conditions are ANDed and evaluation stops at the first failure.
            foreach (Func<int, bool> c in condiciones)
            {
                if (!c(fila))
                {
                    pasa = false;
                    break;
                }
            }
            if (pasa)
            {
                salida.Add(fila);
            }
        }
        return [.. salida];
    }

    /// <summary>Filtra desde las filas que deja ver la seguridad.</summary>
    private int[] Filtrar(IEnumerable<TableroFiltroDTO> filtros, string? excluirCampo = null) =>
        Filtrar(_base, filtros, excluirCampo, null);

    /// <summary>
    /// Un filtro de período: el nombrado (ANIO_ACTUAL), un rango entre fechas o el
    /// `campo|nivel` que soltó el click sobre la tendencia.
    /// </summary>
    private static bool EsFiltroDePeriodo(TableroFiltroDTO f) =>
        f.Operador is "periodo" or "entre" ||
        (f.Operador == "en" && f.Campo.Contains('|'));

    private Func<int, bool>? Condicion(CuboColumna col, TableroFiltroDTO f)
    {
        switch (f.Operador)
        {
            case "periodo":
                // An unknown period name or a non-date column gives no condition, so the filter is
                // ignored rather than failing.
                if (col is not CuboColumnaFecha fechaP || TableroFechas.Rango(f.Periodo, _hoy)
                    is not var (d1p, d2p))
                {
                    return null;
                }
                int p1 = d1p.DayNumber, p2 = d2p.DayNumber;
                return i => fechaP.Dias[i] >= p1 && fechaP.Dias[i] <= p2;

            case "entre":
                if (col is not CuboColumnaFecha fecha)
                {
                    // A missing bound is open: only the given side limits the range.
                    var desde = f.Desde ?? double.MinValue;
                    var hasta = f.Hasta ?? double.MaxValue;
                    return col switch
                    {
                        CuboColumnaNumero num =>
                            i => !double.IsNaN(num.Valores[i]) &&
                                 num.Valores[i] >= desde && num.Valores[i] <= hasta,
                        CuboColumnaDimension { ValoresEnteros: { } enteros } dim =>
                            i => enteros[dim.Codigos[i]] >= desde &&
                                 enteros[dim.Codigos[i]] <= hasta,
                        _ => null,
                    };
                }
                // A date that does not parse leaves that side open, so a range with both
                // unparsable is any non-missing date.
                int d1 = TableroFechas.Dia(f.Valores.ElementAtOrDefault(0))?.DayNumber ?? int.MinValue;
                int d2 = TableroFechas.Dia(f.Valores.ElementAtOrDefault(1))?.DayNumber ?? int.MaxValue;
                // Negative day numbers mark a missing date and are always excluded.
                return i => fecha.Dias[i] >= 0 && fecha.Dias[i] >= d1 && fecha.Dias[i] <= d2;

            case "en" or "distinto":
            {
                // An empty value list does not filter at all, for "distinto" as well.
                if (f.Valores.Count == 0)
                {
                    return null;
                }
                // Un filtro es del campo que se toca, aunque el visual lo trabaje mes a mes:
                // sin nivel, una fecha compara días, que es lo que manda la lista.
                Ref r = Referencia(f.Campo, "dia");
                var set = new HashSet<int>();
                foreach (string valor in f.Valores)
                {
                    // Values that match no code are dropped; if none match, "en" keeps nothing and
                    // "distinto" keeps everything.
                    if (r.DesdeClave(valor) is int k)
                    {
                        set.Add(k);
                    }
                }
                int[] codigos = r.Codigos;
                return f.Operador == "distinto"
                    ? i => !set.Contains(codigos[i])
                    : i => set.Contains(codigos[i]);
            }
        }
        // Unknown operators fail the whole visual.
        throw new FormatException(
            $"«{f.Operador}» no es un operador de filtro. Se usan: en, distinto, entre, periodo.");
    }


    /// <summary>
    /// El período que se está mirando, para las cifras que comparan contra otro período:
    /// lo pone un filtro de período nombrado, un rango entre dos fechas o un
    /// `campo|nivel = valor` (por ejemplo `FECHA|mes = 2025-06` es junio 2025).
    /// </summary>
    private (string campo, (DateOnly, DateOnly) rango, string? nombre)? PeriodoActivo(
        IEnumerable<TableroFiltroDTO> filtros)
    {
        // The first filter that yields a valid period wins; later ones are ignored.
        foreach (TableroFiltroDTO f in filtros)
        {
            string campo = f.Campo.Split('|', 2)[0].Trim();
            if (_datos.Columna(campo) is not CuboColumnaFecha col)
            {
                continue;
            }
            switch (f.Operador)
            {
                case "periodo":
                    if (TableroFechas.Rango(f.Periodo, _hoy) is { } r)
                    {
                        return (col.Nombre, r, f.Periodo);
                    }
                    break;
                case "entre":
                    var d = TableroFechas.Dia(f.Valores.ElementAtOrDefault(0));
                    var h = TableroFechas.Dia(f.Valores.ElementAtOrDefault(1));
                    if (d != null && h != null)
                    {
                        return (col.Nombre, (d.Value, h.Value), null);
                    }
                    break;
                case "en":
                    // Only a single value on a field with a level defines a period; several
                    // clicked values do not.
                    if (f.Valores.Count == 1 && f.Campo.Contains('|'))
                    {
                        string nivel = f.Campo.Split('|', 2)[1].Trim().ToLowerInvariant();
                        if (TableroFechas.ClaveDesdeTexto(nivel, f.Valores[0]) is int k
                            && TableroFechas.RangoDeClave(nivel, k) is { } r2)
                        {
                            return (col.Nombre, r2, null);
                        }
                    }
                    break;
            }
        }
        return null;
    }

    // ------------------------------------------------------------------
    // valores
    // ------------------------------------------------------------------

    /// <summary>
    /// Interpreta los valores del visual (o los textos dados) como expresiones sobre el
    /// cubo: identificador, número, + − * /, agregado(columna) y paréntesis. Cada uno
    /// vuelve con su título y su formato; el formato del visual vale para el primero.
    /// </summary>
    private (List<Valor> valores, TableroExpresion.Contexto ctx) Valores(
        TableroVisualDTO v, IEnumerable<string>? textos = null)
    {
        var ctx = new TableroExpresion.Contexto(
            ColumnaReal,
            AgregadoPorDefecto,
            _medidas,
            (from c in _datos.Columnas select c.Nombre).ToList());

        var valores = new List<Valor>();
        int n = 0;
        // Blank texts are skipped, so n counts only real values and the visual's Formato applies
        // to the first real one.
        foreach (string texto in (textos ?? v.Valores).Where(t => !string.IsNullOrWhiteSpace(t)))
        {
            TableroExpresion expr = TableroExpresion.Interpretar(texto.Trim(), ctx);
            string formato = n == 0 && !string.IsNullOrWhiteSpace(v.Formato)
                ? v.Formato! : FormatoDe(texto.Trim(), ctx);
            valores.Add(new Valor(texto.Trim(), expr, NombreDe(texto.Trim(), ctx), formato));
            n++;
        }
        return (valores, ctx);
    }

    /// <summary>La columna que responde a lo que escribió el usuario, como vino el cubo.</summary>
    private string ColumnaReal(string nombre) =>
        _datos.Columna(nombre.Trim())?.Nombre;

    /// <summary>
    /// El rótulo del campo: el que puso quien armó el tablero (TableroCampoDTO.Etiqueta)
    /// manda sobre el técnico del cubo. Es la capa gerencial del contrato.
    /// </summary>
    private string EtiquetaCampo(string campo) =>
        _campos.TryGetValue(campo, out TableroCampoDTO? c) && !string.IsNullOrWhiteSpace(c.Etiqueta)
            ? c.Etiqueta.Trim() : campo;

    /// <summary>
    /// Con qué se agrega una columna cuando el texto no dice: el <c>Agregado</c> del
    /// campo en el contrato y, sin campo cargado, suma si el cubo la trae numérica y
    /// distintos si no.
    /// </summary>
    private string AgregadoPorDefecto(string columna)
    {
        // An aggregate set on the field in the contract beats the guess from the column type.
        if (_campos.TryGetValue(columna, out TableroCampoDTO? c) && !string.IsNullOrWhiteSpace(c.Agregado))
        {
            return c.Agregado.Trim().ToLowerInvariant();
        }
        return _datos.Columna(columna) is CuboColumnaNumero ? "suma" : "distintos";
    }

    /// <summary>
    /// El título de la medida como se muestra: el de la medida guardada tal cual se
    /// cargó, y con un solo agregado lo que él mismo dice ("Cantidad de CLIENTE", "Promedio
    /// de IMPORTE").
    /// </summary>
    private string NombreDe(string texto, TableroExpresion.Contexto ctx)
    {
        if (_medidas.TryGetValue(texto, out TableroMedidaDTO? m))
        {
            // A stored measure shows its Nombre, or its Id when the name is blank.
            return string.IsNullOrWhiteSpace(m.Nombre) ? m.Id : m.Nombre;
        }
        if (TableroExpresion.AgregadoSimple(texto, ctx) is not { } a)
        {
            return texto;
        }
        string? campo = a.Campo is null ? null : EtiquetaCampo(a.Campo);
        return a.Funcion switch
        {
            "suma" => campo!,
            "promedio" => "Promedio de " + campo,
            "min" => "Mínimo de " + campo,
            "max" => "Máximo de " + campo,
            "distintos" => campo + " (distintos)",
            _ => campo is null ? "Cantidad" : "Cantidad de " + campo,
        };
    }

    /// <summary>
    /// Cómo se muestra la cifra: como lo deje quien armó el tablero (medida y contrato).
    /// Lo que no lo dicen: una cuenta o un conteo de distintos son enteros, las demás
    /// toman el del campo.
    /// </summary>
    private string FormatoDe(string texto, TableroExpresion.Contexto ctx)
    {
        if (_medidas.TryGetValue(texto, out TableroMedidaDTO? m))
        {
            // Stored measures without a format fall back to "numero", not to their field's format.
            return string.IsNullOrWhiteSpace(m.Formato) ? "numero" : m.Formato!;
        }
        if (TableroExpresion.AgregadoSimple(texto, ctx) is not { } a)
        {
            return "numero";
        }
        if (a.Funcion is "cuenta" or "distintos")
        {
            return "entero";
        }
        if (a.Campo != null && _campos.TryGetValue(a.Campo, out TableroCampoDTO? c) &&
            !string.IsNullOrWhiteSpace(c.Formato))
        {
            return c.Formato!;
        }
        return "numero";
    }

    /// <summary>Cada medida lee sólo las columnas que usa, del cubo.</summary>
    private List<Lector> Lectores(IReadOnlyList<TableroAgregado> aggs)
    {
        var salida = new List<Lector>(aggs.Count);
        foreach (TableroAgregado a in aggs)
        {
            if (a.Campo == null)
            {
                salida.Add(new Lector(a.Funcion, null, null));
                continue;
            }
            // Lectores run in the order of ctx.Agregados, and that index is the j that Resultado
            // receives.
            CuboColumna col = _datos.Columna(a.Campo)
                ?? throw SinCampo(a.Campo);

            // Un número se lee directo; una dimensión de valores enteros da su entero y
            // una fecha, su número de día.
            Func<int, double>? numero = col switch
            {
                CuboColumnaNumero num => i => num.Valores[i],
                CuboColumnaDimension { ValoresEnteros: { } enteros } dim =>
                    i => enteros[dim.Codigos[i]] == long.MinValue
                        ? double.NaN : enteros[dim.Codigos[i]],
                CuboColumnaFecha fecha =>
                    i => fecha.Dias[i] < 0 ? double.NaN : fecha.Dias[i],
                _ => null,
            };
            // La clave para contar distintos; la ausencia va explícita como long.MinValue.
            Func<int, long>? clave = col switch
            {
                CuboColumnaNumero num => i => double.IsNaN(num.Valores[i])
                    ? long.MinValue : BitConverter.DoubleToInt64Bits(num.Valores[i]),
                CuboColumnaDimension dim => i => dim.Codigos[i],
                CuboColumnaFecha fecha => i => fecha.Dias[i],
                _ => i => 0,
            };

            // Text columns accept only counting; any numeric aggregate over them fails.
            if (numero == null && a.Funcion
                    is not ("cuenta" or "distintos"))
            {
                throw new FormatException(
                    $"{a.Funcion}({a.Campo}): {a.Campo} es texto. " +
                    $"Con texto se usa cuenta({a.Campo}) o distintos({a.Campo}).");
            }
            salida.Add(new Lector(a.Funcion, numero, clave));
        }
        return salida;
    }

    // ------------------------------------------------------------------
    // agrupar
    // ------------------------------------------------------------------

    private sealed class Acum(int n)
    {
        public readonly double[] Suma = new double[n];
        public readonly long[] Cuenta = new long[n];
        public readonly double[] Min = [.. Enumerable.Repeat(double.NaN, n)];
        public readonly double[] Max = [.. Enumerable.Repeat(double.NaN, n)];
        public readonly HashSet<long>?[] Distintos = new HashSet<long>?[n];
        public long Filas;

        /// <summary>
        /// Suma otro acumulador. Como suma y cuenta van juntas, los promedios y las
        /// medidas que dividen salen iguales sumando que calculando sobre el conjunto
        /// total: por eso sirve para armar el total aparte de cada serie.
        /// </summary>
        public void Sumar(Acum o)
        {
            // Filas counts rows even when every measure was missing, so it can exceed Cuenta.
            Filas += o.Filas;
            for (int j = 0; j < Suma.Length; j++)
            {
                Suma[j] += o.Suma[j];
                Cuenta[j] += o.Cuenta[j];
                if (!double.IsNaN(o.Min[j]))
                {
                    if (double.IsNaN(Min[j]) || o.Min[j] < Min[j])
                    {
                        Min[j] = o.Min[j];
                    }
                }
                if (!double.IsNaN(o.Max[j]))
                {
                    if (double.IsNaN(Max[j]) || o.Max[j] > Max[j])
                    {
                        Max[j] = o.Max[j];
                    }
                }
                // Distinct sets are merged, not added, so a value seen in two groups counts once
                // in the total.
                if (o.Distintos[j] is { } dj)
                {
                    (Distintos[j] ??= []).UnionWith(dj);
                }
            }
        }
    }

    /// <summary>
    /// Una medida lista para leer filas. El número y la clave se leen directo del
    /// cubo: una fecha también es un número.
    /// </summary>
    private sealed record Lector(
        string Funcion,
        Func<int, double>? Numero,
        Func<int, long>? Clave);

    /// <summary>Un valor del visual: el texto, su expresión, el título y el formato.</summary>
    private sealed record Valor(
        string Texto,
        TableroExpresion Expresion,
        string Nombre,
        string Formato);

    /// <summary>Los códigos de hasta cuatro campos de agrupar.</summary>
    private readonly record struct Grupo(int A, int B, int C, int D);

    /// <summary>Un campo de agrupar, con el código de cada fila.</summary>
    private sealed class Ref
    {
        /// <summary>Nulo si es un campo normal; el nivel de fecha si lo es.</summary>
        public string? Nivel { get; init; }
        public required string Campo { get; init; }
        public required string Nombre { get; init; }
        public required int[] Codigos { get; init; }
        public required Func<int, string> Etiqueta { get; init; }
        public required Func<int, string> Clave { get; init; }

        /// <summary>El código de un valor a partir de su clave estable (texto).</summary>
        public required Func<string, int?> DesdeClave { get; init; }
        /// <summary>
        /// Returns IComparable so dates, numbers and labels sort with one selector; within one Ref
        /// all keys share a type.
        /// </summary>
        public required Func<int, IComparable> Orden { get; init; }
        public bool EsFecha => Nivel != null;

        /// <summary>
        /// El identificador del campo en la estructura: FECHA|mes cuando es una fecha
        /// (el click lo necesita para volver a pedir la misma tendencia).
        /// </summary>
        public string Id => Nivel != null ? $"{Campo}|{Nivel}" : Campo;
    }

    /// <summary>
    /// El eje al que se baja con el drill y los filtros de los niveles que quedan atrás:
    /// una fecha pasa a su nivel siguiente, una dimensión a la siguiente de la jerarquía.
    /// </summary>
    private (Ref eje, List<TableroFiltroDTO> filtros) Bajar(
        TableroVisualDTO v, IReadOnlyList<string>? drill)
    {
        Ref eje = Referencia(v.Eje);
        var extra = new List<TableroFiltroDTO>();
        if (drill == null || drill.Count == 0)
        {
            return (eje, extra);
        }
        // Each drill value pins the current date level and moves one level finer; surplus values
        // past the finest level are ignored.
        if (eje.EsFecha)
        {
            string nivel = eje.Nivel!;
            foreach (string valor in drill)
            {
                string? siguiente = TableroFechas.NivelSiguiente(nivel);
                if (siguiente == null)
                {
                    break;
                }
                extra.Add(new TableroFiltroDTO { Campo = eje.Campo + "|" + nivel, Valores = [valor] });
                nivel = siguiente;
            }
            // The date axis is re-resolved at the new level.
            return (Referencia(eje.Campo + "|" + nivel), extra);
        }
        List<string> jerarquia = Jerarquia(v, eje);
        int n = 0;
        foreach (string valor in drill)
        {
            // Stops one short of the hierarchy's end, so there is always a column left to show;
            // extra drill values are ignored.
            if (n + 1 >= jerarquia.Count)
            {
                break;
            }
            extra.Add(new TableroFiltroDTO { Campo = jerarquia[n], Valores = [valor] });
            n++;
        }
        return (Referencia(jerarquia[n]), extra);
    }

    /// <summary>Las dimensiones del visual desde el eje en adelante; sin ellas, el eje solo.</summary>
    private static List<string> Jerarquia(TableroVisualDTO v, Ref eje)
    {
        List<string> dims = [.. v.Dimensiones
            .Where(d => !string.IsNullOrWhiteSpace(d))
            .Select(d => d.Trim())];
        int desde = dims.FindIndex(d => string.Equals(d, eje.Campo, StringComparison.OrdinalIgnoreCase));
        // If the axis is not among the dimensions, the hierarchy is the axis alone and there is no
        // drill.
        return desde >= 0 ? [.. dims.Skip(desde)] : [eje.Campo];
    }

    /// <summary>Si el visual puede bajar un nivel más desde su eje.</summary>
    private bool PuedeBajar(TableroVisualDTO v, Ref eje)
    {
        // These types never drill.
        if (v.Tipo is "dona" or "mapa" or "embudo" or "cascada")
        {
            return false;
        }
        return eje.EsFecha
            ? TableroFechas.NivelSiguiente(eje.Nivel!) != null
            : Jerarquia(v, eje).Count > 1;
    }

    /// <summary>Ordena las claves del eje: por valor, por nombre o en su orden natural.</summary>
    private static List<int> Ordenar(
        TableroVisualDTO v, Ref eje, IEnumerable<int> claves,
        Func<int, double?> valor)
    {
        List<int> orden = [.. claves];
        // Default order: chronological for dates, largest value first for the rest.
        string modo = string.IsNullOrWhiteSpace(v.Orden)
            ? (eje.EsFecha ? "natural" : "valor_desc")
            : v.Orden;
        return modo switch
        {
            "valor_asc" => [.. orden.OrderBy(k => valor(k) ?? double.MaxValue)],
            "nombre" => [.. orden.OrderBy(eje.Etiqueta, StringComparer.CurrentCultureIgnoreCase)],
            "natural" => [.. orden.OrderBy(eje.Orden)],
            _ => [.. orden.OrderByDescending(k => valor(k) ?? double.MinValue)],
        };
    }

    /// <summary>
    /// Recorta las categorías que se muestran, del lado correcto. En una fecha en orden
    /// natural quedan las más recientes; en lo demás, las primeras del orden.
    /// Lo que queda afuera puede ir a «Otros».
    /// </summary>
    private static (List<int> visibles, List<int> fuera) Recortar(
        TableroVisualDTO v, Ref eje, List<int> orden, int? top)
    {
        // A missing, zero or negative top keeps everything.
        if (top is not ( > 0) || orden.Count <= top)
        {
            return (orden, []);
        }
        // Chronological dates keep the last «top» periods, the most recent ones; example: 24
        // months with top 6 keep the last 6.
        if (eje.EsFecha &&
            (string.IsNullOrWhiteSpace(v.Orden) || v.Orden == "natural"))
        {
            return ([.. orden.Skip(orden.Count - top.Value)],
                    [.. orden.Take(orden.Count - top.Value)]);
        }
        return ([.. orden.Take(top.Value)], [.. orden.Skip(top.Value)]);
    }

    /// <summary>Las referencias a las columnas por las que se agrupa un visual.</summary>
    private List<Ref> Dimensiones(TableroVisualDTO v, int maximo)
    {
        // Dimensions are resolved at the day level, unlike the axis, which defaults to month.
        var nombres = (from d in v.Dimensiones
                       where !string.IsNullOrWhiteSpace(d)
                       select d.Trim()).ToList();
        if (nombres.Count == 0 && !string.IsNullOrWhiteSpace(v.Eje))
        {
            nombres.Add(v.Eje.Trim());
        }
        if (nombres.Count == 0)
        {
            throw new FormatException($"A «{v.Titulo ?? v.Id}» le faltan las columnas: " +
                "al menos una dimensión en Dimensiones.");
        }
        if (nombres.Count > maximo)
        {
            throw new FormatException($"«{v.Titulo ?? v.Id}» admite hasta {maximo} dimensiones.");
        }
        return [.. nombres.Select(d => Referencia(d, "dia"))];
    }

}
