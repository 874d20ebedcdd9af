/*
 * Builds the grouped visuals: axis-by-series charts, the earlier-period reference series, tables
 * with per-row trends, the hierarchical matrix, heat map, two-level treemap and scatter. Each one
 * resolves its fields to Ref objects, filters rows from the security base, groups them with
 * Agrupar and evaluates the measures per group. Totals, subtotals and «Otros» buckets are built by
 * merging Acum objects and evaluating once, so ratios and averages are computed over the merged
 * rows. Everything is written into the TableroResultadoDTO passed in, and bad requests throw
 * FormatException.
 */
using System.Globalization;
using SabioAPI.Services.Cubos;
using QuataTia.DTOs.Tableros;

namespace SabioAPI.Services.Tableros;

internal sealed partial class TableroMotor
{
    /// <summary>Dos dimensiones y una medida: columnas agrupadas o series apiladas.</summary>
    private void PorEjeYSerie(TableroVisualDTO v, Ref eje, Ref serie, Valor valor,
        List<Lector> lectores, int[] filas, int? top, TableroResultadoDTO r)
    {
        // Keys here are (axis code, series code, 0, 0).
        Dictionary<Grupo, Acum> grupos = Agrupar(filas, [eje, serie], lectores);

        // Ordenar por lo que cada eje suma en todas sus series.
        var porEje = new Dictionary<int, Acum>();
        var porSerie = new Dictionary<int, Acum>();
        // Each pair's accumulator is merged into a per-axis and a per-series total. Axis order and
        // series ranking then use the measure over all of a member's rows, not a sum of evaluated
        // cells.
        foreach ((Grupo g, Acum a) in grupos)
        {
            // The lookup or the assignment expression yields the accumulator, creating it the
            // first time a code is seen.
            Acum extraE = porEje.TryGetValue(g.A, out Acum? ae)
                ? ae : porEje[g.A] = new Acum(lectores.Count);
            Acum extraS = porSerie.TryGetValue(g.B, out Acum? aser)
                ? aser : porSerie[g.B] = new Acum(lectores.Count);
            extraE.Sumar(a);
            extraS.Sumar(a);
        }

        // Dates default to their natural order, other fields to descending value.
        List<int> orden = Ordenar(v, eje, porEje.Keys,
            k => Evaluar(valor, porEje[k], lectores));

        // Las series mayores se dibujan una por una; las demás van juntas en «Otros».
        Dictionary<int, double> serieVals = porSerie.ToDictionary(
            p => p.Key, p => Evaluar(valor, p.Value, lectores).GetValueOrDefault(double.MinValue));
        // Largest series first; with MaxSeries at 8, the ninth and later series go into one
        // combined «Otros» series.
        List<int> serieOrden = [.. serieVals.Keys.OrderByDescending(k => serieVals[k])];

        (List<int> visibles, List<int> fuera) = Recortar(v, eje, orden, top);
        List<int> seriesTop = [.. serieOrden.Take(MaxSeries)];
        List<int> seriesResto = [.. serieOrden.Skip(MaxSeries)];
        // Which date series make the cut is still decided by value; only the kept ones are
        // re-sorted by code, the date field's natural order.
        if (serie.EsFecha) // cronológica para leerse como recorrido
        {
            seriesTop = [.. seriesTop.OrderBy(k => k)];
        }

        // Counts every axis member, before trimming.
        r.TotalCategorias = orden.Count;
        r.Categorias = [.. visibles.Select(eje.Etiqueta)];
        r.Claves = [.. visibles.Select(eje.Clave)];
        // The extra category has an empty key and appears only when Recortar left members out and
        // the visual asks for «Otros».
        if (fuera.Count > 0 && v.Otros)
        {
            r.Categorias.Add("Otros");
            r.Claves.Add(string.Empty);
        }
        foreach (int s in seriesTop)
        {
            var serieD = new TableroSerieDTO
            {
                Nombre = serie.Etiqueta(s),
                Clave = serie.Clave(s),
                Formato = valor.Formato,
                Valores = [.. visibles.Select(k => SumaDe([k], [s]))],
            };
            // Adds one point over all trimmed axis members, so Valores stays the same length as
            // Categorias.
            if (fuera.Count > 0 && v.Otros)
            {
                serieD.Valores.Add(SumaDe(fuera, [s]));
            }
            r.Series.Add(serieD);
        }
        // Each point of this series merges every left-out series for that axis member.
        if (seriesResto.Count > 0)
        {
            var otra = new TableroSerieDTO
            {
                Nombre = "Otros",
                Formato = valor.Formato,
                Valores = [.. visibles.Select(k => SumaDe([k], seriesResto))],
            };
            if (fuera.Count > 0 && v.Otros)
            {
                otra.Valores.Add(SumaDe(fuera, seriesResto));
            }
            r.Series.Add(otra);
        }

        // Looks up every (axis, series) pair in the block, merges those present and evaluates
        // once. Example for an average: sums 10 over 1 row and 30 over 2 rows give 40 / 3 ≈ 13.33,
        // while averaging the two results (10 and 15) would give 12.5.
        double? SumaDe(IEnumerable<int> ejes, IEnumerable<int> miembrosSerie)
        {
            // Se acumula sobre el bloque y se evalúa una vez: así una medida que divide
            // sale bien.
            var acc = new Acum(lectores.Count);
            bool anda = false;
            foreach (int e in ejes)
            {
                foreach (int m in miembrosSerie)
                {
                    if (grupos.TryGetValue(new Grupo(e, m, 0, 0), out Acum? a))
                    {
                        acc.Sumar(a);
                        anda = true;
                    }
                }
            }
            // With no pair holding rows the cell is null, not zero.
            return anda ? Evaluar(valor, acc, lectores) : null;
        }
    }

    /// <summary>
    /// La serie de referencia: misma cifra, mismos filtros, el período anterior.
    /// </summary>
    private void SerieAnterior(TableroVisualDTO v, Ref eje, Valor valor,
        List<Lector> lectores, List<TableroFiltroDTO> filtros, List<int> visibles,
        TableroResultadoDTO r)
    {
        // Needs an active period on the same date column as the axis; a period on another date
        // field leads to the warning.
        if (PeriodoActivo(filtros) is not var (campo, rango, nombre) ||
            !string.Equals(campo, eje.Campo, StringComparison.OrdinalIgnoreCase))
        {
            r.Aviso = "Para comparar hace falta un período: un segmentador de fecha o un " +
                      "filtro de período.";
            return;
        }

        (DateOnly desdeA, DateOnly hastaA) = TableroFechas.Anterior(rango, nombre, v.Comparar);

        // Starts again from _base with the same filters. Period filters on that column are dropped
        // and the earlier range replaces them, so every other filter still applies.
        int[] filas = Filtrar(_base, filtros, null, campo, (desdeA, hastaA));
        // Grouped by the axis only, so keys are (axis code, 0, 0, 0).
        Dictionary<Grupo, Acum> grupos = Agrupar(filas, [eje], lectores);
        // Los puntos salen alineados con la serie nueva por su lugar en el calendario,
        // no por el orden de las categorías.
        string nv = eje.Nivel!;
        // oNuevo is the ordinal of the current range's first period and oPrevio that of the
        // earlier range's. Example: with 120 and 108, a shown point at ordinal 122 looks up 108 +
        // (122 − 120) = 110.
        int oNuevo = TableroFechas.Ordinal(nv, TableroFechas.Clave(nv, rango.Item1.DayNumber));
        int oPrevio = TableroFechas.Ordinal(nv, TableroFechas.Clave(nv, desdeA.DayNumber));
        // Earlier groups indexed by their ordinal at the axis level, mapping back to their code.
        var porClave = grupos.Keys.ToDictionary(
            g => TableroFechas.Ordinal(nv, g.A), g => g.A);
        // A missing earlier point is null, so there is exactly one value per shown category.
        double? Por(int k) => porClave.TryGetValue(oPrevio + (TableroFechas.Ordinal(nv, k) - oNuevo), out int g)
            ? Evaluar(valor, grupos[new Grupo(g, 0, 0, 0)], lectores) : null;

        // Referencia marks this as the comparison line; the name depends on whether Comparar is
        // anio_anterior.
        r.Series.Add(new TableroSerieDTO
        {
            Nombre = v.Comparar == "anio_anterior" ? "Año anterior" : "Período anterior",
            Formato = valor.Formato,
            Referencia = true,
            Valores = [.. visibles.Select(k => Por(k))],
        });
    }

    /// <summary>
    /// La tabla: una fila por combinación de dimensiones (hasta 4) y en cada celda la
    /// medida agregada sobre las filas que caen en esa combinación.
    /// </summary>
    private void Tabla(TableroVisualDTO v, List<TableroFiltroDTO> filtros, TableroResultadoDTO r)
    {
        // At most four grouping fields; date fields without a level group by day, and more fields
        // throw.
        var refs = Dimensiones(v, 4);
        (List<Valor> valores, TableroExpresion.Contexto ctx) = Valores(v);
        List<Lector> lectores = Lectores(ctx.Agregados);
        int[] filas = Filtrar(filtros, null);

        // Keys hold up to four codes in dimension order.
        Dictionary<Grupo, Acum> grupos = Agrupar(filas, refs, lectores);
        List<Grupo> orden = OrdenTabla(v, refs, grupos, valores, lectores);
        // v.Top, else TopTabla (100), clamped to 1..MaxFilasTabla (1000). A Top of 5000 shows
        // 1000; 0 shows 1.
        int limite = Math.Clamp(v.Top ?? TopTabla, 1, MaxFilasTabla);
        // Key columns come first and measures after; ColumnasClave says how many leading columns
        // are keys.
        r.Columnas = [.. refs.Select(x => x.Nombre), .. valores.Select(x => x.Nombre)];
        r.ColumnasClave = refs.Count;
        r.Formatos = [.. valores.Select(x => x.Formato)];
        r.Formato = valores.FirstOrDefault()?.Formato;
        r.TotalCategorias = orden.Count;
        // Each row's Campo and Clave come from the first dimension only, whatever the other keys
        // are.
        r.Filas = [.. orden.Take(limite).Select(g => new TableroFilaDTO
        {
            Claves = [.. refs.Select((x, n) => x.Etiqueta(Codigo(g, n)))],
            Campo = refs[0].Id,
            Clave = refs[0].Clave(g.A),
            Valores = [.. valores.Select(x => Evaluar(x, grupos[g], lectores))],
        })];
        // The total row is evaluated once over all filtered rows, not summed from the shown rows,
        // so it also covers rows past the limit.
        if (valores.Count > 0)
        {
            Acum total = Total(filas, lectores);
            r.Total = new TableroFilaDTO
            {
                Claves = ["Total"],
                Valores = [.. valores.Select(x => Evaluar(x, total, lectores))],
            };
        }
        // orden.Count counts every combination, shown or not.
        if (orden.Count > limite)
        {
            r.Aviso = $"Se muestran {limite} de {orden.Count} filas.";
        }

        // La tendencia de cada fila visible, por el mismo corte.
        if (!string.IsNullOrWhiteSpace(v.Tendencia) && valores.Count > 0)
        {
            // Only shown rows get a trend, passed in the same order as r.Filas.
            TendenciaPorFila(v, refs, valores[0], lectores, filas,
                [.. orden.Take(limite)], r);
        }
    }

    /// <summary>
    /// El orden de las filas de la tabla: el que pida el visual; si no pide, las fechas
    /// en el tiempo y lo demás por valor.
    /// </summary>
    private List<Grupo> OrdenTabla(TableroVisualDTO v, List<Ref> refs,
        Dictionary<Grupo, Acum> grupos, List<Valor> valores, List<Lector> lectores)
    {
        // Without an explicit order, tables with no values or a date first dimension go in natural
        // order; others by descending value.
        string orden = string.IsNullOrWhiteSpace(v.Orden)
            ? (valores.Count == 0 || refs[0].EsFecha ? "natural" : "valor_desc")
            : v.Orden;
        // A null value sorts as double.MinValue: last when descending, first when ascending. With
        // no values every row ties at 0.
        double Val(Grupo g) => valores.Count == 0 ? 0
            : Evaluar(valores[0], grupos[g], lectores) ?? double.MinValue;
        // Natural order compares the first three dimensions only. Any unknown order name falls
        // back to descending value.
        return orden switch
        {
            "valor_asc" => [.. grupos.Keys.OrderBy(Val)],
            "nombre" => [.. grupos.Keys.OrderBy(g => refs[0].Etiqueta(g.A),
                StringComparer.CurrentCultureIgnoreCase)],
            "natural" => [.. grupos.Keys.OrderBy(g => refs[0].Orden(g.A))
                .ThenBy(g => refs.Count > 1 ? refs[1].Orden(g.B) : (IComparable)0)
                .ThenBy(g => refs.Count > 2 ? refs[2].Orden(g.C) : (IComparable)0)],
            _ => [.. grupos.Keys.OrderByDescending(Val)],
        };
    }

    /// <summary>
    /// Field text without '|' or ':', an optional '|level' of letters and an optional ':count', as
    /// in FECHA|semana:8.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        @"^(?<campo>[^|:]+)(\|(?<nivel>[a-z]+))?(:(?<n>\d+))?$",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex TendenciaRegex();

    /// <summary>
    /// La línea de tiempo de cada fila: la misma medida agrupada por las dimensiones de la
    /// fila (hasta tres) y el período, en los últimos períodos hasta el más reciente con
    /// datos. Un período sin filas vale cero.
    /// </summary>
    private void TendenciaPorFila(TableroVisualDTO v, List<Ref> refs, Valor valor,
        List<Lector> lectores, int[] filas, List<Grupo> visibles, TableroResultadoDTO r)
    {
        System.Text.RegularExpressions.Match m = TendenciaRegex().Match(v.Tendencia!.Trim());
        if (!m.Success)
        {
            throw new FormatException("La tendencia «" + v.Tendencia + "» se escribe " +
                "FECHA|semana:8 (campo, nivel y cuántos períodos).");
        }
        // The level defaults to semana, is lowercased, and must be in
        // TableroNivelesFecha.Jerarquia.
        string nivel = m.Groups["nivel"].Success
            ? m.Groups["nivel"].Value.ToLowerInvariant() : "semana";
        if (!TableroNivelesFecha.Jerarquia.Contains(nivel))
        {
            throw new FormatException($"La tendencia va por {string.Join(", ",
                TableroNivelesFecha.Jerarquia)}: «{nivel}» no sirve.");
        }
        // The period takes the slot after the row's dimensions in the four-code Grupo, so only
        // three dimensions fit.
        if (refs.Count > 3)
        {
            throw new FormatException(
                "La tendencia por fila admite tablas de hasta 3 dimensiones.");
        }
        // Defaults to 8 and is clamped to 2..24: «:50» gives 24 and «:1» gives 2.
        int cantidad = m.Groups["n"].Success
            ? Math.Clamp(int.Parse(m.Groups["n"].Value, CultureInfo.InvariantCulture), 2, 24) : 8;
        // A missing column and a non-date column get the same message.
        CuboColumna col = _datos.Columna(m.Groups["campo"].Value.Trim())
            ?? throw new FormatException("La tendencia necesita una columna de fecha: «" +
                m.Groups["campo"].Value + "» no lo es.");
        if (col is not CuboColumnaFecha fecha)
        {
            throw new FormatException("La tendencia necesita una columna de fecha: «" +
                m.Groups["campo"].Value + "» no lo es.");
        }
        Ref periodo = Referencia(fecha.Nombre + "|" + nivel);
        // Latest day among the filtered rows. Negative days are treated as no date, so with none
        // the method leaves every row's Tendencia unset.
        int ultimo = filas.Length == 0 ? -1 : filas.Max(i => fecha.Dias[i]);
        if (ultimo < 0)
        {
            return;
        }
        // The list starts with the period that holds the latest day.
        int actual = TableroFechas.Clave(nivel, ultimo);
        var claves = new List<int> { actual };
        // Start of that period; if RangoDeClave gives nothing, the latest day itself.
        DateOnly desde = TableroFechas.RangoDeClave(nivel, actual) is (var d1, _)
            ? d1 : DateOnly.FromDayNumber(ultimo);
        // Steps back one period per turn until there are cantidad keys, with 400 turns as a hard
        // stop. Keys already listed are not added again.
        for (int vuelta = 0; claves.Count < cantidad && vuelta < 400; vuelta++)
        {
            // el día anterior al rango en curso, y de vuelta a su clave
            desde = desde.AddDays(-1);
            int k = TableroFechas.Clave(nivel, desde.DayNumber);
            if (!claves.Contains(k))
            {
                claves.Add(k);
            }
            // Jumps to the start of the period just found, so the next step leaves it entirely.
            desde = TableroFechas.RangoDeClave(nivel, k) is (var d2, _) ? d2 : desde;
        }
        // Oldest period first.
        claves.Reverse();

        // The period is the last grouping field, right after the row's own dimensions.
        List<Ref> conPeriodo = [.. refs, periodo];
        Dictionary<Grupo, Acum> grupos = Agrupar(filas, conPeriodo, lectores);
        // Relies on r.Filas and visibles being in the same order; stops at the shorter of the two.
        for (int f = 0; f < r.Filas.Count && f < visibles.Count; f++)
        {
            Grupo actualG = visibles[f];
            r.Filas[f].Tendencia = [.. claves.Select(k =>
            {
                // Rebuilds the row's key with the period code in the next free slot; the default
                // arm covers three dimensions.
                Grupo g = refs.Count switch
                {
                    1 => new Grupo(actualG.A, k, 0, 0),
                    2 => new Grupo(actualG.A, actualG.B, k, 0),
                    _ => new Grupo(actualG.A, actualG.B, actualG.C, k),
                };
                return grupos.TryGetValue(g, out Acum? a)
                    ? Evaluar(valor, a, lectores) : 0d;
            })];
        }
    }

    /// <summary>
    /// La matriz (pivot): el contorno de filas es jerárquico (un Acum por nivel) y las
    /// medidas se arman POR NIVEL — un subtotal de país recalcula el ratio sobre sus filas.
    /// Con Serie, un pivot de verdad: las columnas de la derecha son los miembros de
    /// esa dimensión y el Total general, al final. Sin Serie, las medidas en columnas.
    /// Hasta 3 dimensiones de filas: más no entra al lado de las columnas de medidas.
    /// </summary>
    private void Matriz(TableroVisualDTO v, List<TableroFiltroDTO> filtros, TableroResultadoDTO r)
    {
        // Up to three row dimensions; date fields without a level group by day.
        var refs = Dimensiones(v, 3);
        (List<Valor> valores, TableroExpresion.Contexto ctx) = Valores(v);
        if (valores.Count == 0)
        {
            throw new FormatException("A la matriz «" + (v.Titulo ?? v.Id) + "» le falta un valor.");
        }
        List<Lector> lectores = Lectores(ctx.Agregados);
        int[] filas = Filtrar(filtros, null);

        // La dimensión de columnas del pivot. Los miembros no entran todos: van 12, los
        // mayores o, en una fecha, los primeros del calendario.
        Ref? columna = string.IsNullOrWhiteSpace(v.Serie) ? null : Referencia(v.Serie);
        List<int>? miembros = null;
        if (columna != null)
        {
            // Grouped by the pivot field alone, only to choose its members.
            Dictionary<Grupo, Acum> porColumna = Agrupar(filas, [columna], lectores);
            // Dates take the 12 lowest codes in ascending order; other fields take the 12 largest
            // by the first value, with null last.
            miembros =
            [
                .. (columna.EsFecha
                        ? porColumna.Keys.Select(g => g.A).OrderBy(k => k)
                        : porColumna.Keys.Select(g => g.A).OrderByDescending(k =>
                            Evaluar(valores[0], porColumna[new Grupo(k, 0, 0, 0)], lectores)
                                ?? double.MinValue))
                    .Take(12),
            ];
            // Una fecha va en orden de calendario.
            if (columna.EsFecha)
            {
                miembros = [.. miembros.OrderBy(k => k)];
            }
            // Row dimensions, then one column per pivot member, then «Total»; one format for each
            // member plus the total.
            r.Columnas = [..refs.Select(x => x.Nombre),
                ..miembros.Select(columna.Etiqueta), "Total"];
            r.Formatos = [..Enumerable.Repeat(valores[0].Formato, miembros.Count + 1)];
        }
        else
        {
            r.Columnas = [.. refs.Select(x => x.Nombre), .. valores.Select(x => x.Nombre)];
            r.Formatos = [.. valores.Select(x => x.Formato)];
        }
        r.ColumnasClave = refs.Count;
        r.Formato = valores[0].Formato;
        // niveles[i] groups by the first i+1 dimensions, so subtotals are evaluated on their own
        // rows. nivelesConColumna[i] adds the pivot field in the next slot.
        var niveles = new List<Dictionary<Grupo, Acum>>();
        var nivelesConColumna = new List<Dictionary<Grupo, Acum>>();
        for (int i = 0; i < refs.Count; i++)
        {
            var conNivel = refs.Take(i + 1).ToList();
            niveles.Add(Agrupar(filas, conNivel, lectores));
            if (columna != null)
            {
                nivelesConColumna.Add(Agrupar(filas, [.. conNivel, columna], lectores));
            }
        }

        var salida = new List<TableroFilaDTO>();
        // Without a pivot: every value for the group. With one: the first value per member, null
        // where the pair has no rows, then the group's own total.
        List<double?> Celda(Grupo g, int nivel)
        {
            if (columna is null)
            {
                return [.. valores.Select(x => Evaluar(x, niveles[nivel][g], lectores))];
            }
            var celdas = miembros!.Select(m =>
            {
                // La celda de un miembro sale de la agrupación del nivel con la columna
                // del pivot en la posición siguiente.
                Grupo conMiembro = nivel switch
                {
                    0 => new Grupo(g.A, m, 0, 0),
                    1 => new Grupo(g.A, g.B, m, 0),
                    _ => new Grupo(g.A, g.B, g.C, m),
                };
                return nivelesConColumna[nivel].TryGetValue(conMiembro, out Acum? a)
                    ? Evaluar(valores[0], a, lectores) : null;
            }).ToList();
            celdas.Add(Evaluar(valores[0], niveles[nivel][g], lectores));
            return celdas;
        }
        // Depth-first walk: each row is followed at once by its children. Dates are sorted by
        // code, other levels by descending first value with null last.
        void Bajar(int nivel, Func<Grupo, bool> hijoDe)
        {
            IEnumerable<Grupo> del = niveles[nivel].Keys.Where(hijoDe);
            del = refs[nivel].EsFecha
                ? del.OrderBy(g => Codigo(g, nivel))
                : del.OrderByDescending(g =>
                    Evaluar(valores[0], niveles[nivel][g], lectores) ?? double.MinValue);
            foreach (Grupo g in del)
            {
                // Once MaxFilasMatriz (2000) rows are out, this call stops. Each caller then meets
                // the same check on its next sibling, so output ends there.
                if (salida.Count >= MaxFilasMatriz)
                {
                    return;
                }
                // Only the current level's label is filled and the other key cells stay empty.
                // Every level but the deepest is a subtotal.
                salida.Add(new TableroFilaDTO
                {
                    Claves = [.. refs.Select((x, n) => n == nivel
                        ? x.Etiqueta(Codigo(g, n)) : string.Empty)],
                    Nivel = nivel,
                    Subtotal = nivel < refs.Count - 1,
                    Campo = refs[nivel].Id,
                    Clave = refs[nivel].Clave(Codigo(g, nivel)),
                    Valores = Celda(g, nivel),
                });
                if (nivel < refs.Count - 1)
                {
                    // Copies the parent so the child filter keeps its codes. Level-1 children
                    // match A; deeper ones match A and B.
                    Grupo padre = g;
                    Bajar(nivel + 1, h => nivel == 0
                        ? h.A == padre.A
                        : h.A == padre.A && h.B == padre.B);
                }
            }
        }
        // The top level takes every group.
        Bajar(0, _ => true);
        r.Filas = salida;

        // Counts top-level members, not output rows.
        r.TotalCategorias = niveles[0].Count;
        Acum total = Total(filas, lectores);
        // The total row is evaluated per pivot member over all filtered rows, plus the grand
        // total, or every value when there is no pivot.
        Dictionary<Grupo, Acum>? porMiembro = columna == null ? null
            : Agrupar(filas, [columna], lectores);
        List<double?> totalCelda = columna == null
            ? [.. valores.Select(x => Evaluar(x, total, lectores))]
            : [.. miembros!.Select(m => porMiembro!.TryGetValue(
                    new Grupo(m, 0, 0, 0), out Acum? a)
                    ? Evaluar(valores[0], a, lectores) : null),
                Evaluar(valores[0], total, lectores)];
        r.Total = new TableroFilaDTO { Claves = ["Total"], Valores = totalCelda };

        // The cap was reached, so rows may be missing from the output.
        if (salida.Count >= MaxFilasMatriz)
        {
            r.Aviso = $"Se muestran las primeras {MaxFilasMatriz} filas: filtrá para ver el resto.";
        }
    }

    /// <summary>
    /// El mapa de calor: Eje y Serie son columnas y filas de la grilla, y cada celda el
    /// valor agregado de ese par. No tiene que ser fechas: el color se escala solo por el
    /// mínimo y el máximo de lo que haya. Van hasta 60 columnas y 40 filas, en su orden
    /// natural.
    /// </summary>
    private void Calor(TableroVisualDTO v, List<TableroFiltroDTO> filtros, TableroResultadoDTO r)
    {
        // Both fields are required; date fields without a level group by month.
        if (string.IsNullOrWhiteSpace(v.Eje) || string.IsNullOrWhiteSpace(v.Serie))
        {
            throw new FormatException(
                "El mapa de calor necesita Eje (columnas) y Serie (filas): por ejemplo " +
                "FECHA|diasemana y SUCURSAL.");
        }
        (List<Valor> valores, TableroExpresion.Contexto ctx) = Valores(v);
        if (valores.Count == 0)
        {
            throw new FormatException("Al mapa de calor le falta un valor.");
        }
        List<Lector> lectores = Lectores(ctx.Agregados);
        Ref eje = Referencia(v.Eje);
        Ref serie = Referencia(v.Serie);
        // Keys are (axis code, series code, 0, 0).
        Dictionary<Grupo, Acum> grupos = Agrupar(Filtrar(filtros, null),
            [eje, serie], lectores);
        // Up to 60 columns and 40 rows, each in its field's natural order; pairs outside those are
        // not shown.
        List<int> ejes = [.. grupos.Keys.Select(g => g.A).Distinct()
            .OrderBy(k => eje.Orden(k)).Take(60)];
        List<int> filasS = [.. grupos.Keys.Select(g => g.B).Distinct()
            .OrderBy(k => serie.Orden(k)).Take(40)];
        r.Formato = valores[0].Formato;
        r.Categorias = [.. ejes.Select(eje.Etiqueta)];
        r.Claves = [.. ejes.Select(eje.Clave)];
        r.CampoEje = eje.Id;
        // Here it counts the columns shown, after the 60 cap.
        r.TotalCategorias = ejes.Count;
        // A pair with no rows gives a null cell.
        r.Series = [.. filasS.Select(b => new TableroSerieDTO
        {
            Nombre = serie.Etiqueta(b),
            Clave = serie.Clave(b),
            Formato = valores[0].Formato,
            Valores = [.. ejes.Select(a =>
                grupos.TryGetValue(new Grupo(a, b, 0, 0), out Acum? ac)
                    ? Evaluar(valores[0], ac, lectores) : null)],
        })];
    }

    /// <summary>
    /// El mapa de árbol, de dos niveles: rectángulos grandes por el eje y adentro los
    /// miembros de la serie, cada uno proporcional a su parte. Van los padres mayores
    /// (30 si el visual no dice Top) y sus 12 hijos mayores.
    /// </summary>
    private void Arbol(TableroVisualDTO v, List<TableroFiltroDTO> filtros, TableroResultadoDTO r)
    {
        // The axis is required; Serie is optional and, without it, nodes have no children.
        if (string.IsNullOrWhiteSpace(v.Eje))
        {
            throw new FormatException(
                "Al mapa de árbol le falta el eje: la dimensión de los rectángulos.");
        }
        (List<Valor> valores, TableroExpresion.Contexto ctx) = Valores(v);
        if (valores.Count == 0)
        {
            throw new FormatException("Al mapa de árbol le falta un valor.");
        }
        List<Lector> lectores = Lectores(ctx.Agregados);
        Ref padre = Referencia(v.Eje);
        Ref? hijo = string.IsNullOrWhiteSpace(v.Serie) ? null : Referencia(v.Serie);
        int[] filasVisibles = Filtrar(filtros, null);

        Dictionary<Grupo, Acum> porPadre = Agrupar(filasVisibles, [padre], lectores);
        // Without Top, 30 parents.
        int tope = v.Top ?? 30;
        // Parents ranked by the first value, with null last.
        var padres = porPadre.Keys.Select(g => g.A)
            .OrderByDescending(k => Evaluar(valores[0], porPadre[new Grupo(k, 0, 0, 0)], lectores)
                ?? double.MinValue).Take(tope).ToList();
        // Child groups are keyed (parent code, child code, 0, 0).
        Dictionary<Grupo, Acum>? porHijo = hijo == null
            ? null : Agrupar(filasVisibles, [padre, hijo], lectores);

        r.Formato = valores[0].Formato;
        r.TotalCategorias = porPadre.Count;
        r.CampoEje = padre.Id;
        // Null values become 0 and nodes with value 0 or less are dropped after the cut, so fewer
        // than tope parents may appear. Each parent keeps at most its 12 largest positive
        // children.
        r.Nodos = [.. padres.Select(p =>
        {
            double? valor = Evaluar(valores[0], porPadre[new Grupo(p, 0, 0, 0)], lectores);
            return new TableroNodoDTO
            {
                Nombre = padre.Etiqueta(p),
                Clave = padre.Clave(p),
                Valor = valor ?? 0,
                Hijos = porHijo == null ? null :
                    [.. porHijo.Where(g => g.Key.A == p).Select(g => new TableroNodoDTO
                    {
                        Nombre = hijo!.Etiqueta(g.Key.B),
                        Clave = hijo.Clave(g.Key.B),
                        Valor = Evaluar(valores[0], g.Value, lectores) ?? 0,
                    }).Where(n => n.Valor > 0).OrderByDescending(n => n.Valor).Take(12)],
            };
        }).Where(n => n.Valor > 0)];
    }

    /// <summary>
    /// Each axis member becomes a point: the first value is X, the second Y, and an optional third
    /// is Z.
    /// </summary>
    private void Dispersion(TableroVisualDTO v, List<TableroFiltroDTO> filtros, TableroResultadoDTO r)
    {
        // The check counts the raw Valores entries, before blank ones are skipped by Valores.
        if (string.IsNullOrWhiteSpace(v.Eje) || v.Valores.Count < 2)
        {
            throw new FormatException(
                "La dispersión necesita el eje (cada punto, por ejemplo CLIENTE) y dos " +
                "valores: X e Y (y un tercero opcional para el tamaño).");
        }
        (List<Valor> valores, TableroExpresion.Contexto ctx) = Valores(v);
        List<Lector> lectores = Lectores(ctx.Agregados);
        Ref punto = Referencia(v.Eje);
        Dictionary<Grupo, Acum> grupos = Agrupar(Filtrar(filtros, null), [punto], lectores);

        // The visual's format is taken from the Y value.
        r.Formato = valores[1].Formato;
        // One entry per value, carrying only its name and format for the axes and legend.
        r.Series = [.. valores.Select(x => new TableroSerieDTO
        {
            Nombre = x.Nombre, Formato = x.Formato,
        })];
        r.CampoEje = punto.Id;
        r.TotalCategorias = grupos.Count;
        // Members with a null X or Y are dropped. The rest are sorted by Y descending, and the
        // first Top points are kept, 400 without Top.
        r.Puntos =
        [
            .. (from g in grupos
                let k = g.Key.A
                let cx = Evaluar(valores[0], g.Value, lectores)
                let cy = Evaluar(valores[1], g.Value, lectores)
                let cz = valores.Count > 2
                    ? Evaluar(valores[2], g.Value, lectores)
                    : (double?)null
                where cx != null && cy != null
                orderby cy descending
                select new TableroPuntoDTO
                {
                    Nombre = punto.Etiqueta(k),
                    Clave = punto.Clave(k),
                    X = cx.Value,
                    Y = cy.Value,
                    Z = cz
                }).Take(v.Top ?? 400)
        ];
    }
}
