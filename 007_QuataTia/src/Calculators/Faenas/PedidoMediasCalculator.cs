namespace QuataTia.Calculators.Faenas;

/// <summary>
/// Calcula las medias que demanda un pedido de faena.
///
/// La media es la unidad de venta y de faena. Las formas chicas
/// (costillar, careta, cortito o pierna) son cuartos DENTRO de la media, por eso:
///
/// - Se agrupa por día de faena (lunes a viernes) y calidad.
/// - El <b>mínimo</b> y el <b>múltiplo</b> se miran por forma cuando la forma
///   los declara; si no, sobre el total del pedido.
/// - Si <i>todo</i> el pedido es media entera y cuarteo completo, mínimo y
///   múltiplo solo avisan (se puede grabar igual).
/// - El <b>cupo</b> sí es máximo INAPELABLE: si se pasa, no se graba.
///
/// Las formas de pierna con menos de 3 medias en el día se avisan. Es solo un
/// aviso: se puede grabar igual.
/// </summary>
public static class PedidoMediasCalculator
{
    /// <summary>
    /// Per-day minimum for groups that use a leg form. Falling short only produces a warning.
    /// </summary>
    public const int MinimoMediasFormaPierna = 3;

    /// <summary>Calcula el total del pedido.</summary>
    /// <param name="lineas">Productos cargados (forma + cantidad + día de faena).</param>
    /// <param name="formas">Catálogo de formas con sus reglas (cupo, múltiplo y diferencial).</param>
    /// <param name="complementos">Complementos con su cupo diferencial (hoy no se usan).</param>
    /// <param name="minimo">Mínimo de medias del pedido; &lt;= 0 si no hay mínimo.</param>
    /// <param name="multiplo">Múltiplo de medias del pedido; &lt; 2 si no hay.</param>
    /// <param name="cupo">Cupo semanal total del cliente; &lt;= 0 si no tiene cupo.</param>
    public static PedidoMediasResultado Calcular(
        IReadOnlyList<PedidoCantidadDia> lineas,
        IReadOnlyList<PedidoFormaRegla> formas,
        IReadOnlyList<PedidoComplementoRegla> complementos,
        int minimo,
        int multiplo,
        int cupo = 0)
    {
        PedidoMediasResultado r = new();

        // Catálogo y cantidades por forma.
        Dictionary<int, PedidoFormaRegla> porForma = formas
            .GroupBy(f => f.Id)
            .ToDictionary(g => g.Key, g => g.First());
        // Quantities of zero or less are ignored. The sum covers all days, so a form's minimum and
        // multiple are judged on the weekly quantity.
        Dictionary<int, int> qty = lineas
            .Where(l => l.Cantidad > 0)
            .GroupBy(l => l.Forma)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Cantidad));

        // Por cada día de faena y calidad: las medias de cada forma.
        List<GrupoFaena> grupos = ArmarGrupos(lineas, porForma);

        // El total del pedido y el aporte de cada día al total semanal.
        RepartirEntrega(r.MediasPorDia, grupos);
        // The total only includes lines kept by ArmarGrupos: a positive quantity, a day from 1 to
        // 5 and a form found in the catalog.
        r.TotalMedias = grupos.Sum(g => g.Medias);

        // Aviso de pocas medias con formas de pierna.
        AvisarMinimoPierna(r, grupos);

        // El CUPO es el único máximo inapelable: no se graba un pedido que lo excede.
        if (cupo > 0 && r.TotalMedias > cupo)
        {
            r.Errores.Add($"El pedido suma {TextoMedias(r.TotalMedias)} medias y el cupo es {cupo}.");
        }

        // Mínimo y múltiplo son DE CADA FORMA cuando la operación los tiene cargados.
        // Primero aplicamos las formas; la regla global del pedido solo corre si
        // nadie declara múltiplo.
        if (!AplicarMultiploDeForma(r, lineas, porForma, qty))
        {
            // Regla global del pedido, sobre el total de medias.
            AplicarMultiploGlobal(r, lineas, porForma, minimo, multiplo);
        }

        return r;
    }

    /// <summary>
    /// Medias que demanda el pedido, agrupadas por día de faena y calidad, con la
    /// parte que arma cuarteo.
    /// </summary>
    public static List<PedidoFaenaMedias> PorFaena(
        IReadOnlyList<PedidoCantidadDia> lineas,
        IReadOnlyList<PedidoFormaRegla> formas)
    {
        Dictionary<int, PedidoFormaRegla> porForma = formas
            .GroupBy(f => f.Id)
            .ToDictionary(g => g.Key, g => g.First());
        // Groups with zero medias are dropped here; Calcular keeps them, where they add nothing.
        return ArmarGrupos(lineas, porForma)
            .Where(g => g.Medias > 0)
            .Select(g => new PedidoFaenaMedias
            {
                DiaFaena = g.DiaFaena,
                Calidad = g.Calidad,
                Medias = g.Medias,
                MediasCuarteo = g.Cuarteo,
            })
            .ToList();
    }

    /// <summary>
    /// Mínimo y múltiplo DE CADA FORMA (NO por día de entrega). Las formas con el
    /// mismo mínimo y múltiplo se suman juntas. Si alguna forma del grupo tiene el
    /// múltiplo obligatorio es error; si no, es aviso. Devuelve false si ninguna
    /// forma declara múltiplo.
    /// </summary>
    private static bool AplicarMultiploDeForma(
        PedidoMediasResultado r,
        IReadOnlyList<PedidoCantidadDia> lineas,
        Dictionary<int, PedidoFormaRegla> porForma,
        Dictionary<int, int> qty)
    {
        List<PedidoFormaRegla> conMultiplo = porForma.Values
            .Where(f => f.UsaMultiplo && f.Multiplo > 1)
            .OrderBy(f => f.Id)
            .ToList();
        // Returning false is the only path that hands control to the global order rule in
        // Calcular.
        if (conMultiplo.Count == 0)
        {
            return false;
        }

        List<PedidoFormaRegla> usadas = conMultiplo
            .Where(f => qty.GetValueOrDefault(f.Id) > 0)
            .ToList();
        if (usadas.Count == 0)
        {
            // Forms declare a multiple but none is ordered. Only the rule of the lowest-id form is
            // applied, and only as a warning when the whole order is media entera or cuarteo
            // completo. Returning true keeps the global rule from running.
            AvisarSoloMediaOCuarteo(r, lineas, porForma, conMultiplo[0].Minimo, conMultiplo[0].Multiplo);
            return true;
        }

        // Formas con el mismo multiplo+minimo se agrupan en un solo aviso.
        foreach (System.Linq.IGrouping<(int multiplo, int min), PedidoFormaRegla> grupo in usadas
                     .GroupBy(f => (f.Multiplo, Math.Max(0, f.Minimo))))
        {
            List<PedidoFormaRegla> nivel = grupo.ToList();
            // The qty lookup cannot miss, because usadas keeps only forms with a positive summed
            // quantity. The sum counts units of the form, not medias, and covers all delivery days
            // together.
            int suma = nivel.Sum(f => qty[f.Id]);
            int multiplo = grupo.Key.multiplo;
            int min = grupo.Key.min;

            bool faltaMinimo = min > 0 && suma < min;
            // Multiplo is always above 1 here because conMultiplo filters on it, so the modulo
            // never divides by zero.
            bool faltaMultiplo = suma % multiplo != 0;
            if (!faltaMinimo && !faltaMultiplo)
            {
                continue;
            }

            string nombres = string.Join(", ", nivel.Select(NombreForma));
            string regla = faltaMinimo && faltaMultiplo
                ? $"de al menos {min} y múltiplo de {multiplo}"
                : faltaMinimo
                    ? $"de al menos {min}"
                    : $"múltiplo de {multiplo}";

            // Si alguna forma está marcada "Múltiplo obligatorio" el desvío es
            // un error bloqueante; si no, es una advertencia.
            bool alguno_obligatorio = nivel.Any(f => f.MultiploObligatorio);
            // A single mandatory form in the group makes the whole group an error and marks all
            // its forms.
            if (alguno_obligatorio)
            {
                r.Errores.Add($"La cantidad de {nombres} tiene que ser {regla} (ahora {suma}).");
                Marcar(r.FormasError, nivel.Select(f => f.Id).ToArray());
            }
            else
            {
                r.Advertencias.Add($"La cantidad de {nombres} debería ser {regla} (ahora {suma}). En esta boca no es obligatorio: se puede grabar igual.");
            }
        }

        return true;
    }

    /// <summary>
    /// Global order rule, used only when no form in the catalog declares its own multiple. Errors
    /// are downgraded to warnings when the whole order is media entera or cuarteo completo.
    /// </summary>
    private static void AplicarMultiploGlobal(
        PedidoMediasResultado r,
        IReadOnlyList<PedidoCantidadDia> lineas,
        Dictionary<int, PedidoFormaRegla> porForma,
        int minimo,
        int multiplo)
    {
        // Si todo es media entera o cuarteo completo, mínimo y múltiplo solo avisan.
        bool soloMediaNoFila = SoloMediaOCuarteoCompleto(lineas, porForma);

        // Mínimo: sobre el total del pedido.
        if (r.TotalMedias > 0 && minimo > 0 && r.TotalMedias < minimo)
        {
            if (soloMediaNoFila)
            {
                r.Advertencias.Add($"El pedido debería ser de al menos {minimo} medias (ahora {r.TotalMedias}). Media entera y cuarteo completo se pueden grabar igual.");
            }
            else
            {
                r.Errores.Add($"El pedido tiene que ser de al menos {minimo} medias.");
            }
        }

        // Múltiplo: sobre el total semanal.
        if (r.TotalMedias > 0 && multiplo > 1 && r.TotalMedias % multiplo != 0)
        {
            List<PedidoFormaRegla> activas = lineas
                .Where(l => l.Cantidad > 0)
                .Select(l => porForma.GetValueOrDefault(l.Forma))
                .Where(f => f != null)
                .ToList();
            // An empty list of active forms counts as not exempt, because All would be true on it.
            bool todoExento = activas.Count > 0 && activas.All(f => f.ExentoMultiplo == "S");
            // La media entera y el cuarteo completo se sacan del total antes de
            // comparar con el múltiplo.
            int mediaEnterasYCuarteos = lineas
                .Where(l => l.Cantidad > 0)
                .Sum(l => porForma.TryGetValue(l.Forma, out PedidoFormaRegla f) && EsMediaOCuarteoCompleto(f) ? l.Cantidad : 0);
            // The subtraction can go below zero when counted units exceed the medias total, so it
            // is floored at 0.
            decimal totalSinMedias = r.TotalMedias - mediaEnterasYCuarteos;
            if (totalSinMedias < 0)
            {
                totalSinMedias = 0;
            }

            // Es error cuando el resto (sin media entera ni cuarteo completo) no es
            // múltiplo y no todas las formas están exentas; en los demás casos, aviso.
            if (!soloMediaNoFila && !todoExento && totalSinMedias > 0 && totalSinMedias % multiplo != 0)
            {
                r.Errores.Add($"El total semanal ({r.TotalMedias}) tiene que ser múltiplo de {multiplo}.");
                // The return avoids adding the warning as well as the error.
                return;
            }
            r.Advertencias.Add($"El pedido debería ser múltiplo de {multiplo} (ahora {r.TotalMedias}). Media entera y cuarteo completo se pueden grabar igual.");
        }
    }

    private static void AvisarSoloMediaOCuarteo(
        PedidoMediasResultado r,
        IReadOnlyList<PedidoCantidadDia> lineas,
        Dictionary<int, PedidoFormaRegla> porForma,
        int minimo,
        int multiplo)
    {
        // This only warns when every active line is media entera or cuarteo completo; otherwise it
        // adds nothing.
        if (r.TotalMedias <= 0 || !SoloMediaOCuarteoCompleto(lineas, porForma))
        {
            return;
        }

        // Media entera o cuarteo: aviso, nunca bloqueo.
        if (minimo > 0 && r.TotalMedias < minimo)
        {
            r.Advertencias.Add($"El pedido debería ser de al menos {minimo} medias (ahora {r.TotalMedias}). Media entera y cuarteo completo se pueden grabar igual.");
        }

        if (multiplo > 1 && r.TotalMedias % multiplo != 0)
        {
            r.Advertencias.Add($"El pedido debería ser múltiplo de {multiplo} (ahora {r.TotalMedias}). Media entera y cuarteo completo se pueden grabar igual.");
        }
    }

    private static string NombreForma(PedidoFormaRegla forma)
    {
        return string.IsNullOrWhiteSpace(forma.Nombre) ? forma.Id.ToString() : forma.Nombre.Trim();
    }

    private static bool EsMediaOCuarteoCompleto(PedidoFormaRegla f)
    {
        // This check matches ids 10 and 11 with any family. EsMediaEntera and PartMediaInferida
        // instead trim and uppercase the family and look at it first, so the three checks can
        // disagree for the same form.
        return f.Id is 10 or 11 || f.Familia == "M" || f.Familia == "Q";
    }

    private static bool SoloMediaOCuarteoCompleto(
        IReadOnlyList<PedidoCantidadDia> lineas,
        Dictionary<int, PedidoFormaRegla> porForma)
    {
        List<PedidoCantidadDia> activas = lineas.Where(l => l.Cantidad > 0).ToList();
        // An order with no positive lines never counts as only media or cuarteo. A line whose form
        // is missing from the catalog makes the whole answer false.
        return activas.Count > 0 && activas.All(l => porForma.TryGetValue(l.Forma, out PedidoFormaRegla f) && EsMediaOCuarteoCompleto(f));
    }

    /// <summary>
    /// Los cinco días de faena (lunes a viernes) empezando por el día indicado,
    /// dando la vuelta al llegar al viernes. Si el día no es válido, empieza el martes.
    /// </summary>
    public static IReadOnlyList<short> CalendarioDesde(short diaInicial)
    {
        List<short> dias = new();
        // Days outside 1 to 5 start the cycle on Tuesday. Example: starting at 4 gives 4, 5, 1, 2,
        // 3.
        short dia = diaInicial is >= 1 and <= 5 ? diaInicial : (short)2;
        for (int i = 0; i < 5; i++)
        {
            dias.Add(dia);
            dia++;
            if (dia > 5)
            {
                dia = 1;
            }
        }

        return dias;
    }

    /// <summary>
    /// Texto de medias para mensajes: entero sin ",00" y los medios con coma
    /// decimal (ej "12" y "12,5").
    /// </summary>
    public static string TextoMedias(decimal medias)
    {
        System.Globalization.CultureInfo es = System.Globalization.CultureInfo.GetCultureInfo("es-AR");
        // Whole values print without decimals and others with up to two, using the Argentine
        // comma. Example: 12 gives "12" and 12.5 gives "12,5".
        return medias == decimal.Truncate(medias) ? decimal.Truncate(medias).ToString("0", es) : medias.ToString("0.##", es);
    }

    public static string NombreDia(short dia)
    {
        return dia switch
        {
            1 => "Lunes",
            2 => "Martes",
            3 => "Miércoles",
            4 => "Jueves",
            5 => "Viernes",
            _ => $"Día {dia}",
        };
    }

    /// <summary>
    /// Builds one group per faena day and quality, with total medias, the cuarteo part and the
    /// split by delivery day.
    /// </summary>
    private static List<GrupoFaena> ArmarGrupos(
        IReadOnlyList<PedidoCantidadDia> lineas,
        Dictionary<int, PedidoFormaRegla> porForma)
    {
        List<GrupoFaena> grupos = new();
        foreach (System.Linq.IGrouping<(short dia, int calidad), PedidoCantidadDia> g in lineas
                     .Where(l => l.Cantidad > 0 && l.DiaFaena is >= 1 and <= 5)
                     .GroupBy(l => (l.DiaFaena, calidad: l.Calidad <= 0 ? 1 : l.Calidad)))
        {
            GrupoFaena grupo = new()
            {
                DiaFaena = g.Key.dia,
                Calidad = g.Key.calidad,
            };
            foreach (PedidoCantidadDia l in g)
            {
                // Lines whose form is not in the catalog add nothing to medias or cuarteo.
                if (!porForma.TryGetValue(l.Forma, out PedidoFormaRegla forma))
                {
                    continue;
                }

                decimal medias = MediasDe(forma, l.Cantidad);
                grupo.Medias += medias;
                // La media entera no suma al cuarteo.
                decimal aporteCuarteo = EsMediaEntera(forma) ? 0 : medias;
                grupo.Cuarteo += aporteCuarteo;

                // DiaSemana is the delivery day and can differ from DiaFaena, so one faena group
                // can feed several delivery days.
                if (!grupo.PorEntrega.TryGetValue(l.DiaSemana, out AporteEntrega aporte))
                {
                    aporte = new AporteEntrega();
                    grupo.PorEntrega[l.DiaSemana] = aporte;
                }
                aporte.Medias += medias;
                aporte.Cuarteo += aporteCuarteo;

                // Cada forma que pide el mínimo de tres se anota una sola vez.
                if (PideMinimoDeTres(forma) && !grupo.FormasPierna.Any(f => f.Id == forma.Id))
                {
                    grupo.FormasPierna.Add(forma);
                }
            }

            grupos.Add(grupo);
        }

        return grupos;
    }

    private static void RepartirEntrega(Dictionary<short, decimal> dest, List<GrupoFaena> grupos)
    {
        foreach (GrupoFaena grupo in grupos)
        {
            foreach (System.Collections.Generic.KeyValuePair<short, AporteEntrega> aporte in grupo.PorEntrega)
            {
                // Delivery days from different faena groups and qualities are added into the same
                // key.
                dest[aporte.Key] = dest.GetValueOrDefault(aporte.Key) + aporte.Value.Medias;
            }
        }
    }

    /// <summary>
    /// Medias que pide cada línea: la cantidad por la parte de media de la forma
    /// (25, 50, 75 o 100 por ciento). Si el catálogo no la trae, se infiere.
    /// </summary>
    private static decimal MediasDe(PedidoFormaRegla forma, int cantidad)
    {
        if (cantidad <= 0)
        {
            return 0;
        }

        // Any stored part outside 25, 50, 75 or 100 is replaced by the inferred part. Example: 3
        // units of a 75 form give 3 × 75 / 100 = 2.25 medias; 4 units of a 25 form give 1.
        int part = forma.PartMedia is 25 or 50 or 75 or 100 ? forma.PartMedia : PartMediaInferida(forma);
        return ((decimal)(cantidad * part)) / 100m;
    }

    /// <summary>
    /// Si el catálogo viene sin parte de media válida (fuera de 25/50/75/100), se
    /// infiere en cuartos: 25 por cada corte, hasta 100. Media entera, cuarteo
    /// completo o forma sin cortes reconocidos valen 100.
    /// </summary>
    private static int PartMediaInferida(PedidoFormaRegla forma)
    {
        // A null family is treated as empty, so forms without a family fall through to the name
        // and id checks.
        string familia = (forma.Familia ?? string.Empty).Trim().ToUpperInvariant();
        if (familia is "M" or "Q")
        {
            return 100;
        }

        CortesForma cortes = CortesDe(forma);
        if (cortes.Entera)
        {
            return 100;
        }

        // Each recognized cut counts as a quarter. Example: pierna plus cortito gives 2 × 25 = 50;
        // all four cuts give 100.
        int partidas = (cortes.Cos ? 1 : 0) + (cortes.Car ? 1 : 0) + (cortes.Cor ? 1 : 0) + (cortes.Pie ? 1 : 0);
        if (partidas > 0)
        {
            return Math.Min(100, partidas * 25);
        }

        // A form with no recognizable cuts counts as a whole media.
        return 100;
    }

    /// <summary>
    /// Es media entera la forma de familia media, o la forma 10 cuando no trae familia.
    /// </summary>
    private static bool EsMediaEntera(PedidoFormaRegla forma)
    {
        string familia = (forma.Familia ?? string.Empty).Trim().ToUpperInvariant();
        // A form with no family counts as media entera only when its id is 10; id 11 without
        // family still adds to cuarteo.
        return familia is "M" || (string.IsNullOrWhiteSpace(familia) && forma.Id == 10);
    }

    /// <summary>
    /// Aviso (no error): si un grupo (día x calidad) tiene menos de 3 medias y usa
    /// formas de pierna, avisamos y marcamos esas formas. No bloquea.
    /// </summary>
    private static void AvisarMinimoPierna(PedidoMediasResultado r, List<GrupoFaena> grupos)
    {
        foreach (GrupoFaena g in grupos)
        {
            if (g.FormasPierna.Count == 0)
            {
                continue;
            }

            // The minimum of 3 is checked per day and quality group. Example: a group with 2.5
            // medias using a leg form warns; a group with 3 does not.
            if (g.Medias >= MinimoMediasFormaPierna)
            {
                continue;
            }

            string nombres = string.Join(", ", g.FormasPierna.Select(NombreForma));
            r.Advertencias.Add($"Faena {NombreDia(g.DiaFaena)}: hay {TextoMedias(g.Medias)} medias y se usó {nombres}. El mínimo recomendado es {MinimoMediasFormaPierna}. Se puede grabar igual.");
            // The warned forms go into FormasError even though this is only a warning.
            Marcar(r.FormasError, g.FormasPierna.Select(f => f.Id).ToArray());
        }
    }

    /// <summary>
    /// Qué cortes manda cada forma, en cuartos. Se mira la familia, después el texto
    /// del nombre y por último el id de la forma.
    /// </summary>
    private static CortesForma CortesDe(PedidoFormaRegla forma)
    {
        string familia = (forma.Familia ?? string.Empty).Trim().ToUpperInvariant();
        if (familia == "M")
        {
            return new CortesForma { Entera = true };
        }

        if (familia == "Q")
        {
            return new CortesForma { Cos = true, Car = true, Cor = true, Pie = true };
        }

        // The name is matched after removing accents and uppercasing, so "Careta" and "careta"
        // both match "CARE".
        string nombre = Normalizar(forma.Nombre);
        bool tieneCos = nombre.Contains("COSTILLAR", StringComparison.Ordinal);
        bool tieneCar = nombre.Contains("CARE", StringComparison.Ordinal);
        bool tieneCor = nombre.Contains("CORTITO", StringComparison.Ordinal);
        bool tienePie = nombre.Contains("PIERNA", StringComparison.Ordinal);
        if (tieneCos || tieneCar || tieneCor || tienePie)
        {
            return new CortesForma { Cos = tieneCos, Car = tieneCar, Cor = tieneCor, Pie = tienePie };
        }

        // Ids are only used when neither the family nor the name gives any cut; unknown ids get no
        // cuts at all.
        return forma.Id switch
        {
            1 => new CortesForma { Pie = true, Cor = true, Car = true },
            2 => new CortesForma { Pie = true, Cor = true },
            3 or 9 => new CortesForma { Pie = true },
            4 or 8 => new CortesForma { Cor = true },
            5 or 7 => new CortesForma { Car = true },
            6 => new CortesForma { Cos = true },
            10 => new CortesForma { Entera = true },
            11 => new CortesForma { Cos = true, Car = true, Cor = true, Pie = true },
            _ => default,
        };
    }

    /// <summary>
    /// Piden el mínimo de tres las formas 1 y 3 sin familia o de familia "D", y las
    /// de familia "D" que son pierna sola o pierna con cortito y careta.
    /// </summary>
    private static bool PideMinimoDeTres(PedidoFormaRegla forma)
    {
        string familia = (forma.Familia ?? string.Empty).Trim().ToUpperInvariant();
        // Ids 1 and 3 need the three-media minimum with no family or family "D", without looking
        // at their cuts.
        if (forma.Id is 1 or 3 && familia is "" or "D")
        {
            return true;
        }

        if (familia != "D")
        {
            return false;
        }

        CortesForma cortes = CortesDe(forma);
        // Despite the name, this requires pierna, cortito and careta together, without costillar.
        bool piernaMasCortito = cortes.Pie && cortes.Cor && cortes.Car && !cortes.Cos;
        bool soloPierna = cortes.Pie && !cortes.Cor && !cortes.Car && !cortes.Cos;
        return piernaMasCortito || soloPierna;
    }

    private static string Normalizar(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
        {
            return string.Empty;
        }

        // FormD splits accented letters into a base letter and a mark, and the loop then drops the
        // marks.
        string normalizado = texto.Trim().Normalize(System.Text.NormalizationForm.FormD);
        System.Text.StringBuilder sb = new(normalizado.Length);
        foreach (char c in normalizado)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                sb.Append(c);
            }
        }

        return sb.ToString().Normalize(System.Text.NormalizationForm.FormC).ToUpperInvariant();
    }

    /// <summary>
    /// Ids already present are skipped, so repeated warnings do not duplicate marks.
    /// </summary>
    private static void Marcar(List<int> dest, params int[] ids)
    {
        foreach (int id in ids)
        {
            if (!dest.Contains(id))
            {
                dest.Add(id);
            }
        }
    }

    private sealed class AporteEntrega
    {
        public decimal Medias { get; set; }

        public decimal Cuarteo { get; set; }
    }

    private readonly struct CortesForma
    {
        public bool Entera { get; init; }

        public bool Cos { get; init; }

        public bool Car { get; init; }

        public bool Cor { get; init; }

        public bool Pie { get; init; }
    }

    private sealed class GrupoFaena
    {
        public short DiaFaena { get; set; }

        public int Calidad { get; set; }

        public decimal Medias { get; set; }

        /// <summary>Medias que arma cuarteo (todo corte salvo la entera).</summary>
        public decimal Cuarteo { get; set; }

        // Deja la cuenta por día de entrega para el total de la semana.
        public Dictionary<short, AporteEntrega> PorEntrega { get; } = new();

        public List<PedidoFormaRegla> FormasPierna { get; } = new();
    }
}

/// <summary>
/// Regla de plazos: días entre la fecha de faena y cada etapa, por familia de producto.
/// </summary>
public sealed class PedidoPlazoRegla
{
    public string Familia { get; set; } = string.Empty;
    public string Etapa { get; set; } = string.Empty;
    public short DiasOf { get; set; }
}

/// <summary>
/// Línea del pedido proyectada al programa de plantas.
/// </summary>
public sealed class PedidoPlantaLinea
{
    public short DiaFaena { get; set; }
    public string Familia { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;

    public int Medias { get; set; }
    public int Calidad { get; set; }
    public int TipoDesposte { get; set; }
    /// <summary>Id de la forma del catálogo.</summary>
    public int Forma { get; set; }
}

public sealed class PedidoPlantaTipoDesposte
{
    public int Id { get; set; }
    public string Nombre { get; set; } = string.Empty;
}

public sealed class PedidoPlantaTarea
{
    public string Tarea { get; set; } = string.Empty;
    public short DiaFaena { get; set; }
    public short DiaTrabajo { get; set; }
    public decimal Cantidad { get; set; }
}

/// <summary>Resultado de Programa de Plantas.</summary>
public sealed class PedidoPlantaPrograma
{
    /// <summary>Medias de faena por calidad y día.</summary>
    public Dictionary<int, Dictionary<short, decimal>> FaenaPorCalidad { get; set; } = new();
    public List<PedidoPlantaTarea> Tareas { get; set; } = new();
}
