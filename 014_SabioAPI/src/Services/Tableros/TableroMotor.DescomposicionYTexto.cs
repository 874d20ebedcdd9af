using SabioAPI.Services.Cubos;
using QuataTia.DTOs.Tableros;

namespace SabioAPI.Services.Tableros;

internal sealed partial class TableroMotor
{
    /// <summary>
    /// La descomposición con su árbol de en qué se divide una cifra, y el nivel que se
    /// abre (`drill`) baja un paso con los filtros de lo que eligió. El valor del nivel
    /// superior es la suma de sus miembros.
    /// </summary>
    private void Descomposicion(TableroVisualDTO v, List<TableroFiltroDTO> filtros,
        IReadOnlyList<string>? drill, TableroResultadoDTO r)
    {
        (List<Valor> valores, TableroExpresion.Contexto ctx) = Valores(v);
        if (valores.Count == 0)
        {
            throw new FormatException("Al árbol de descomposición le falta el valor a abrir.");
        }

        var refs = v.Dimensiones.Where(d => !string.IsNullOrWhiteSpace(d))
            .Select(d => Referencia(d.Trim())).ToList();
        if (refs.Count == 0)
        {
            throw new FormatException(
                "Al árbol de descomposición le faltan las dimensiones por las que se abre " +
                "(Dimensiones).");
        }
        List<Lector> lectores = Lectores(ctx.Agregados);
        int[] filasVisibles = Filtrar(filtros, null);
        r.Formato = valores[0].Formato;
        // The root value is over all filtered rows, not only the fifteen shown at the first level.
        r.Valor = Evaluar(valores[0], Total(filasVisibles, lectores), lectores);
        r.Niveles = [];
        for (int nivel = 0; nivel < refs.Count; nivel++)
        {
            Ref d = refs[nivel];
            Dictionary<Grupo, Acum> grupos = Agrupar(filasVisibles, [d], lectores);
            r.Niveles.Add(new TableroNivelDTO
            {
                Campo = d.Id,
                Etiqueta = d.Nombre,
                Items = [.. grupos.Select(g => new TableroMiembroDTO
                    {
                        Valor = d.Etiqueta(g.Key.A),
                        Clave = d.Clave(g.Key.A),
                        Medida = Evaluar(valores[0], g.Value, lectores),
                        Cantidad = (int)g.Value.Filas,
                    })
                    .OrderByDescending(m => m.Medida ?? double.MinValue).Take(15)],
            });
            // A level opens only with a drill value at its position; a blank or unknown value
            // stops the tree there.
            string? abierto = drill != null && nivel < drill.Count
                ? drill[nivel] : null;
            if (string.IsNullOrWhiteSpace(abierto))
            {
                break;
            }
            // Se filtra por la clave EXACTA del miembro (su código dimensional o la clave
            // estable de la fecha), nunca por el texto que se muestra: dos miembros pueden
            // mostrar lo mismo y salir borrados juntos.
            int? codigo = d.DesdeClave(abierto);
            if (codigo == null)
            {
                break;
            }
            r.Niveles[^1].Seleccionado = abierto;
            filasVisibles = [.. filasVisibles.Where(i => d.Codigos[i] == codigo)];
        }
    }

    /// <summary>
    /// El bloque de texto: cada <c>{medida}</c> del texto se calcula y vuelve con su
    /// valor y su formato.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\{([^{}]+)\}")]
    private static partial System.Text.RegularExpressions.Regex LlavesRegex();

    private void Texto(TableroVisualDTO v, List<TableroFiltroDTO> filtros, TableroResultadoDTO r)
    {
        var textos = LlavesRegex().Matches(v.Texto ?? string.Empty)
            .Select(m => m.Groups[1].Value.Trim()).Distinct().ToList();
        r.Valores = new();
        r.FormatosValores = new();
        if (textos.Count == 0)
        {
            return;
        }
        (List<Valor> parsed, TableroExpresion.Contexto ctxTxt) =
            Valores(new TableroVisualDTO { Id = v.Id }, textos);
        List<Lector> lecs = Lectores(ctxTxt.Agregados);
        Acum acc = Total(Filtrar(filtros, null), lecs);
        foreach (Valor val in parsed)
        {
            r.Valores[val.Texto] = Evaluar(val, acc, lecs);
            r.FormatosValores[val.Texto] = val.Formato;
        }
    }

    /// <summary>
    /// El segmentador: los valores de su campo con su clave estable, o el rango de fechas
    /// o de números según el estilo. Su propio campo no lo recorta.
    /// </summary>
    private void Segmentador(TableroVisualDTO v, IReadOnlyList<TableroFiltroDTO> filtros,
        TableroResultadoDTO r)
    {
        if (string.IsNullOrWhiteSpace(v.Campo))
        {
            throw new FormatException("Al segmentador le falta el campo que filtra.");
        }

        string campo = v.Campo.Split('|', 2)[0].Trim();
        CuboColumna col = _datos.Columna(campo)
            ?? throw SinCampo(campo);

        // Its own column is excluded from the filters so every value stays selectable.
        int[] filas = Filtrar(filtros, col.Nombre);

        // Estilos de fecha: el período o el deslizador de rango.
        // Los dos dicen mínimo y máximo; la forma de elegir la hace la página.
        if (v.Estilo == "periodo")
        {
            if (col is CuboColumnaFecha fechaR)
            {
                List<int> dias = [.. filas.Select(i => fechaR.Dias[i]).Where(d => d >= 0)];
                if (dias.Count > 0)
                {
                    r.FechaMinima = DateOnly.FromDayNumber(dias.Min()).ToDateTime(TimeOnly.MinValue);
                    r.FechaMaxima = DateOnly.FromDayNumber(dias.Max()).ToDateTime(TimeOnly.MinValue);
                }
                // Only filters on the slicer's column decide the selected range.
                var filRel = filtros.Where(x =>
                    string.Equals(x.Campo.Split('|', 2)[0].Trim(), col.Nombre, StringComparison.OrdinalIgnoreCase));
                if (PeriodoActivo(filRel) is var (_, elegido, _))
                {
                    r.FechaDesde = elegido.Item1.ToDateTime(TimeOnly.MinValue);
                    r.FechaHasta = elegido.Item2.ToDateTime(TimeOnly.MinValue);
                }
            }
            return;
        }
        if (v.Estilo == "rango")
        {
            if (col is CuboColumnaNumero num)
            {
                List<double> vs = [.. filas.Select(i => num.Valores[i]).Where(x => !double.IsNaN(x))];
                r.Minimo = vs.Count == 0 ? null : vs.Min();
                r.Maximo = vs.Count == 0 ? null : vs.Max();
            }
            return;
        }

        Ref r2 = Referencia(v.Campo);

        // La medida del segmentador, si tiene, acompaña a cada valor.
        (List<Valor> sv, TableroExpresion.Contexto ctxSv) = Valores(v);
        List<Valor> valores = sv;
        List<Lector> lectores = Lectores(ctxSv.Agregados);

        Dictionary<Grupo, Acum> grupos = Agrupar(filas, [r2], lectores);

        IEnumerable<TableroMiembroDTO> miembros = grupos.Select(g =>
        {
            int k = g.Key.A;
            var m = new TableroMiembroDTO
            {
                Valor = r2.Etiqueta(k),
                Clave = r2.Clave(k),
                Cantidad = (int)g.Value.Filas,
            };
            m.Medida = valores.Count > 0 ? Evaluar(valores[0], g.Value, lectores) : null;
            return m;
        });
        // Dates newest first by key text; other values alphabetically.
        r.Miembros = [.. (r2.EsFecha
                ? miembros.OrderByDescending(m => m.Clave)
                : miembros.OrderBy(m => m.Valor, StringComparer.CurrentCultureIgnoreCase))
            .Take(MaxMiembros)];

        r.TotalCategorias = grupos.Count;
        r.CampoEje = r2.Id;
        if (valores.Count > 0)
        {
            r.Formato = valores[0].Formato;
        }
    }
}
