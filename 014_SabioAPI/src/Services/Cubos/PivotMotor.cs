using QuataTia.DTOs.Cubos;

namespace SabioAPI.Services.Cubos;

/// <summary>
/// Motor de la tabla dinámica. Recibe el <see cref="CuboDatos"/> y hace todo el trabajo con
/// columnas de códigos: filtrar, abrir los ejes por tuplas y volcar los acumuladores por celda
/// (nodoFila × nodoCol).
/// </summary>
internal sealed class PivotMotor
{
    // Separador de los miembros en la clave de un nodo.
    private const char SepRuta = '\x1F';

    private readonly CuboDatos _datos;
    private readonly CuboEsquema _esquema;
    private readonly PivotLayoutDTO _layout;
    private readonly int _maxFilas;
    private readonly int _maxCeldas;
    private readonly DateOnly? _desde;
    private readonly DateOnly? _hasta;

    // "Mostrar períodos vacíos" abre un día por cada fecha del rango: cualquier rango más ancho
    // se acota a los últimos diez años, sin avisar.
    private const int MaxDiasVacios = 3660;

    private readonly Dictionary<string, (DateOnly Desde, DateOnly Hasta)?> _rangos =
        new(StringComparer.OrdinalIgnoreCase);

    public PivotMotor(CuboDatos datos, CuboEsquema esquema, PivotLayoutDTO layout, int maxFilas, int maxCeldas,
        DateOnly? desde = null, DateOnly? hasta = null)
    {
        _datos = datos;
        _esquema = esquema;
        _layout = layout;
        _maxFilas = maxFilas;
        _maxCeldas = maxCeldas;
        _desde = desde;
        _hasta = hasta;
    }

    public PivotResultadoDTO Calcular()
    {
        var camposFilas = _layout.Filas.SelectMany(_esquema.NivelesDe).ToList();
        var camposColumnas = _layout.Columnas.SelectMany(_esquema.NivelesDe).ToList();
        var medidas = _layout.Medidas.Select(m => _esquema.Resolver(m)).ToList();
        var calculo = new Calculo(this, medidas);

        var filas = new Eje(NivelesDelEje(camposFilas), _layout.ExpansionFilas);
        var cols = new Eje(NivelesDelEje(camposColumnas), _layout.ExpansionColumnas);

        var acums = calculo.Acumuladores;
        var celdas = new Dictionary<long, int>(4096);

        // Suma el registro a la celda (nodo de fila, nodo de columna), creándola si hace falta.
        void Acumular(int nodoFila, int nodoCol, int r)
        {
            // The row node goes in the high 32 bits and the column node in the low 32; casting to
            // uint stops sign extension from clobbering the high half, so node pairs such as (1,
            // 2) and (2, 1) give different keys.
            long clave = (long)nodoFila << 32 | (uint)nodoCol;
            if (!celdas.TryGetValue(clave, out var celda))
            {
                // Cell indexes are handed out densely in order of creation (0, 1, 2...), so every
                // accumulator can store its cells in a flat array indexed by cell.
                celda = celdas.Count;
                celdas[clave] = celda;
                // Every accumulator has to grow before any of them adds; Sumar indexes the array
                // directly and does not check its length.
                foreach (var acum in acums) acum.Crecer(celda + 1);
            }
            foreach (var acum in acums) acum.Sumar(celda, r);
        }

        double? Crudo(int nodoFila, int nodoCol, int m) =>
            celdas.TryGetValue((long)nodoFila << 32 | (uint)nodoCol, out var celda) ? calculo.Valor(m, celda) : null;

        var filtros = ArmarFiltros();
        // One slot for the root plus one for each level, which is the most that Ubicar can fill.
        var ancFil = new int[filas.Niveles.Length + 1];
        var ancCol = new int[cols.Niveles.Length + 1];
        int filasFiltradas = 0;

        for (var r = 0; r < _datos.Filas; r++)
        {
            if (!PasaFiltros(filtros, r)) continue;
            filasFiltradas++;

            // El registro cae en la raíz y en cada nodo que abre, en los dos ejes.
            int aF = filas.Ubicar(r, ancFil);
            int aC = cols.Ubicar(r, ancCol);

            // The check runs after every record, because Ubicar creates nodes as it descends; this
            // stops early instead of letting the axis grow without limit.
            if (filas.Cantidad > _maxFilas)
                throw new PivotDemasiadoGrandeException(
                    $"El diseño abre más de {_maxFilas:N0} filas. Cerrá niveles o filtrá miembros.");

            // Each record is added to every pair of (row ancestor, column ancestor), so subtotals
            // and totals are built up directly and never summed from their children. With 3 row
            // nodes and 2 column nodes that is 6 cells for the record.
            for (var i = 0; i < aF; i++)
                for (var j = 0; j < aC; j++)
                    Acumular(ancFil[i], ancCol[j], r);
        }

        // Los períodos vacíos se agregan a los ejes antes de ordenarlos.
        if (_layout.MostrarVacios)
        {
            // This runs after all records are placed, so empty periods only fill gaps beside the
            // nodes that already exist and change no totals.
            CompletarVacios(filas);
            CompletarVacios(cols);

            if (filas.Cantidad > _maxFilas)
                throw new PivotDemasiadoGrandeException(
                    $"Con los períodos vacíos quedan más de {_maxFilas:N0} filas. Cerrá niveles o acotá las fechas.");
        }

        var res = new PivotResultadoDTO
        {
            Medidas = medidas,
            NivelesFilas = camposFilas.Select(_esquema.NombreNivel).ToList(),
            NivelesColumnas = camposColumnas.Select(_esquema.NombreNivel).ToList(),
            FilasOrigen = _datos.Filas,
            FilasFiltradas = filasFiltradas
        };

        // Columns are sorted only by label; sorting by value applies to rows only.
        cols.Ordenar(OrdenPorEtiqueta(camposColumnas), null);

        // Columnas hoja, subtotales y total, en el orden en que se muestran.
        var hojas = new List<(int Nodo, PivotTipoColumna Tipo)>();
        // This has to follow the sort, because hojas fixes the display order of the columns and
        // every later index into it depends on that order.
        ArmarColumnas(cols, medidas, res, hojas);

        // El orden por valor pide crudos ya cerrados: se consultan acá, no adentro del comparador.
        System.Func<int, double?>? porValor = null;
        var orden = _layout.Orden;
        if (orden.PorValor && medidas.Count > 0)
        {
            // If the requested column path is not found, Buscar returns the root, so rows are
            // sorted by the column Total general.
            var nodoCol = cols.Buscar(orden.Columna);
            // An out-of-range measure index is clamped instead of rejected; for example, 5 with
            // three measures sorts by measure 2.
            var m = Math.Clamp(orden.Medida, 0, medidas.Count - 1);
            porValor = n => Crudo(n, nodoCol, m);
        }
        filas.Ordenar(OrdenPorEtiqueta(camposFilas), porValor, orden.Descendente);

        // Rules whose level or measure falls outside the layout are quietly dropped.
        var topes = (_layout.TopN ?? []).Where(t => t.Nivel < filas.Niveles.Length && t.Medida < medidas.Count)
                                        .ToList();
        if (topes.Count > 0)
        {
            // Top-N compares values in the column Total general (column node 0).
            var ocultos = filas.AplicarTopN(topes, (n, m) => Crudo(n, 0, m));
            if (ocultos.Count > 0)
                // Los registros de un miembro oculto se suman al "Otros" de su primer ancestro
                // oculto, empezando por la raíz.
                for (var r = 0; r < _datos.Filas; r++)
                {
                    if (!PasaFiltros(filtros, r)) continue;
                    int aF = filas.Ubicar(r, ancFil);
                    int destino = -1;
                    // The loop starts at 1 to skip the root, and stops at the first hidden
                    // ancestor, so a record is never counted twice when both a parent and its
                    // child are hidden.
                    for (var i = 1; i < aF && destino < 0; i++)
                        if (ocultos.TryGetValue(ancFil[i], out var a)) destino = a;
                    if (destino < 0) continue;

                    var aC = cols.Ubicar(r, ancCol);
                    for (var j = 0; j < aC; j++)
                        Acumular(destino, ancCol[j], r);
                }
        }

        var filasOrd = new List<int>();
        filas.Recorrer(0, filasOrd);
        // La fila Total general va al final; sin filas, queda sola.
        if (filas.Niveles.Length != 0 || filasOrd.Count == 0) filasOrd.Add(0);

        // The product is computed in long so that a large row count times columns times measures
        // cannot overflow int before it is compared.
        var cantCeldas = (long)filasOrd.Count * hojas.Count * medidas.Count;
        if (cantCeldas > _maxCeldas)
            throw new PivotDemasiadoGrandeException(
                $"El resultado tiene {cantCeldas:N0} celdas (máximo {_maxCeldas:N0}). Cerrá niveles o filtrá miembros.");

        var mostrar = new MostrarComo(filas, cols, hojas, Crudo);
        var maximos = new double[medidas.Count];

        int cantM = medidas.Count;
        foreach (var fi in filasOrd)
        {
            res.Filas.Add(filas.Fila(fi));
            var valores = new double?[hojas.Count * cantM];
            // Only real member rows (not the total, subtotals or "Otros") feed the per-measure
            // maximum.
            var contar = fi != 0 && !filas.EsSubtotal(fi) && !filas.EsResto(fi);

            // Por medida y, dentro de ella, por columna: el acumulado corre a lo largo de la fila.
            for (var im = 0; im < cantM; im++)
            {
                var como = medidas[im].MostrarComo;
                // The running total starts over for each measure on each row, because the measure
                // loop is the outer one.
                mostrar.EmpezarFila();
                for (var ic = 0; ic < hojas.Count; ic++)
                {
                    var v = Crudo(fi, hojas[ic].Nodo, im);
                    var shown = como == PivotMostrarComo.Normal
                        ? v
                        : mostrar.Valor(como, fi, ic, im, v);
                    // Values are stored column-major inside the row: with 2 measures, column 3
                    // measure 1 goes to index 3*2+1 = 7.
                    valores[ic * cantM + im] = shown;
                    // Only leaf columns count toward the maximum; subtotals and the Total column
                    // are left out, so they do not dominate the scale.
                    if (shown != null && contar && hojas[ic].Tipo == PivotTipoColumna.Hoja)
                        maximos[im] = Math.Max(maximos[im], Math.Abs(shown.Value));
                }
            }
            res.Valores.Add(valores);
        }

        res.MaximosPorMedida = [.. maximos];
        return res;
    }

    /// <summary>
    /// Niveles del eje. Con "mostrar vacíos", los de fecha suman las claves de todos los días
    /// del rango, tengan o no registros.
    /// </summary>
    private CuboNivel[] NivelesDelEje(List<string> ids)
    {
        var niveles = ids.Select(n => _esquema.Nivel(_datos, n)).ToArray();
        if (!_layout.MostrarVacios) return niveles;

        for (var i = 0; i < niveles.Length; i++)
        {
            var n = niveles[i];
            if (n.NivelFecha == null || n.ColumnaFecha == null) continue;
            var res = RangoFechas(n.ColumnaFecha);
            if (res == null) continue;
            var (desde, hasta) = res.Value;

            // The keys for every day are added to the level up front, so that CodigoDeClave in
            // CompletarVacios can find a code even for periods with no records.
            niveles[i] = n.ConClaves(Dias(desde, hasta).Select(d => CuboEsquema.ClaveFecha(n.NivelFecha, d)));
        }
        return niveles;
    }

    // ---- Períodos vacíos entre niveles ----

    /// <summary>
    /// Rellena con los períodos sin registros cada tramo de niveles de fecha consecutivos sobre
    /// la misma columna: bajo cada nodo abierto de la profundidad del tramo se crean los hijos
    /// de todas las fechas del rango.
    /// </summary>
    private void CompletarVacios(Eje eje)
    {
        int i = 0;
        while (i < eje.Niveles.Length)
        {
            var col = eje.Niveles[i].ColumnaFecha;
            // Ranges that are not dates pass through one level at a time.
            if (col == null || eje.Niveles[i].NivelFecha == null) { i++; continue; }

            int j = i;
            while (j + 1 < eje.Niveles.Length
                   && eje.Niveles[j + 1].NivelFecha != null
                   && string.Equals(eje.Niveles[j + 1].ColumnaFecha, col, StringComparison.OrdinalIgnoreCase))
                j++;

            var rango = RangoFechas(col);
            if (rango != null)
            {
                var (desde, hasta) = rango.Value;
                // Una tupla de códigos por cada combinación distinta de períodos del tramo.
                var tuplas = new List<int[]>();
                var vistas = new HashSet<string>();
                foreach (var dia in Dias(desde, hasta))
                {
                    // Adjacent date levels on the same column (say year, month, day) are expanded
                    // together, so each tuple holds only combinations that really occur, such as a
                    // month inside its own year.
                    var tupla = new int[j - i + 1];
                    var ok = true;
                    for (var n = i; n <= j && ok; n++)
                    {
                        tupla[n - i] = eje.Niveles[n].CodigoDeClave(CuboEsquema.ClaveFecha(eje.Niveles[n].NivelFecha!, dia));
                        // If any level has no code for that day, the whole tuple is dropped and no
                        // partial path is created.
                        ok = tupla[n - i] >= 0;
                    }
                    // Many days map to the same tuple (every day of a month gives one year-month
                    // pair); the string key keeps only the first.
                    if (ok && vistas.Add(string.Join(',', tupla))) tuplas.Add(tupla);
                }
                eje.Tocar(i, tuplas);
            }
            // Skip the whole run that was just handled.
            i = j + 1;
        }
    }

    /// <summary>
    /// Rango de fechas de una columna, para rellenarle los períodos vacíos: el de la búsqueda
    /// y, donde falte un extremo, lo que abarca la columna en el dataset. Cacheado por columna.
    /// </summary>
    private (DateOnly Desde, DateOnly Hasta)? RangoFechas(string columna)
    {
        // A null result is cached too, so a column with no usable range is not looked at again.
        if (_rangos.TryGetValue(columna, out var cache)) return cache;

        (DateOnly Desde, DateOnly Hasta)? rango = null;
        var desde = _desde;
        var hasta = _hasta;
        if ((desde == null || hasta == null)
            && _datos.Columna(columna) is CuboColumnaFecha f)
        {
            // Negative day numbers are left out of the range.
            var dias = f.Dias.Where(d => d >= 0).ToList();
            if (dias.Count > 0)
            {
                desde ??= DateOnly.FromDayNumber(dias.Min());
                hasta ??= DateOnly.FromDayNumber(dias.Max());
            }
        }
        // When the range is inverted (desde > hasta) or an end is still missing, the result is
        // null and nothing is filled.
        if (desde != null && hasta != null && desde <= hasta)
            rango = (hasta.Value.DayNumber - desde.Value.DayNumber > MaxDiasVacios
                        ? hasta.Value.AddDays(-MaxDiasVacios) : desde.Value, hasta.Value);

        _rangos[columna] = rango;
        return rango;
    }

    private static IEnumerable<DateOnly> Dias(DateOnly desde, DateOnly hasta)
    {
        for (var d = desde; d <= hasta; d = d.AddDays(1)) yield return d;
    }

    /// <summary>
    /// Filas del dataset que caen en esa combinación de miembros, en su orden.
    /// <paramref name="rutaFila"/> y <paramref name="rutaColumna"/> son el valor de cada nivel
    /// desde la raíz hasta el miembro.
    /// </summary>
    public List<int> Renglones(List<string> rutaFila, List<string> rutaColumna)
    {
        var condiciones = new List<(int[] codigos, int codigo)>();

        void Agregar(List<string> campos, List<string> ruta)
        {
            var niveles = campos.SelectMany(_esquema.NivelesDe).ToList();
            // The path can be shorter than the levels, meaning a member higher up; extra elements
            // in the path are ignored.
            for (var i = 0; i < Math.Min(ruta.Count, niveles.Count); i++)
            {
                var nivel = _esquema.Nivel(_datos, niveles[i]);
                var cod = nivel.CodigoDe(ruta[i]);
                // A label that is not in the level cannot match any record; the sentinel entry
                // makes the method return an empty list.
                if (cod < 0) { condiciones.Add((null!, -1)); return; }
                condiciones.Add((nivel.Codigos, cod));
            }
        }

        Agregar(_layout.Filas, rutaFila);
        Agregar(_layout.Columnas, rutaColumna);

        var salida = new List<int>();
        if (condiciones.Any(c => c.codigos == null)) return salida;

        var filtros = ArmarFiltros();
        for (var r = 0; r < _datos.Filas; r++)
        {
            if (!PasaFiltros(filtros, r)) continue;
            var cumple = true;
            foreach (var (codigos, codigo) in condiciones)
                if (codigos[r] != codigo) { cumple = false; break; }
            if (cumple) salida.Add(r);
        }
        return salida;
    }

    // ---- Columnas del resultado ----

    /// <summary>
    /// Columnas del resultado y su encabezado: un miembro abierto emite a sus hijos y después su
    /// propio subtotal; al final va el Total general. Con más de una medida, o sin niveles de
    /// columna, se agrega una fila con el nombre de cada medida.
    /// </summary>
    private static void ArmarColumnas(Eje cols, List<CuboMedidaDTO> medidas, PivotResultadoDTO res,
        List<(int Nodo, PivotTipoColumna Tipo)> hojas)
    {
        const int Raiz = 0;
        int m = medidas.Count;
        // With no column levels there are no member header rows; the root would otherwise report
        // depth 0 anyway.
        int filasMiembro = cols.Niveles.Length == 0 ? 0 : cols.ProfundidadMaxima();

        void Emitir(int nodo)
        {
            // Header rows are 0-based: a first-level member (depth 1) goes in row 0.
            var fila = cols.Profundidad(nodo) - 1;
            var ruta = cols.Ruta(nodo);
            if (cols.Abierto(nodo))
            {
                // The first leaf index under this node, recorded before its children are emitted,
                // so the span can be measured after them.
                int prim = hojas.Count;
                foreach (var h in cols.Hijos(nodo)) Emitir(h);

                // Columna y ColSpan cuentan celdas: una por medida en cada columna.
                res.Encabezado.Add(new PivotEncabezadoDTO
                {
                    Etiqueta = cols.Etiqueta(nodo), Fila = fila, Columna = prim * m,
                    ColSpan = (hojas.Count - prim) * m, Ruta = ruta, Expandible = true, Expandida = true
                });
                res.Encabezado.Add(new PivotEncabezadoDTO
                {
                    Etiqueta = "Total " + cols.Etiqueta(nodo), Fila = fila, Columna = hojas.Count * m,
                    ColSpan = m, RowSpan = filasMiembro - fila, Ruta = ruta, Tipo = "Subtotal"
                });
                res.Columnas.Add(new PivotColumnaDTO { Ruta = ruta, Tipo = PivotTipoColumna.Subtotal });
                hojas.Add((nodo, PivotTipoColumna.Subtotal));
                return;
            }

            res.Encabezado.Add(new PivotEncabezadoDTO
            {
                Etiqueta = cols.Etiqueta(nodo), Fila = fila, Columna = hojas.Count * m,
                ColSpan = m, RowSpan = filasMiembro - fila, Ruta = ruta, Expandible = cols.Expandible(nodo)
            });
            res.Columnas.Add(new PivotColumnaDTO { Ruta = ruta, Tipo = PivotTipoColumna.Hoja });
            hojas.Add((nodo, PivotTipoColumna.Hoja));
        }

        // With a single measure its name is left out, unless there are no column levels, in which
        // case the measure name is the only header.
        bool mostrarMedidas = m > 1 || filasMiembro == 0;
        int filasEnc = filasMiembro + (mostrarMedidas ? 1 : 0);
        res.FilasEncabezado = filasEnc;

        if (filasMiembro > 0)
        {
            foreach (var h in cols.Hijos(Raiz)) Emitir(h);
            res.Encabezado.Add(new PivotEncabezadoDTO
            {
                Etiqueta = "Total general", Fila = 0, Columna = hojas.Count * m, ColSpan = m,
                RowSpan = filasMiembro, Tipo = "Total"
            });
        }
        res.Columnas.Add(new PivotColumnaDTO { Tipo = PivotTipoColumna.Total });
        // The Total column is always added, even with no column levels; it is then the only column
        // and points at the root.
        hojas.Add((Raiz, PivotTipoColumna.Total));

        if (!mostrarMedidas) return;
        for (var h = 0; h < hojas.Count; h++)
            for (var i = 0; i < m; i++)
                res.Encabezado.Add(new PivotEncabezadoDTO
                {
                    Etiqueta = medidas[i].Nombre, Fila = filasEnc - 1, Columna = h * m + i,
                    Tipo = "Medida", Medida = i
                });
    }

    // ---- Filtro, orden, campos calculados ----

    private bool[] OrdenPorEtiqueta(List<string> niveles)
    {
        var desc = new HashSet<string>(_layout.Orden.CamposDescendentes.SelectMany(_esquema.NivelesDe),
                                       StringComparer.OrdinalIgnoreCase);
        return niveles.Select(desc.Contains).ToArray();
    }

    /// <summary>Una tabla de aceptación por código para cada filtro.</summary>
    private (int[] codigos, bool[] acepta)[] ArmarFiltros()
    {
        var f = new List<(int[] codigos, bool[] acepta)>();
        foreach (var fil in _layout.Filtros)
        {
            // A value list that includes nothing (empty and not excluded) stays a filter, and it
            // rejects every record.
            if (fil.Valores.Count == 0 && fil.Excluir) continue;            // excluir nada, sin efecto
            var nivel = _esquema.Nivel(_datos, fil.Campo);
            var acepta = new bool[nivel.Etiquetas.Length];
            // Every code starts as the opposite of the filter's mode: rejected when including,
            // accepted when excluding. The listed values then flip their own codes.
            Array.Fill(acepta, fil.Excluir);
            foreach (var v in fil.Valores)
            {
                var cod = nivel.CodigoDe(v);
                // Values that are unknown for the level are ignored.
                if (cod >= 0) acepta[cod] = !fil.Excluir;
            }
            f.Add((nivel.Codigos, acepta));
        }
        return f.ToArray();
    }

    private static bool PasaFiltros((int[] codigos, bool[] acepta)[] filtros, int fila)
    {
        foreach (var (codigos, acepta) in filtros)
            if (!acepta[codigos[fila]]) return false;
        return true;
    }

    // ---- Volcado ----

    /// <summary>
    /// Un acumulador por campo y agregado, compartido por las medidas que lo piden. Las
    /// calculadas se evalúan sobre los acumuladores de las medidas que nombran y no recorren
    /// el dataset.
    /// </summary>
    private sealed class Calculo
    {
        private readonly int[] _base;
        private readonly (CuboFormula Formula, int[] Refs)?[] _formulas;
        private readonly double?[] _buffer;

        public List<Acumulador> Acumuladores { get; } = [];

        public Calculo(PivotMotor motor, List<CuboMedidaDTO> medidas)
        {
            var indice = new Dictionary<(string Campo, PivotAgregado Agregado), int>();

            int Basico(PivotMedidaDTO m)
            {
                // Measures are merged by upper-cased field and aggregate, so two measures over the
                // same field share one accumulator, and the references inside formulas reuse them
                // too.
                var clave = ((m.Campo ?? string.Empty).ToUpperInvariant(), m.Agregado);
                if (!indice.TryGetValue(clave, out var i))
                {
                    i = Acumuladores.Count;
                    Acumuladores.Add(motor.CrearAcumulador(m));
                    indice[clave] = i;
                }
                return i;
            }

            _base = new int[medidas.Count];
            _formulas = new (CuboFormula, int[])?[medidas.Count];
            var maxRefs = 0;
            for (var i = 0; i < medidas.Count; i++)
            {
                var m = medidas[i];
                if (m.Agregado != PivotAgregado.Calculada) { _base[i] = Basico(m); continue; }

                // The result of TryParse is not checked here; f is used as it comes back.
                CuboFormula.TryParse(m.Formula, out var f, out _);
                var refs = f.Referencias.Select(r => Basico(motor._esquema.MedidaPorNombre(r))).ToArray();
                _formulas[i] = (f, refs);
                _base[i] = -1;
                maxRefs = Math.Max(maxRefs, refs.Length);
            }
            // One buffer sized for the largest formula is reused on every call, so Valor is not
            // reentrant.
            _buffer = new double?[maxRefs];
        }

        /// <summary>
        /// Valor de la medida en la celda: el de su acumulador o, en una calculada, la fórmula
        /// evaluada sobre los de sus referencias.
        /// </summary>
        public double? Valor(int medida, int celda)
        {
            var b = _base[medida];
            if (b >= 0) return Acumuladores[b].Valor(celda);

            var (f, refs) = _formulas[medida]!.Value;
            for (var i = 0; i < refs.Length; i++) _buffer[i] = Acumuladores[refs[i]].Valor(celda);
            // Only the first refs.Length slots belong to this formula; anything left in the rest
            // of the buffer from an earlier formula is ignored.
            return f.Evaluar(_buffer.AsSpan(0, refs.Length));
        }
    }

    private Acumulador CrearAcumulador(PivotMedidaDTO m) => m.Agregado switch
    {
        PivotAgregado.Cantidad => new AcumCantidad(),
        PivotAgregado.CantidadDistintos => new AcumDistintos(_esquema.Nivel(_datos, m.Campo).Codigos),
        _ => ((CuboColumnaNumero)_datos.Columna(m.Campo)).Valores switch
            {
                var v => m.Agregado switch
                {
                    PivotAgregado.Suma => new AcumSuma(v),
                    PivotAgregado.Promedio => new AcumPromedio(v),
                    PivotAgregado.Minimo => new AcumExtremo(v, false),
                    PivotAgregado.Maximo => new AcumExtremo(v, true),
                    _ => new AcumMediana(v)
                }
            }
    };

    private abstract class Acumulador
    {
        public abstract void Crecer(int celdas);
        public abstract void Sumar(int celda, int fila);
        public abstract double? Valor(int celda);

        protected static void Asegurar<T>(ref T[] arr, int n, T inicial = default!)
        {
            if (arr.Length >= n) return;
            var viejo = arr.Length;
            // Capacity at least doubles (plus 64), so growing by one cell at a time costs
            // amortized O(1).
            Array.Resize(ref arr, Math.Max(n, viejo * 2 + 64));
            // Filling is skipped when the start value is the default, because Array.Resize already
            // zeroes the new slots; min/max, though, need NaN.
            if (!EqualityComparer<T>.Default.Equals(inicial, default))
                Array.Fill(arr, inicial, viejo, arr.Length - viejo);
        }
    }

    /// <summary>Cantidad de datos: no toca la columna, y así también sirve para columnas de texto.</summary>
    private sealed class AcumCantidad : Acumulador
    {
        private long[] _n = [];
        public override void Crecer(int celdas) => Asegurar(ref _n, celdas, 0L);
        public override void Sumar(int celda, int fila) => _n[celda]++;
        /// <summary>
        /// A count is never null: a cell that exists has at least one record.
        /// </summary>
        public override double? Valor(int celda) => _n[celda];
    }

    private sealed class AcumSuma(double[] valores) : Acumulador
    {
        private double[] _s = [];
        private bool[] _hay = [];
        public override void Crecer(int celdas) { Asegurar(ref _s, celdas, 0d); Asegurar(ref _hay, celdas, false); }
        public override void Sumar(int celda, int fila)
        {
            var v = valores[fila];
            if (double.IsNaN(v)) return;
            _s[celda] += v;
            _hay[celda] = true;
        }
        // Null cuando no hubo datos: una suma vacía no debe mostrarse como un cero.
        public override double? Valor(int celda) => _hay[celda] ? _s[celda] : null;
    }

    private sealed class AcumPromedio(double[] valores) : Acumulador
    {
        private double[] _s = [];
        private long[] _n = [];
        public override void Crecer(int celdas) { Asegurar(ref _s, celdas, 0d); Asegurar(ref _n, celdas, 0L); }
        public override void Sumar(int celda, int fila)
        {
            var v = valores[fila];
            if (double.IsNaN(v)) return;
            _s[celda] += v;
            _n[celda]++;
        }
        public override double? Valor(int celda) => _n[celda] > 0 ? _s[celda] / _n[celda] : null;
    }

    private sealed class AcumExtremo(double[] valores, bool esMaximo) : Acumulador
    {
        private double[] _v = [];
        /// <summary>
        /// NaN marks "no value yet", so the first real value always wins, whatever its sign.
        /// </summary>
        public override void Crecer(int celdas) => Asegurar(ref _v, celdas, double.NaN);
        public override void Sumar(int celda, int fila)
        {
            var v = valores[fila];
            if (double.IsNaN(v)) return;
            var actual = _v[celda];
            if (double.IsNaN(actual) || (esMaximo ? v > actual : v < actual)) _v[celda] = v;
        }
        public override double? Valor(int celda) => double.IsNaN(_v[celda]) ? null : _v[celda];
    }

    private sealed class AcumDistintos(int[] codigos) : Acumulador
    {
        private HashSet<int>[] _s = [];
        public override void Crecer(int celdas) => Asegurar(ref _s, celdas);
        public override void Sumar(int celda, int fila) => (_s[celda] ??= []).Add(codigos[fila]);
        /// <summary>
        /// Null when no record reached this cell.
        /// </summary>
        public override double? Valor(int celda) => _s[celda]?.Count;
    }

    private sealed class AcumMediana(double[] valores) : Acumulador
    {
        private List<double>[] _v = [];
        /// <summary>
        /// The median is cached per cell, because it sorts the list in place; accumulating into a
        /// cell after it has been read would leave the cached value stale.
        /// </summary>
        private readonly Dictionary<int, double?> _calculada = new();
        public override void Crecer(int celdas) => Asegurar(ref _v, celdas);
        public override void Sumar(int celda, int fila)
        {
            var v = valores[fila];
            if (!double.IsNaN(v)) (_v[celda] ??= []).Add(v);
        }
        public override double? Valor(int celda)
        {
            if (_calculada.TryGetValue(celda, out var c)) return c;
            var lista = _v[celda];
            double? mediana = null;
            if (lista != null && lista.Count > 0)
            {
                lista.Sort();
                var n = lista.Count / 2;
                // For an even count the two middle values are averaged: with [1, 3, 5, 7] the
                // median is (3+5)/2 = 4.
                mediana = lista.Count % 2 == 1 ? lista[n] : (lista[n - 1] + lista[n]) / 2d;
            }
            _calculada[celda] = mediana;
            return mediana;
        }
    }

    /// <summary>
    /// "Mostrar como": porcentajes sobre totales o sobre el padre de la fila, variación contra
    /// la columna anterior, acumulado a lo largo de la fila y puesto entre las hermanas.
    /// </summary>
    private sealed class MostrarComo
    {
        private readonly Eje _filas;
        private readonly List<(int Nodo, PivotTipoColumna Tipo)> _hojas;
        private readonly Func<int, int, int, double?> _crudo;
        // Por hoja: la anterior del mismo tipo y profundidad, y el padre con el que se acumula.
        // -1 donde no hay.
        private readonly int[] _anterior;
        private readonly int[] _grupo;
        private readonly Dictionary<int, double> _acumulados = [];
        private readonly Dictionary<(int Padre, int Hoja, int Medida), double[]> _rankings = [];

        public MostrarComo(Eje filas, Eje cols, List<(int Nodo, PivotTipoColumna Tipo)> hojas,
            Func<int, int, int, double?> crudo)
        {
            _filas = filas;
            _hojas = hojas;
            _crudo = crudo;
            _anterior = new int[hojas.Count];
            _grupo = new int[hojas.Count];

            // La columna Total no tiene anterior ni grupo; solo las hojas se acumulan bajo su padre.
            var ultimo = new Dictionary<(PivotTipoColumna Tipo, int Prof), int>();
            for (var h = 0; h < hojas.Count; h++)
            {
                var (nodo, tipo) = hojas[h];
                if (tipo == PivotTipoColumna.Total)
                {
                    _anterior[h] = -1;
                    _grupo[h] = -1;
                    continue;
                }

                // The previous column is the last one of the same type and depth, so a subtotal is
                // compared with the earlier subtotal and a leaf with the earlier leaf, even across
                // parents.
                var clave = (tipo, cols.Profundidad(nodo));
                _anterior[h] = ultimo.TryGetValue(clave, out var a) ? a : -1;
                ultimo[clave] = h;
                // Leaves under the same column parent share a running total, which restarts at
                // each new parent.
                _grupo[h] = tipo == PivotTipoColumna.Hoja ? cols.Padre(nodo) : -1;
            }
        }

        public void EmpezarFila() => _acumulados.Clear();

        public double? Valor(PivotMostrarComo como, int nf, int h, int m, double? crudo)
        {
            int nc = _hojas[h].Nodo;
            return como switch
            {
                PivotMostrarComo.PorcentajeTotal => Dividir(crudo, _crudo(0, 0, m)),
                PivotMostrarComo.PorcentajeValorColumna => Dividir(crudo, _crudo(nf, 0, m)),
                PivotMostrarComo.PorcentajeValorFila => Dividir(crudo, _crudo(0, nc, m)),

                // Sobre el padre de la fila; la fila Total se divide por sí misma.
                PivotMostrarComo.PorcentajeValorNodoColumna =>
                    nf == 0 ? Dividir(crudo, crudo) : Dividir(crudo, _crudo(_filas.Padre(nf), nc, m)),

                PivotMostrarComo.VarMesActualVsAnterior => Variacion(nf, h, m, crudo),
                PivotMostrarComo.VarMesActualVsAnteriorPorcentaje => VariacionPorcentaje(nf, h, m, crudo),

                PivotMostrarComo.Acumulado => Acumulado(h, crudo),
                PivotMostrarComo.Rank => Puesto(nf, h, m, crudo),

                _ => crudo
            };
        }

        // Contra la columna anterior; sin valor en ninguna de las dos, no hay variación.
        private double? Variacion(int nf, int h, int m, double? crudo)
        {
            if (_anterior[h] < 0) return null;
            var ant = _crudo(nf, _hojas[_anterior[h]].Nodo, m);
            // A missing side counts as 0 when the other has a value: 10 against nothing gives 10.
            return crudo != null || ant != null ? (crudo ?? 0d) - (ant ?? 0d) : null;
        }

        private double? VariacionPorcentaje(int nf, int h, int m, double? crudo)
        {
            if (_anterior[h] < 0) return null;
            var ant = _crudo(nf, _hojas[_anterior[h]].Nodo, m);
            // Divided by the absolute value, so the sign follows the direction of the change even
            // when the earlier value is negative: -10 → -5 gives +50%.
            return ant is { } a && a != 0d ? ((crudo ?? 0d) - a) / Math.Abs(a) : null;
        }

        private double? Acumulado(int h, double? crudo)
        {
            var g = _grupo[h];
            if (g < 0) return crudo;
            // Empty cells add nothing, but they still show the running total reached so far.
            if (crudo != null) _acumulados[g] = _acumulados.GetValueOrDefault(g) + crudo.Value;
            return _acumulados.TryGetValue(g, out var acc) ? acc : null;
        }

        // Sin dividendo, sin divisor o con divisor cero no hay porcentaje.
        private static double? Dividir(double? a, double? b) => a is null || b is not { } d || d == 0 ? null : a / d;

        private double? Puesto(int nf, int h, int m, double? v)
        {
            // The total row and "Otros" rows get no rank; hidden rows never get this far because
            // they are not walked.
            if (v == null || nf == 0 || _filas.EsResto(nf)) return null;
            // Se compara con las hermanas visibles de la fila, en la misma columna.
            var padre = _filas.Padre(nf);
            if (!_rankings.TryGetValue((padre, h, m), out var orden))
            {
                var nc = _hojas[h].Nodo;
                orden = _filas.Hermanas(padre).Select(x => _crudo(x, nc, m)).Where(x => x != null)
                              .Select(x => x!.Value).OrderByDescending(x => x).ToArray();
                _rankings[(padre, h, m)] = orden;
            }

            // Competencia "1224": el puesto es uno más que los que miden más, así que se busca la
            // primera posición que no es mayor al valor.
            int lo = 0, hi = orden.Length;
            // Lower bound over the descending list: for [9, 7, 7, 3] the value 7 stops at position
            // 1, so its rank is 2, and 3 stops at 3, giving rank 4.
            while (lo < hi) { int mid = (lo + hi) / 2; if (orden[mid] > v.Value) lo = mid + 1; else hi = mid; }
            return lo + 1;
        }
    }

    private sealed class Eje
    {
        public const int Raiz = 0;
        private readonly List<int> _padre, _codigo, _prof;
        private readonly List<bool> _abierto;
        private readonly List<string> _clave;
        private readonly Dictionary<long, int> _hijo;
        private List<List<int>?>? _hijos;
        private readonly HashSet<int> _ocultos;
        private readonly Dictionary<int, string> _etiquetaResto;
        public CuboNivel[] Niveles { get; }
        private readonly HashSet<int> _nivelesTodos;
        private readonly HashSet<string> _rutas, _colapsadas;
        private readonly HashSet<(int Nivel, string Valor)> _miembros;

        public Eje(CuboNivel[] niveles, PivotExpansionDTO exp)
        {
            // Node 0 is the root: it has no parent, code -1, depth 0, and it is always open.
            _padre = [-1]; _codigo = [-1]; _prof = [0]; _abierto = [true]; _clave = [string.Empty];
            _hijo = [];
            _ocultos = [];
            _etiquetaResto = [];
            Niveles = niveles;
            _nivelesTodos = exp.NivelesTodos.ToHashSet();
            // Las rutas del cliente se comparan sin espacios de cola y sin distinguir mayúsculas.
            _rutas = exp.Rutas.Select(Clave).ToHashSet(StringComparer.OrdinalIgnoreCase);
            _colapsadas = exp.Colapsadas.Select(Clave).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // (nivel, etiqueta sin espacios de cola y en mayúsculas).
            _miembros = exp.Miembros.Select(m => (m.Nivel, m.Valor.TrimEnd().ToUpperInvariant())).ToHashSet();
        }

        public int Cantidad => _padre.Count;

        private static string Clave(IEnumerable<string> ruta) => string.Join(SepRuta, ruta.Select(s => s.TrimEnd()));

        /// <summary>
        /// Llena <paramref name="anc"/> con la raíz y los nodos del registro, bajando mientras el
        /// nodo esté abierto, y crea los que faltan. Devuelve cuántos llenó.
        /// </summary>
        public int Ubicar(int fila, int[] anc)
        {
            int nodo = Raiz, i = 0;
            anc[i++] = Raiz;
            for (var n = 0; n < Niveles.Length; n++)
            {
                // The root always lets the first level through; below that, the descent stops at
                // the first closed node, so its records are added to it and not to its children.
                if (n > 0 && !_abierto[nodo]) break;
                nodo = Hijo(nodo, Niveles[n].Codigos[fila]);
                anc[i++] = nodo;
            }
            return i;
        }

        private int Hijo(int padre, int codigo)
        {
            // Packed the same way as the cell keys: parent in the high half, code in the low half.
            long clave = (long)padre << 32 | (uint)codigo;
            if (_hijo.TryGetValue(clave, out var h)) return h;

            h = _padre.Count;
            var prof = _prof[padre] + 1;
            var niv = prof - 1;
            var etiqueta = Niveles[niv].Etiquetas[codigo];
            // The key is built from trimmed labels joined by SepRuta, the same form Clave
            // produces, so paths sent by the client can match it.
            var clave2 = padre == Raiz ? etiqueta.TrimEnd() : _clave[padre] + SepRuta + etiqueta.TrimEnd();
            // Abierto si no es el último nivel, no se colapsó y se pidió abrir su nivel, su ruta
            // o su miembro: colapsar gana.
            bool abierto = prof < Niveles.Length
                && !_colapsadas.Contains(clave2)
                && (_nivelesTodos.Contains(niv) || _rutas.Contains(clave2)
                    || _miembros.Contains((niv, etiqueta.TrimEnd().ToUpperInvariant())));

            _padre.Add(padre); _codigo.Add(codigo); _prof.Add(prof); _abierto.Add(abierto); _clave.Add(clave2);
            _hijo[clave] = h;
            // Si el índice de hijos ya se construyó, el nodo nuevo se anota en su padre.
            if (_hijos != null)
            {
                // Every node needs a slot, even a leaf, so that _hijos stays indexed by node.
                _hijos.Add(null);
                (_hijos[padre] ?? (_hijos[padre] = [])).Add(h);
            }
            return h;
        }

        /// <summary>
        /// Crea, bajo cada nodo de esa profundidad (la raíz o los abiertos), los hijos de las
        /// tuplas dadas, bajando mientras el nodo esté abierto.
        /// </summary>
        public void Tocar(int profundidad, List<int[]> tuplas)
        {
            if (tuplas.Count == 0) return;
            var niveles = new List<int>();
            for (var i = 0; i < _padre.Count; i++)
                if (_prof[i] == profundidad && (i == Raiz || (_abierto[i] && _codigo[i] >= 0))) niveles.Add(i);
            foreach (var n in niveles)
                foreach (var t in tuplas)
                {
                    int nodo = n;
                    for (var i = 0; i < t.Length; i++) { if (i > 0 && !_abierto[nodo]) break; nodo = Hijo(nodo, t[i]); }
                }
        }

        /// <summary>
        /// En cada nodo del nivel de la regla deja visibles solo los primeros hijos por la medida
        /// (los sin valor al final); los demás se ocultan y, si se pide, se juntan en un "Otros".
        /// Devuelve, para cada oculto, su nodo "Otros".
        /// </summary>
        public Dictionary<int, int> AplicarTopN(List<PivotTopNDTO> reglas, Func<int, int, double?> valor)
        {
            var enResto = new Dictionary<int, int>();
            // This forces the children index to be built, which NuevoResto depends on.
            Hijos(Raiz);
            // Rules run from shallow levels to deep ones, so children of a node that is already
            // hidden are skipped.
            foreach (var r in reglas.OrderBy(r => r.Nivel))
            {
                // n is taken before the loop, so "Otros" nodes added in this pass are not visited
                // again.
                for (int n = _padre.Count, i = 0; i < n; i++)
                {
                    if (_prof[i] != r.Nivel || _etiquetaResto.ContainsKey(i) || EstaOculto(i)) continue;
                    var hermanos = _hijos![i];
                    if (hermanos == null || hermanos.Count == 0 || hermanos.Count <= r.Cantidad) continue;

                    var meds = hermanos.ToDictionary(x => x, x => valor(x, r.Medida));
                    // Nodes without a value always sort last, whichever direction is chosen, so
                    // they are hidden first.
                    var lugar = hermanos.OrderBy(x => meds[x] == null)
                                        .ThenBy(x => r.Menores ? meds[x].GetValueOrDefault() : -meds[x].GetValueOrDefault())
                                        .Skip(r.Cantidad).ToList();

                    foreach (var x in lugar) _ocultos.Add(x);
                    if (r.AgruparResto && lugar.Count > 0)
                    {
                        // The label carries the count of hidden members, for example "Otros (12)".
                        var resto = NuevoResto(i, $"Otros ({lugar.Count:N0})");
                        foreach (var x in lugar) enResto[x] = resto;
                    }
                }
            }
            return enResto;
        }

        private bool EstaOculto(int nodo)
        {
            for (int n = nodo; n != Raiz && n >= 0; n = _padre[n])
                if (_ocultos.Contains(n)) return true;
            return false;
        }

        private int NuevoResto(int padre, string etiqueta)
        {
            int nodo = _padre.Count;
            _padre.Add(padre); _codigo.Add(-1); _prof.Add(_prof[padre] + 1);
            _abierto.Add(false);
            // The \x02 prefix keeps the key of an "Otros" node apart from that of any real member
            // that has the same label.
            _clave.Add((padre == Raiz ? string.Empty : _clave[padre] + SepRuta) + '\x02' + etiqueta);
            _etiquetaResto[nodo] = etiqueta;
            _hijos!.Add(null);
            (_hijos[padre] ??= []).Add(nodo);
            return nodo;
        }

        public int Padre(int nodo) => nodo == Raiz ? Raiz : _padre[nodo];

        public bool EsResto(int nodo) => _etiquetaResto.ContainsKey(nodo);

        /// <summary>Hijos visibles que no son un "Otros".</summary>
        public IEnumerable<int> Hermanas(int padre) =>
            Hijos(padre).Where(h => !_ocultos.Contains(h) && !_etiquetaResto.ContainsKey(h));

        public int Profundidad(int nodo) => _prof[nodo];

        public int ProfundidadMaxima() => _prof.Max();

        /// <summary>
        /// "Otros" nodes (code -1), the root and nodes on the last level can never be expanded.
        /// </summary>
        public bool Expandible(int nodo) => nodo != Raiz && _codigo[nodo] >= 0 && _prof[nodo] < Niveles.Length;

        /// <summary>
        /// An open node with no children counts as a leaf, so it gets no subtotal and no block.
        /// </summary>
        public bool Abierto(int nodo) => Expandible(nodo) && _abierto[nodo] && Hijos(nodo).Count > 0;

        /// <summary>Un nodo abierto cierra la suma de su bloque con su propio renglón.</summary>
        public bool EsSubtotal(int nodo) => Abierto(nodo);

        public string Etiqueta(int nodo)
        {
            if (nodo == Raiz) return "Total general";
            return _etiquetaResto.TryGetValue(nodo, out var resto) ? resto : Niveles[_prof[nodo] - 1].Etiquetas[_codigo[nodo]];
        }

        /// <summary>Etiquetas desde la raíz hasta el nodo.</summary>
        public List<string> Ruta(int nodo)
        {
            var r = new List<string>(_prof[nodo]);
            while (nodo != Raiz) { r.Add(Etiqueta(nodo)); nodo = _padre[nodo]; }
            r.Reverse();
            return r;
        }

        public List<int> Hijos(int nodo)
        {
            if (_hijos == null)
            {
                _hijos = new List<List<int>?>(_padre.Count);
                for (var i = 0; i < _padre.Count; i++) _hijos.Add(null);
                for (var i = 1; i < _padre.Count; i++)
                    (_hijos[_padre[i]] ??= []).Add(i);
            }
            return _hijos[nodo] ?? [];
        }

        public int Buscar(List<string> ruta)
        {
            if (ruta == null || ruta.Count == 0) return Raiz;
            // Se compara como las claves de los nodos: sin espacios de cola ni mayúsculas.
            var key = Clave(ruta);
            // A linear search over all the keys, case-insensitive; index 0 (the root, with key "")
            // never counts as a match.
            var i = _clave.FindIndex(c => string.Equals(c, key, StringComparison.OrdinalIgnoreCase));
            return i > 0 ? i : Raiz;
        }

        public void Ordenar(bool[] descPorNivel, Func<int, double?>? porValor, bool valorDescendente = true)
        {
            // Con orden por valor, los hermanos van por el valor (los nulos siempre al final) y, a
            // igualdad, por etiqueta; si no, por etiqueta en el sentido de su nivel.
            Hijos(Raiz);
            foreach (var hijos in _hijos!)
            {
                // This includes the root's children list and every list built later; lists with a
                // single element are left alone.
                if (hijos is not { Count: > 1 }) continue;
                var prof = _prof[hijos[0]];
                var orden = Niveles[prof - 1].Orden;
                if (porValor != null)
                {
                    var claves = hijos.ToDictionary(h => h, porValor);
                    hijos.Sort((a, b) =>
                    {
                        var (x, y) = (claves[a], claves[b]);
                        // Nulls go last whatever the direction; among non-null values, ties fall
                        // back to the ascending label order.
                        if ((x is null) != (y is null)) return x is null ? 1 : -1;
                        var z = valorDescendente ? Nullable.Compare(y, x) : Nullable.Compare(x, y);
                        return z != 0 ? z : orden[_codigo[a]].CompareTo(orden[_codigo[b]]);
                    });
                    continue;
                }
                bool desc = descPorNivel[prof - 1];
                hijos.Sort((a, b) => { var c = orden[_codigo[a]].CompareTo(orden[_codigo[b]]); return desc ? -c : c; });
            }
        }

        public void Recorrer(int nodo, List<int> salida)
        {
            foreach (var h in Hijos(nodo))
            {
                // Hidden nodes are skipped together with everything under them.
                if (_ocultos.Contains(h)) continue;
                salida.Add(h);
                if (Abierto(h)) Recorrer(h, salida);
            }
        }

        public PivotFilaDTO Fila(int nodo) => nodo == Raiz
            ? new PivotFilaDTO { Etiqueta = Niveles.Length == 0 ? "Total" : "Total general", Nivel = -1 }
            : new PivotFilaDTO { Ruta = Ruta(nodo), Etiqueta = Etiqueta(nodo), Nivel = _prof[nodo] - 1,
                Expandible = Expandible(nodo), Expandida = Abierto(nodo), EsResto = _etiquetaResto.ContainsKey(nodo) };
    }
}
