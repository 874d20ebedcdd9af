using System.Globalization;
using SabioAPI.Services.Cubos;
using QuataTia.DTOs.Tableros;

namespace SabioAPI.Services.Tableros;

internal sealed partial class TableroMotor
{
    /// <summary>
    /// El KPI: una cifra, su meta, la comparación con el período anterior y la tendencia.
    /// </summary>
    private void Kpi(TableroVisualDTO v, List<TableroFiltroDTO> filtros, TableroResultadoDTO r)
    {
        (List<Valor> valores, TableroExpresion.Contexto ctx) = Valores(v);
        // Only the first value is used; further values are ignored by the KPI.
        if (valores.Count == 0)
        {
            throw new FormatException("Al KPI le falta el valor: por ejemplo suma(IMPORTE).");
        }
        List<Lector> lectores = Lectores(ctx.Agregados);
        int[] filas = Filtrar(filtros, null);
        r.Valor = Evaluar(valores[0], Total(filas, lectores), lectores);
        r.Formato = valores[0].Formato;
        if (!string.IsNullOrWhiteSpace(v.Meta))
        {
            r.Meta = Meta(v, filtros);
        }

        // Comparar: la misma cifra sobre el período anterior, con los mismos filtros. El
        // período sale del filtro de período nombrado (ANIO_ACTUAL / MES_ACTUAL) o del
        // segmentador de fecha, el que haya.
        (string campo, (DateOnly desde, DateOnly hasta) rango, string? nombre)? periodo =
            PeriodoActivo(filtros);
        if (!string.IsNullOrWhiteSpace(v.Comparar))
        {
            if (periodo is { } pp)
            {
                (DateOnly desde, DateOnly hasta) = TableroFechas.Anterior(
                    pp.rango, pp.nombre, v.Comparar);
                // Same filters, but the period on the date column is replaced by the previous
                // range.
                int[] previas = Filtrar(_base, filtros, null, pp.campo, (desde, hasta));
                r.Anterior = Evaluar(valores[0], Total(previas, lectores), lectores);
                r.AnteriorTexto = TableroFechas.Texto((desde, hasta));
            }
            else
            {
                // A Comparar without a period gives a notice, not an error.
                r.Aviso = "Para comparar hace falta un período: " +
                    "un segmentador de fecha o un filtro de período en el visual.";
            }
        }

        // La tendencia del KPI sigue el período que se está mirando y, si no hay
        // ninguno, los meses del último año.
        r.Tendencia = Tendencia(valores[0], lectores, filas, periodo);
    }

    private double? Meta(TableroVisualDTO v, List<TableroFiltroDTO> filtros)
    {
        string texto = v.Meta.Trim();
        // Numbers are read with '.' as thousands and ',' as decimal: "1.500,5" is 1500.5; any
        // letter makes it an expression.
        if (double.TryParse(texto.Replace(".", "").Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out double constante)
            && !texto.Any(char.IsLetter))
        {
            return constante;
        }
        (List<Valor> m, TableroExpresion.Contexto ctxM) = Valores(v, [texto]);
        List<Lector> lm = Lectores(ctxM.Agregados);
        // The goal uses the same filters as the value but no comparison.
        return Evaluar(m[0], Total(Filtrar(filtros, null), lm), lm);
    }

    /// <summary>
    /// Los puntos de la tendencia del KPI: el valor por día o por mes sobre el período que
    /// se mira, o sobre el último año de datos si no hay período.
    /// </summary>
    private List<double?> Tendencia(Valor valor, List<Lector> lectores, int[] filas,
        (string campo, (DateOnly desde, DateOnly hasta) rango, string? nombre)? periodo)
    {
        string? campo = periodo?.campo
            ?? _datos.Columnas.OfType<CuboColumnaFecha>().FirstOrDefault()?.Nombre;
        if (campo is null || _datos.Columna(campo) is not CuboColumnaFecha col)
        {
            // Callers get null through null! when there is no date column or no dated row.
            return null!;
        }
        DateOnly desde, hasta;
        if (periodo is { } p)
        {
            (desde, hasta) = p.rango;
        }
        else
        {
            // Missing dates are negative, so a max below zero means no dated row.
            int ultimo = filas.Length == 0 ? -1 : filas.Max(i => col.Dias[i]);
            if (ultimo < 0)
            {
                return null!;
            }
            hasta = DateOnly.FromDayNumber(ultimo);
            // Twelve months ending with the latest one: latest 2025-06-15 gives 2024-07-01 to
            // 2025-06-15.
            desde = new DateOnly(hasta.Year, hasta.Month, 1).AddMonths(-11);
        }
        // Ranges of up to 62 days go by day, longer ones by month.
        bool diario = hasta.DayNumber - desde.DayNumber <= 62;
        string nivel = diario ? "dia" : "mes";

        Ref eje = Referencia(campo + "|" + nivel); // el nivel del nombre no decide: lo fijo yo
        Dictionary<Grupo, Acum> grupos = Agrupar(filas, [eje], lectores);

        var claves = new List<int>();
        // Capped at 400 points; Distinct guards against steps landing on the same key.
        for (DateOnly d = diario ? desde : new DateOnly(desde.Year, desde.Month, 1);
             d <= hasta && claves.Count < 400;
             d = diario ? d.AddDays(1) : d.AddMonths(1))
        {
            claves.Add(TableroFechas.Clave(nivel, d.DayNumber));
        }
        // A period with no rows shows 0, not empty.
        return [.. claves.Distinct().Select(k => grupos.TryGetValue(new Grupo(k, 0, 0, 0), out Acum? a)
            ? Evaluar(valor, a, lectores) : 0d)];
    }

    private void PorEje(TableroVisualDTO v, List<TableroFiltroDTO> filtros,
        IReadOnlyList<string>? drill, TableroResultadoDTO r)
    {
        (List<Valor> valores, TableroExpresion.Contexto ctx) = Valores(v);
        if (valores.Count == 0)
        {
            throw new FormatException("Al visual «" + (v.Titulo ?? v.Id) +
                "» le falta un valor: por ejemplo suma(IMPORTE).");
        }
        List<Lector> lectores = Lectores(ctx.Agregados);
        r.Formato = valores[0].Formato;

        if (string.IsNullOrWhiteSpace(v.Eje))
        {
            if (v.Tipo != "cascada")
            {
                throw new FormatException("Al visual «" + (v.Titulo ?? v.Id) +
                    "» le falta el eje: la dimensión por la que se agrupa.");
            }
            // La cascada de valores: no cruza contra nada, son los valores uno al lado
            // del otro. Una categoría por valor y una sola serie.
            Acum total = Total(Filtrar(filtros, null), lectores);
            // Waterfall keys are empty because its categories are values and cannot be clicked to
            // filter.
            r.Categorias = [.. valores.Select(x => x.Nombre)];
            r.Claves = [.. valores.Select(_ => string.Empty)];
            r.Series =
            [
                new TableroSerieDTO
                {
                    Nombre = "Valor",
                    Formato = r.Formato,
                    Valores = [.. valores.Select(x => Evaluar(x, total, lectores))],
                },
            ];
            r.TotalCategorias = r.Categorias.Count;
            return;
        }

        // Bajar: una fecha pasa a su nivel siguiente (de mes a día); una dimensión pasa
        // a la siguiente columna de la jerarquía, con el filtro de lo que se eligió.
        (Ref eje, List<TableroFiltroDTO> extraFiltros) = Bajar(v, drill);
        // Drill filters are added to the visual's filters, not used instead of them.
        int[] filasVisibles = Filtrar([.. filtros, .. extraFiltros], null);

        r.CampoEje = eje.Id;
        r.PuedeBajar = PuedeBajar(v, eje);

        // An explicit Top beats the per-type default; other types show everything.
        int? top = v.Top ?? v.Tipo switch
        {
            "ranking" => 10,
            "dona" => 6,
            "embudo" => 8,
            _ => null,
        };

        // Dos dimensiones: una serie por cada miembro de la segunda. La dona y el mapa
        // no abren series.
        if (!string.IsNullOrWhiteSpace(v.Serie) && v.Tipo is not ("dona" or "mapa"))
        {
            PorEjeYSerie(v, eje, Referencia(v.Serie), valores[0], lectores, filasVisibles, top, r);
            return;
        }

        Dictionary<Grupo, Acum> grupos = Agrupar(filasVisibles, [eje], lectores);
        var orden = Ordenar(v, eje, grupos.Keys.Select(g => g.A),
            k => Evaluar(valores[0], grupos[new Grupo(k, 0, 0, 0)], lectores));
        (List<int> claves, List<int> fuera) = Recortar(v, eje, orden, top);
        r.TotalCategorias = orden.Count;
        r.Categorias = [.. claves.Select(eje.Etiqueta)];
        r.Claves = [.. claves.Select(eje.Clave)];

        Acum? otros = null;
        // A ranking never gets «Otros», even when the visual asks for it.
        bool botarOtros = v.Otros && v.Tipo != "ranking";
        if (fuera.Count > 0 && botarOtros)
        {
            otros = new Acum(lectores.Count);
            foreach (int k in fuera)
            {
                // Summing accumulators keeps ratio measures correct for «Otros».
                otros.Sumar(grupos[new Grupo(k, 0, 0, 0)]);
            }
            r.Categorias.Add("Otros");
            r.Claves.Add(string.Empty);
        }
        foreach (Valor val in valores)
        {
            var serie = new TableroSerieDTO { Nombre = val.Nombre, Formato = val.Formato };
            serie.Valores = [.. claves.Select(k =>
                Evaluar(val, grupos[new Grupo(k, 0, 0, 0)], lectores))];
            if (otros != null)
            {
                serie.Valores.Add(Evaluar(val, otros, lectores));
            }
            r.Series.Add(serie);
        }
        // Con Comparar y un eje de fecha, la serie del período anterior.
        if (!string.IsNullOrWhiteSpace(v.Comparar) && eje.EsFecha &&
            v.Tipo is "lineas" or "area" or "columnas")
        {
            SerieAnterior(v, eje, valores[0], lectores, [.. filtros, .. extraFiltros], claves, r);
        }
        if (fuera.Count > 0 && !botarOtros)
        {
            // Without «Otros», dropped categories are only noted by this count.
            r.Aviso = $"Se muestran {claves.Count} de {orden.Count}.";
        }
    }
}
