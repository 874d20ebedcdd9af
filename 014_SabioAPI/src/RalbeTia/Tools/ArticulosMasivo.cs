using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using QuataTia.DTOs.Articulos;
using QuataTia.DTOs.Articulos.ActualizarArticulos;
using SabioDbContext;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Apoyo de las herramientas que cambian muchos artículos a la vez: lo que se
/// mostró por turno, la lectura de los valores que manda el modelo, los permisos
/// y los textos que describen los cambios y su efecto en las listas.
/// </summary>
internal static class ArticulosMasivo
{
    /// <summary>Cuántos códigos entran en cada consulta.</summary>
    private const int CodigosPorConsulta = 1000;

    /// <summary>Hasta cuánto guarda una propuesta.</summary>
    internal static readonly TimeSpan Vigencia = TimeSpan.FromHours(2);

    /// <summary>Lee los parámetros del modelo con o sin respetar mayúsculas.</summary>
    internal static readonly JsonSerializerOptions Lectura = new() { PropertyNameCaseInsensitive = true };

    /// <summary>El cambio que se mostró, por turno: es el sí.</summary>
    internal static readonly ConcurrentDictionary<string, CambioMostrado> Cambios = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Lotes de un paso, por turno: a diferencia del masivo, no hay segunda corrida.</summary>
    internal static readonly ConcurrentDictionary<string, LoteMostrado> Lotes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Un cambio masivo mostrado: filtros, cambios, cuántos toca y el resumen.</summary>
    internal sealed record CambioMostrado(
        ActualizarArticulosFiltrosDTO Filtros,
        ActualizarArticulosCambiosDTO Cambios,
        int Total,
        string Resumen,
        string TurnId,
        DateTime Cuando);

    /// <summary>Una corrida de un paso, ya calculada, con el sí pendiente.</summary>
    internal sealed record LoteMostrado(
        List<Fila> Filas,
        string TurnId,
        DateTime Cuando,
        bool Confirmado = false,
        LoteEstado Estado = null);

    /// <summary>Un artículo del lote: código, si es alta, modelo y los campos a cambiar.</summary>
    internal sealed record Fila(
        string Codigo,
        bool Alta,
        string Modelo,
        Dictionary<string, JsonElement> Campos,
        bool CostoFijo = false);

    /// <summary>Los códigos pedidos que ya existen, consultados por tandas.</summary>
    internal static async Task<HashSet<string>> ExistentesAsync(
        ISabioDbContextFactory dbFactory, string alias, IEnumerable<string> codigos, CancellationToken ct)
    {
        HashSet<string> existentes = new(StringComparer.OrdinalIgnoreCase);
        // Codes are made distinct ignoring case and empty codes are dropped; the batches of 1000
        // keep each IN list of the query bounded. A null entry in the list would throw on Length.
        List<string[]> lotes = [.. (codigos ?? []).Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Chunk(CodigosPorConsulta)];

        // One context serves every batch and is disposed when the method returns.
        await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);
        foreach (string[] lote in lotes)
        {
            foreach (string codigo in await db.Articulos
                .AsNoTracking()
                .Where(r => lote.Contains(r.Codigo))
                .Select(r => r.Codigo)
                .ToListAsync(ct)
                .ConfigureAwait(false))
            {
                // Stored codes are trimmed before they are added, so callers compare trimmed
                // codes; the set ignores case, matching the filter above.
                existentes.Add(codigo.Trim());
            }
        }

        return existentes;
    }

    /// <summary>Empresa, usuario y datos: la clave de lo mostrado.</summary>
    internal static string Clave(ToolExecutionContext context) =>
        $"{context.Principal.Alias}|{context.Principal.Usuario}|{context.Principal.AliasDatos}";

    /// <summary>Un valor del JSON como texto.</summary>
    internal static string Texto(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.String => v.GetString() ?? "",
        JsonValueKind.Number => v.GetRawText(),
        JsonValueKind.True => "1",
        JsonValueKind.False => "0",
        _ => ""
    };

    /// <summary>Número desde un texto armado por el modelo: separadores de miles y decimal en los dos orígenes.</summary>
    internal static decimal? Numero(string texto)
    {
        // Keeps only digits, both separators and the minus sign, so currency symbols, spaces and a
        // "%" sign are dropped before parsing; any other text with no digits returns null.
        string limpio = new string([.. texto.Where(ch => char.IsDigit(ch)
            || ch is ',' or '.' or '-')]);
        if (limpio.Length == 0)
        {
            return null;
        }
        int puntoAt = limpio.LastIndexOf('.');
        int comaAt = limpio.LastIndexOf(',');
        // With both separators present, whichever comes last is the decimal one: "1.234,56"
        // becomes 1234.56 and "1,234.56" also becomes 1234.56.
        if (puntoAt >= 0 && comaAt >= 0)
        {
            limpio = comaAt > puntoAt
                ? limpio.Replace(".", "").Replace(',', '.')
                : limpio.Replace(",", "");
        }
        else if (comaAt >= 0)
        {
            // A single comma is taken as the decimal mark ("12,5" is 12.5); several commas are
            // thousands separators ("1,234,567" is 1234567).
            limpio = limpio.Count(ch => ch == ',') > 1 ? limpio.Replace(",", "") : limpio.Replace(',', '.');
        }
        else if (limpio.Count(ch => ch == '.') > 1)
        {
            limpio = limpio.Replace(".", "");
        }
        // Invariant culture is required here because the text was already normalized to a dot
        // decimal; a leftover stray minus sign makes the parse fail and returns null.
        return decimal.TryParse(limpio, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value)
            ? value
            : null;
    }

    /// <summary>Campos de la ficha y su nombre en cristiano.</summary>
    internal static readonly IReadOnlyDictionary<string, string> CamposFicha = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["Descri"] = "descripción",
        ["Codbar"] = "código de barras",
        ["Codabr"] = "código abreviado",
        ["Codpro"] = "código del proveedor",
        ["Observ"] = "observación",
        ["Subrub"] = "subrubro",
        ["Rubro"] = "rubro",
        ["Marca"] = "marca",
        ["Modelo"] = "modelo",
        ["Unidad"] = "unidad",
        ["Perfil"] = "perfil",
        ["Tippro"] = "tipo de producto",
        ["Moneda"] = "moneda",
        ["Iva"] = "IVA %",
        ["Cosrep"] = "costo de reposición",
        ["Bonifi"] = "bonificación %",
        ["Poruti"] = "utilidad %",
        ["Prelis"] = "precio de lista",
        ["Impint"] = "impuesto interno",
        ["Muestk"] = "mueve stock",
        ["Vtaweb"] = "en la web",
        ["Muelis"] = "oculto en listas",
        ["Esliqui"] = "liquidación",
        ["Nivmin"] = "nivel mínimo",
        ["Nivrep"] = "nivel de reposición",
        ["Nivopt"] = "nivel óptimo",
        ["Peso"] = "peso",
        ["Comisi"] = "comisión %"
    };

    /// <summary>La propiedad como texto, para el informe antes del sí.</summary>
    internal static string Actual(ArticuloABMFichaDTO ficha, string campo)
    {
        // The property is looked up ignoring case, so a field name from CamposFicha maps to the
        // record property; an unknown name gives "(vacío)", the same as a null value.
        object valor = typeof(ArticuloABMFichaDTO).GetProperty(campo,
            BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)?.GetValue(ficha);
        return valor switch
        {
            null => "(vacío)",
            bool b => b ? "sí" : "no",
            decimal n => n.ToString("0.####", CultureInfo.GetCultureInfo("es-AR")),
            _ => valor.ToString() ?? ""
        };
    }

    /// <summary>
    /// Pone en la propiedad de la ficha (sin mirar mayúsculas) el valor de la fila, convertido al
    /// tipo de la propiedad: texto tal cual, números con <see cref="Numero"/>, sí/no desde 1, true,
    /// sí o s. Un campo que la ficha no tiene, o un número que no se lee, no toca nada y vuelve
    /// con el problema (null si lo puso).
    /// </summary>
    internal static string? Poner(ArticuloABMFichaDTO ficha, string campo, JsonElement valor)
    {
        PropertyInfo? propiedad = typeof(ArticuloABMFichaDTO).GetProperty(campo,
            BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        if (propiedad is null || !propiedad.CanWrite)
        {
            return $"`{campo}` no es un campo del artículo";
        }
        string texto = Texto(valor).Trim();
        Type tipo = Nullable.GetUnderlyingType(propiedad.PropertyType) ?? propiedad.PropertyType;
        if (tipo == typeof(string))
        {
            propiedad.SetValue(ficha, texto);
            return null;
        }
        if (tipo == typeof(bool))
        {
            propiedad.SetValue(ficha, texto.ToLowerInvariant() is "1" or "true" or "si" or "sí" or "s");
            return null;
        }
        if (Numero(texto) is not decimal numero)
        {
            return $"`{campo}`: «{texto}» no es un número";
        }
        propiedad.SetValue(ficha, Convert.ChangeType(tipo == typeof(decimal) ? numero : Math.Round(numero), tipo, CultureInfo.InvariantCulture));
        return null;
    }

    /// <summary>
    /// Si la fila toca costo, bonificación, utilidad, precio de lista o IVA,
    /// vuelve a calcular los precios de la ficha con las fórmulas de la pantalla:
    /// lo que la fila cambió queda fijo y el resto se recalcula.
    /// </summary>
    internal static void RecalcularPrecios(IArticulosAbmService abm, ArticuloABMFichaDTO ficha, Fila fila)
    {
        // Rows that touch none of these five fields leave the record as it is and skip the
        // calculation call.
        if (!new[] { "Cosrep", "Bonifi", "Poruti", "Prelis", "Iva" }
            .Any(c => fila.Campos.Keys.Any(k => string.Equals(k, c, StringComparison.OrdinalIgnoreCase))))
        {
            return;
        }
        var respuesta = abm.CalcularPrecios(new ArticuloABMCalculoPreciosRequestDTO
        {
            Cosrep = ficha.Cosrep,
            Strbon = fila.Campos.Keys.Any(k => string.Equals(k, "Bonifi", StringComparison.OrdinalIgnoreCase)) ? null : ficha.Strbon,
            Bonifi = ficha.Bonifi,
            Struti = fila.Campos.Keys.Any(k => string.Equals(k, "Poruti", StringComparison.OrdinalIgnoreCase)) ? null : ficha.Struti,
            Poruti = ficha.Poruti,
            Prelis = ficha.Prelis,
            Iva = ficha.Iva,
            Impint = ficha.Impint,
            FijarLista = fila.Campos.Keys.Any(k => string.Equals(k, "Prelis", StringComparison.OrdinalIgnoreCase)),
            FijarCosto = fila.Campos.Keys.Any(k => string.Equals(k, "Prelis", StringComparison.OrdinalIgnoreCase))
                && (fila.Campos.Keys.Any(k => string.Equals(k, "Cosrep", StringComparison.OrdinalIgnoreCase)) || fila.CostoFijo)
        });
        // Only the price fields come back from the calculation; Iva and Impint keep what the
        // record already had.
        ficha.Cosrep = respuesta.Cosrep;
        ficha.Strbon = respuesta.Strbon;
        ficha.Bonifi = respuesta.Bonifi;
        ficha.Struti = respuesta.Struti;
        ficha.Poruti = respuesta.Poruti;
        ficha.Prelis = respuesta.Prelis;
    }

    /// <summary>Alguien que puede tocar artículos: supervisor o con permiso en alguno de los casos de uso de la pantalla.</summary>
    internal static async Task<bool> PuedeActualizarAsync(
        ISistemaConfigService config, ISabioDbContextFactory dbFactory, string alias, CancellationToken ct)
    {
        // A supervisor is allowed without querying the use cases.
        if (await config.EsUsuarioSupervisorAsync(alias).ConfigureAwait(false))
        {
            return true;
        }
        await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);
        // The form name is compared trimmed and lowercased, so stored spacing or case does not
        // hide a use case.
        List<string> causales = await db.Usecase.AsNoTracking()
            .Where(u => u.Formul != null && u.Formul.Trim().ToLower() == "frmactualizararticulos")
            .Select(u => u.Codigo.Trim())
            .ToListAsync(ct)
            .ConfigureAwait(false);
        // A user with no use case on the form gets false without the permission check; otherwise
        // one granted permission is enough.
        return causales.Count > 0 && (await config.CheckPermisosAsync(alias, causales).ConfigureAwait(false))
            .Values.Any(v => v);
    }

    /// <summary>Campos que el modelo pide y el bloque no tiene: el aviso con lo que sí acepta.</summary>
    internal static string CamposDesconocidos<T>(JsonElement arguments, string bloque)
    {
        // When the block is missing or is not an object, there is nothing to warn about and null
        // is returned.
        if (!arguments.TryGetProperty(bloque, out JsonElement campos) || campos.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        List<string> propiedades = [.. typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance).Select(p => p.Name)];
        // Field names are compared to the properties of T ignoring case; the accepted names are
        // listed in camelCase to match what the model sends.
        List<string> desconocidos = [.. campos.EnumerateObject().Select(p => p.Name)
            .Where(n => !propiedades.Contains(n, StringComparer.OrdinalIgnoreCase))];
        // Null means every field is known; any unknown field yields a message meant to stop the
        // tool from building a partial change.
        return desconocidos.Count == 0 ? null :
            $"`{bloque}` no tiene {string.Join(", ", desconocidos.Select(d => $"«{d}»"))}: no armé nada, porque el cambio saldría " +
            $"distinto de lo pedido. Lo que acepta: {string.Join(", ", propiedades.Select(JsonNamingPolicy.CamelCase.ConvertName))}. " +
            "Si lo pedido no entra acá, buscá otro camino y contáselo al usuario.";
    }

    /// <summary>La parte de la tabla de precios que toca la lista, desde los contadores que trae el resumen.</summary>
    internal static string QueTocaDeLaLista(ActualizarArticulosListaResumenDTO r, short lista, decimal porcentaje)
    {
        CultureInfo cr = CultureInfo.GetCultureInfo("es-AR");
        System.Text.StringBuilder s = new($"\n**Lista {lista}: qué fila toca**\n");
        // Only the first five validity dates are listed one by one; the rest are added up into a
        // single line.
        foreach (ActualizarArticulosFilasPorVigenciaDTO f in r.Vigentes.Take(5))
        {
            s.Append($"- {f.Cantidad.ToString("N0", cr)} con vigencia {f.Fecha:dd/MM/yyyy}\n");
        }
        if (r.Vigentes.Count > 5)
        {
            s.Append($"- {r.Vigentes.Skip(5).Sum(f => f.Cantidad).ToString("N0", cr)} con otras {r.Vigentes.Count - 5} fechas, más viejas\n");
        }
        if (r.SinFila > 0)
        {
            s.Append($"- {r.SinFila.ToString("N0", cr)} sin fila en la lista: no cambian\n");
        }
        if (r.EnCero > 0)
        {
            // A zero price becomes the percentage applied to 1, so 10 % leaves 0.1, shown as
            // "0,1".
            s.Append($"- {r.EnCero.ToString("N0", cr)} con precio 0: quedan en " +
                $"{(porcentaje / 100m).ToString("0.####", cr)} (el % se calcula sobre 1, como en el escritorio)\n");
        }
        if (r.Vigentes.Count > 0)
        {
            s.Append("Edita cada fila y conserva su fecha: no crea una vigencia nueva, y lo que se calcule con fecha desde esa vigencia " +
                "toma el precio nuevo. Tampoco toca el precio de lista del artículo (PRELIS). ");
        }
        // This sentence is always appended, even when no row is affected.
        s.Append("Si el usuario pidió otra fecha, esto no la graba: ").Append(VigenciaNueva).Append('\n');
        return s.ToString();
    }

    /// <summary>Cómo se graba una fecha de vigencia distinta.</summary>
    internal const string VigenciaNueva = "una vigencia nueva es una fila nueva en la lista. " +
        "Si la empresa tiene una importación de precios, sale con `generar_archivo` (precios nuevos) e " +
        "`importacion_empresa`; si no, con los pasos del Actualizador rápido de precios.";

    /// <summary>Lo que se editó en la lista, en cristiano.</summary>
    internal static string ListaEditada(ActualizarArticulosAplicarDTO r, short? lista)
    {
        CultureInfo cr = CultureInfo.GetCultureInfo("es-AR");
        System.Text.StringBuilder s = new();
        foreach (ActualizarArticulosFilasPorVigenciaDTO f in r.FilasDeLista.Take(5))
        {
            s.Append($"Lista {lista}: editó {f.Cantidad.ToString("N0", cr)} filas con vigencia {f.Fecha:dd/MM/yyyy}.\n");
        }
        if (r.FilasDeLista.Count > 5)
        {
            // Rows after the first five dates are reported as one total, the same as in
            // QueTocaDeLaLista.
            s.Append($"Lista {lista}: editó {r.FilasDeLista.Skip(5).Sum(f => f.Cantidad).ToString("N0", cr)} filas más, con fechas más viejas.\n");
        }
        if (r.SinFilaEnLista > 0)
        {
            s.Append($"{r.SinFilaEnLista.ToString("N0", cr)} artículos no tienen fila en la lista: no cambió su precio.\n");
        }
        return s.ToString();
    }

    /// <summary>Los cambios del pedido en cristiano, para mostrar y para confirmar.</summary>
    internal static List<string> Describir(ActualizarArticulosCambiosDTO c)
    {
        List<string> lineas = [];
        // A change is listed only when its Aplicar flag is set; a null value shows as "(vacío)".
        void add(bool aplica, string que, object valor)
        {
            if (aplica)
            {
                lineas.Add($"{que}: {valor ?? "(vacío)"}");
            }
        }
        add(c.AplicarSubrubro, "subrubro", c.Subrubro);
        add(c.AplicarMueveStock, "mueve stock", c.MueveStock);
        add(c.AplicarPerfil, "perfil", c.Perfil);
        add(c.AplicarUnidad, "unidad", c.Unidad);
        add(c.AplicarFechaAlta, "fecha de alta", c.FechaAlta?.ToString("dd/MM/yyyy"));
        add(c.AplicarModelo, "modelo (marca)", c.Modelo);
        add(c.AplicarTipoProducto, "tipo de producto", c.TipoProducto);
        add(c.AplicarOcultarLista, "oculto en listas", c.OcultarLista);
        add(c.AplicarObsolmedorn, "observación", c.Obsolmedorn);
        add(c.AplicarSeriales, "seriales", c.Seriales);
        add(c.AplicarUbicacion, "ubicación", c.Ubicacion);
        add(c.AplicarPresentacion, "presentación", c.Presentacion);
        add(c.AplicarGarantiaProveedor, "garantía del proveedor", c.GarantiaProveedor);
        add(c.AplicarGarantiaCliente, "garantía al cliente", c.GarantiaCliente);
        add(c.AplicarTipoMovimiento, "tipo de movimiento", c.TipoMovimiento);
        add(c.AplicarMoneda, "moneda", c.Moneda);
        add(c.AplicarAlicuota, "IVA %", c.Alicuota);
        add(c.AplicarComision, "comisión %", c.Comision);
        // The list percentage is shown with a "%" sign only when it has a value; otherwise the
        // line reads "(vacío)".
        add(c.AplicarLista, $"lista {c.Lista}", c.PorcentajeLista is { } pl ? $"{pl} %" : null);
        add(c.AplicarNivelMinimo, "nivel mínimo", c.NivelMinimo);
        add(c.AplicarNivelReposicion, "nivel de reposición", c.NivelReposicion);
        add(c.AplicarNivelOptimo, "nivel óptimo", c.NivelOptimo);
        add(c.AplicarAptoWeb, "en la web", c.AptoWeb);
        // TipoValor picks at most one price change; any value outside 1 to 5 adds no price line.
        switch (c.TipoValor)
        {
            case 1:
                // The custom format always shows the sign, so 5 prints "+5" and -2.5 prints
                // "-2.5".
                lineas.Add($"costo {c.PorcentajeCosto:+0.##;-0.##} %" +
                    (c.CostoRecalculaPrecio ? ", recalcula el precio" : ", recalcula la utilidad"));
                break;
            case 2:
                lineas.Add($"bonificación {c.Bonificacion} %");
                break;
            case 3:
                // The "+" only marks that the profit is added to the current one; without it the
                // value replaces the profit.
                lineas.Add($"utilidad {(c.UtilidadSuma ? "+" : "")}{c.Utilidad} %" +
                    (c.UtilidadRecalculaPrecio ? ", recalcula el precio" : ", recalcula el costo"));
                break;
            case 4:
                lineas.Add($"precio de lista {c.PorcentajePrecio:+0.##;-0.##} %" +
                    (c.PrecioRecalculaUtilidad ? ", recalcula la utilidad" : ", recalcula el costo"));
                break;
            case 5:
                lineas.Add($"costo en pesos {c.MontoCosto}" + (c.CostoReemplaza ? " (reemplaza)" : " (suma)"));
                break;
        }
        if (c.ActualizarPrecioProveedor)
        {
            lineas.Add("también el precio del proveedor del filtro");
        }
        return lineas;
    }
}
