using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;

namespace SabioAPI.Services.Playground;

/// <summary>Recorrido de humo de una demo (ADR 0014): entra como seldetia, como su cliente y como su
/// vendedor, y con cada uno abre el menú y, salvo con seldetia, recorre la parte de la tienda. Lo usa el
/// Operador de plataforma (`playground_recorrer`).
///
/// **Precio, sin ensuciar el carrito.** Además del menú, el cliente y el vendedor hacen una vuelta de
/// carrito: `carrito/post` agrega un artículo y `carrito/comprobante-no-contable` lo devuelve como lo ve
/// la tienda. Después el carrito se deja como estaba: si el artículo no estaba se borra su línea, y si
/// ya estaba se le vuelve a poner la cantidad de antes. El artículo es el pedido o, si no se pide
/// ninguno, el primero publicado en la web con precio (`Vtaweb=true AND Prelis&gt;0`) y, faltando ese,
/// el primero con precio; si no hay ninguno, el perfil dice por qué no probó el carrito.</summary>
public sealed class PlaygroundProbador
{
    private readonly IPlaygroundService _playground;
    private readonly ISabioDbContextFactory _dbFactory;
    private readonly ISistemaConfigService _sistemaConfig;
    private readonly RalbeTia.ApiErp.ApiLocal _api;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuracion;
    private const int MaxMotivo = 240;

    public PlaygroundProbador(IPlaygroundService playground, ISabioDbContextFactory dbFactory, ISistemaConfigService sistemaConfig, RalbeTia.ApiErp.ApiLocal api, Microsoft.Extensions.Configuration.IConfiguration configuracion)
    {
        _playground = playground;
        _dbFactory = dbFactory;
        _sistemaConfig = sistemaConfig;
        _api = api;
        _configuracion = configuracion;
    }

    public async Task<PlaygroundProbador.Resultado> ProbarAsync(string alias, string? articulo, CancellationToken ct)
    {
        var demo = _playground.Obtener(alias);
        if (!demo.Success || demo.Demo == null)
        {
            return new PlaygroundProbador.Resultado(alias, Array.Empty<PlaygroundProbador.Perfil>(), demo.Error?.Detail ?? $"No hay una demo «{alias}».");
        }

        if (!demo.Demo.Lista)
        {
            return new PlaygroundProbador.Resultado(alias, Array.Empty<PlaygroundProbador.Perfil>(), "La demo todavía no está conectada (se está creando): esperala con playground_esperar.");
        }

        // El stack en el que corre la API de las demos; sin stack propio corren en esta misma API.
        var stack = PlaygroundRutas.HayStack ? PlaygroundRutas.Config(_configuracion).Stack?.UrlApi : null;

        // Corriendo en esta API, el menú de la demo se lee fresco: se invalida su cache antes de recorrerlo.
        if (stack == null)
        {
            // Lowercased alias, so the cache key matches regardless of how the alias was typed.
            await _sistemaConfig.InvalidateNodosCacheAsync(demo.Demo.Alias.ToLowerInvariant());
        }

        var perfiles = new List<PlaygroundProbador.Perfil>
        {
            await ProbarPerfilAsync(demo.Demo.Alias, 0, stack, null, null, null, ct),
        };

        // La demo «de copia» solo se recorre como seldetia.
        if (demo.Demo.Copia)
        {
            return new PlaygroundProbador.Resultado(demo.Demo.Alias, perfiles, null, true);
        }

        // El artículo se elige una vez para los dos perfiles de tienda; si falta, se le dice el motivo al
        // perfil. El vendedor prueba el carrito sobre la cuenta del cliente: si no se pudo entrar como
        // cliente, no hay cuenta y la prueba de carrito no se arma.
        var (codigo, sinArticulo) = await ArticuloAsync(demo.Demo.Alias, articulo, ct);
        // The customer must run before the salesperson, because the salesperson's cart round uses
        // the account the customer profile returns.
        var probarCarrito = await ProbarPerfilAsync(demo.Demo.Alias, 1, stack, codigo, sinArticulo, null, ct);
        perfiles.Add(probarCarrito);
        perfiles.Add(await ProbarPerfilAsync(demo.Demo.Alias, 2, stack, codigo, sinArticulo, probarCarrito.Cuenta, ct));

        return new PlaygroundProbador.Resultado(demo.Demo.Alias, perfiles);
    }

    /// <summary>Entra con el perfil (0 seldetia, 1 cliente, 2 vendedor), lee su menú y, salvo con seldetia,
    /// mira que tenga la tienda y hace la vuelta de carrito.</summary>
    private async Task<PlaygroundProbador.Perfil> ProbarPerfilAsync(string alias, int tipo, string? stack, string? articulo, string? sinArticulo, int? cuentaDelCliente, CancellationToken ct)
    {
        var acceso = await _playground.AccesoAsync(alias, tipo);
        var nombre = tipo switch
        {
            1 => $"cliente ({acceso.Login})",
            2 => $"vendedor ({acceso.Login})",
            _ => $"seldetia",
        };
        if (!acceso.Success)
        {
            return new PlaygroundProbador.Perfil(nombre, false, Array.Empty<string>(), [new PlaygroundProbador.Paso(false, acceso.Error?.Detail ?? "no se pudo entrar")]);
        }

        var pasos = new List<PlaygroundProbador.Paso>();
        // The customer tests its own account; the salesperson tests the customer's account passed
        // in, so if the customer could not sign in the salesperson has none and skips the cart
        // round.
        int? cuenta = tipo == 1 ? acceso.UserId : cuentaDelCliente;
        if (tipo == 1)
        {
            nombre += $", cuenta #{acceso.CuentaNumero ?? acceso.UserId}";
        }

        List<PlaygroundProbador.NodoDelMenu> nodos;
        try
        {
            var respuesta = await _api.EnviarComoAsync(acceso.Token, stack, "GET", "sistemaconfig/getnodos", null, ct);
            nodos = respuesta.Ok
                ? System.Text.Json.JsonSerializer.Deserialize<List<PlaygroundProbador.NodoDelMenu>>(respuesta.Texto, PlaygroundProbador.Json) ?? new List<PlaygroundProbador.NodoDelMenu>()
                : new List<PlaygroundProbador.NodoDelMenu>();
            if (!respuesta.Ok)
            {
                pasos.Add(new PlaygroundProbador.Paso(false, $"el menú no cargó ({PlaygroundProbador.Motivo(respuesta)})"));
            }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            // Sign-in worked here, so Entra stays true; the failure is counted as one failed step,
            // and the customer keeps its account in the result.
            return new PlaygroundProbador.Perfil(nombre, true, Array.Empty<string>(), [new PlaygroundProbador.Paso(false, $"entra, pero la API no contesta: {e.Message}")], tipo == 1 ? cuenta : null);
        }

        // Hidden nodes and nodes without a form are not screens; they are dropped before listing
        // screens and before looking for the shop.
        var visibles = nodos.Where(n => !n.Oculta && !string.IsNullOrWhiteSpace(n.Formul)).ToList();
        // Names fall back Label, then Descri, then Codigo; duplicates differing only in case are
        // merged and the list is sorted for a stable report.
        var pantallas = visibles
            .Select(n => (n.Label ?? n.Descri ?? n.Codigo ?? "").Trim())
            .Where(t => t.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(t => t, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // Only reported when nothing else failed, so a menu that did not load is not also reported
        // as having no permissions.
        if (pantallas.Count == 0 && pasos.Count == 0)
        {
            pasos.Add(new PlaygroundProbador.Paso(false, "entra pero no ve ninguna pantalla (sin permisos en el menú)"));
        }

        if (tipo == 0)
        {
            return new PlaygroundProbador.Perfil(nombre, true, pantallas, pasos);
        }

        var tienda = visibles
            .Where(n => PlaygroundProbador.PantallasDeTienda.Any(p => string.Equals(n.Formul.Trim(), p, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        if (tienda.Count == 0)
        {
            pasos.Add(new PlaygroundProbador.Paso(false, "no tiene el catálogo ni el carrito en su menú"));
        }

        // A missing article is reported with the reason from ArticuloAsync, so the profile says
        // why the cart was not tested.
        if (articulo == null)
        {
            pasos.Add(new PlaygroundProbador.Paso(false, sinArticulo ?? "no hay artículo para probar el carrito"));
        }
        else if (!cuenta.HasValue || cuenta.Value <= 0)
        {
            pasos.Add(new PlaygroundProbador.Paso(false, "sin el cliente de las demos no hay cuenta para probar su carrito"));
        }
        else
        {
            pasos.Add(await VueltaDeCarritoAsync(acceso.Token, stack, articulo, cuenta.Value, PlaygroundProbador.ComproDe(tienda), ct));
        }

        return new PlaygroundProbador.Perfil(nombre, true, pantallas, pasos, tipo == 1 ? cuenta : null);
    }

    /// <summary>Agrega el artículo al carrito, lee su precio en el carrito completo
    /// (`carrito/comprobante-no-contable`) y lo deja como estaba.</summary>
    /// <remarks>Si el artículo no estaba en el carrito se borra su línea (`DELETE
    /// carrito/delete/{cuenta}/{articulo}`); si ya estaba, se le vuelve a poner la cantidad de antes
    /// (`carrito/put`). Después se relee el carrito para confirmar que quedó igual.</remarks>
    private async Task<PlaygroundProbador.Paso> VueltaDeCarritoAsync(string token, string? stack, string articulo, int cuenta, string? compro, CancellationToken ct)
    {
        var cod = Uri.EscapeDataString(articulo);
        try
        {
            var antes = await CantidadEnCarritoAsync(token, stack, articulo, cuenta, ct);
            if (!antes.HasValue)
            {
                return new PlaygroundProbador.Paso(false, "el carrito no se pudo leer");
            }

            var put = await _api.EnviarComoAsync(token, stack, "POST", $"carrito/post/{cod}/1/{cuenta}", null, ct);
            if (!put.Ok)
            {
                return new PlaygroundProbador.Paso(false, $"no pudo agregar {articulo} al carrito ({PlaygroundProbador.Motivo(put)})");
            }

            // Body keys are upper-case; COMPROBANTE is only sent when the shop menu gave one.
            var cuerpo = new Dictionary<string, object?> { ["CLIENTE"] = cuenta };
            if (compro != null)
            {
                cuerpo["COMPROBANTE"] = compro;
            }

            var completo = await _api.EnviarComoAsync(token, stack, "POST", "carrito/comprobante-no-contable", JsonSerializer.Serialize(cuerpo), ct);
            // The price is only parsed when the full-cart call succeeded, but the undo below still
            // runs in every case, so the cart is restored even when the price check fails.
            var precio = completo.Ok ? PlaygroundProbador.PrecioDe(completo.Texto, articulo) : null;

            // The undo depends on the count read before adding: 0 deletes the whole line, any
            // other count is written back with carrito/put, so an article already present at 3
            // ends at 3 again instead of being removed.
            var deshacer = antes == 0
                ? await _api.EnviarComoAsync(token, stack, "DELETE", $"carrito/delete/{cuenta}/{cod}", null, ct)
                : await _api.EnviarComoAsync(token, stack, "POST", $"carrito/put/{cod}/{antes}/{cuenta}", null, ct);
            // The cart is reread after the undo; the step only passes when the undo call succeeded
            // and this count equals the earlier one, so a failed reread (null) also shows as not
            // restored.
            var despues = await CantidadEnCarritoAsync(token, stack, articulo, cuenta, ct);
            var volvio = deshacer.Ok && despues == antes ? "" : $" OJO: el carrito no volvió a como estaba ({despues} en lugar de {antes}).";

            var cual = compro != null ? $" (comprobante {compro})" : "";
            if (!completo.Ok)
            {
                return new PlaygroundProbador.Paso(false, $"agregó {articulo}, pero el carrito completo no abre{cual}: {PlaygroundProbador.Motivo(completo)}.{volvio}");
            }

            if (!precio.HasValue)
            {
                return new PlaygroundProbador.Paso(false, $"agregó {articulo}, pero el carrito no lo muestra{cual}.{volvio}");
            }

            if (precio.Value.Precio <= 0)
            {
                return new PlaygroundProbador.Paso(false, $"agregó {articulo} ({precio.Value.Descripcion}), pero el carrito lo muestra sin precio{cual}.{volvio}");
            }

            // The round passes only if the cart was also restored; a correct price with a changed
            // cart still counts as a failure.
            return new PlaygroundProbador.Paso(volvio.Length == 0, $"carrito: agregó {articulo} ({precio.Value.Descripcion}), lo muestra a $ {precio.Value.Precio:N2}{cual}, y lo dejó como estaba.{volvio}");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            // A cut-off round may have left the article in the cart, so the message points to
            // checking CARRITO by hand.
            return new PlaygroundProbador.Paso(false, $"la vuelta de carrito se cortó: {e.Message}. Mirá con playground_consultar si quedó {articulo} en CARRITO.");
        }
    }

    /// <summary>Lee la cantidad de un artículo en el carrito del cliente desde `carrito/resumen` (el 0 es
    /// que no esté y el null es que la API no contestó).</summary>
    private async Task<int?> CantidadEnCarritoAsync(string token, string? stack, string articulo, int cuenta, CancellationToken ct)
    {
        var resumen = await _api.EnviarComoAsync(token, stack, "GET", $"carrito/resumen/{cuenta}", null, ct);
        if (!resumen.Ok)
        {
            return null;
        }

        // A 200 body that is not JSON throws JsonException here; callers inside the carrito round
        // catch it, so a bad resumen ends the round with "se cortó" rather than counting as 0.
        using var doc = JsonDocument.Parse(resumen.Texto);
        // Lines for the same article are summed, so two lines of 2 and 3 read as 5; a body without
        // "lineas" reads as an empty cart (0), not as a failure.
        return PlaygroundProbador.Campo(doc.RootElement, "lineas") is { ValueKind: JsonValueKind.Array } lineas
            ? lineas.EnumerateArray().Where(l => PlaygroundProbador.EsElArticulo(l, articulo)).Sum(l => PlaygroundProbador.Campo(l, "cantidad") is { ValueKind: JsonValueKind.Number } c && c.TryGetInt32(out var q) ? q : 0)
            : 0;
    }

    /// <summary>El precio unitario y la descripción del artículo en el carrito completo: la línea que lo
    /// trae, y si está dos veces se queda con la primera.</summary>
    private static (decimal Precio, string Descripcion)? PrecioDe(string json, string articulo)
    {
        using var doc = JsonDocument.Parse(json);
        if (PlaygroundProbador.Campo(doc.RootElement, "lineasArticulos") is not { ValueKind: JsonValueKind.Array } lineas)
        {
            return null;
        }

        // Only the first matching line is used; the return inside the loop ends it.
        foreach (var l in lineas.EnumerateArray().Where(l => PlaygroundProbador.EsElArticulo(l, articulo)))
        {
            var cantidad = PlaygroundProbador.Campo(l, "cantidad") is { ValueKind: JsonValueKind.Number } c && c.TryGetDecimal(out var q) ? q : 0m;
            var subtotal = PlaygroundProbador.Campo(l, "subtotal") is { ValueKind: JsonValueKind.Number } s && s.TryGetDecimal(out var t) ? t : 0m;
            var descripcion = PlaygroundProbador.Campo(l, "descripcion") is { ValueKind: JsonValueKind.String } d ? d.GetString()!.Trim() : "";
            // The unit price comes from subtotal over quantity, e.g. subtotal 300 for 3 units
            // gives 100; a zero or missing quantity yields 0, which the caller reports as "sin
            // precio".
            return (cantidad != 0 ? subtotal / cantidad : 0m, descripcion);
        }

        return null;
    }

    private static bool EsElArticulo(JsonElement renglon, string articulo)
    {
        return PlaygroundProbador.Campo(renglon, "codArt") is var codigo && codigo is { ValueKind: JsonValueKind.String } c
            && string.Equals(c.GetString()?.Trim(), articulo.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>El campo por nombre sin distinguir mayúsculas.</summary>
    private static JsonElement? Campo(JsonElement objeto, string nombre)
    {
        return objeto.ValueKind != JsonValueKind.Object ? null : objeto.EnumerateObject().Where(p => p.Name.Equals(nombre, StringComparison.OrdinalIgnoreCase)).Select(p => (JsonElement?)p.Value).FirstOrDefault();
    }

    /// <summary>El artículo que la vuelta de carrito toca y después deja como estaba: el pedido si existe
    /// en la demo; si no se pide ninguno, el primero publicado en la web con precio y, faltando ese, el
    /// primero con precio, en orden de código. Si no hay ninguno se devuelve el motivo.</summary>
    private async Task<(string? Articulo, string? Motivo)> ArticuloAsync(string alias, string? pedido, CancellationToken ct)
    {
        await using var db = _dbFactory.CreateDbContext(alias);
        if (!string.IsNullOrWhiteSpace(pedido))
        {
            // A requested code is trimmed and must exist exactly; it is used even if it has no
            // price or is not published.
            var codigo = pedido.Trim();
            var existe = await db.Articulos.AsNoTracking().Where(a => a.Codigo == codigo).Select(a => a.Codigo).FirstOrDefaultAsync(ct);
            return existe != null ? (existe, null) : (null, $"el artículo {codigo} no existe en la demo");
        }

        // First published with price, else any with price, each taking the lowest code, so the
        // same article is picked on every run while the data is unchanged.
        var n = await db.Articulos.AsNoTracking()
            .Where(a => a.Vtaweb == true && a.Prelis > 0)
            .OrderBy(a => a.Codigo)
            .Select(a => a.Codigo)
            .FirstOrDefaultAsync(ct)
            ?? await db.Articulos.AsNoTracking()
                .Where(a => a.Prelis > 0)
                .OrderBy(a => a.Codigo)
                .Select(a => a.Codigo)
                .FirstOrDefaultAsync(ct);
        return n != null ? (n, null) : (null, "no hay artículos con precio para probar el carrito");
    }

    /// <summary>El comprobante que el menú de la tienda le pasa en sus parámetros (`Compro=`), prefiriendo
    /// las pantallas «Carrito». Sale de los mismos nodos que ya bajó el recorrido.</summary>
    private static string? ComproDe(List<PlaygroundProbador.NodoDelMenu> tienda)
    {
        // Carrito screens (anything whose form starts with "Carrito") sort first; parameters split
        // on comma or pipe, and "Compro = X" is matched ignoring case and spaces. The first
        // non-empty value wins.
        return tienda
            .OrderBy(n => n.Formul.StartsWith("Carrito", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .Select(n => (n.Parame ?? "").Split([',', '|'], StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split('=', 2)).FirstOrDefault(p => p.Length == 2 && p[0].Trim().Equals("Compro", StringComparison.OrdinalIgnoreCase))?[1].Trim())
            .FirstOrDefault(c => !string.IsNullOrEmpty(c));
    }

    private static string Motivo(RalbeTia.ApiErp.ApiLocal.Respuesta r)
    {
        var texto = r.Texto.Trim();
        // Long bodies are cut to MaxMotivo characters plus an ellipsis to keep the report
        // readable.
        if (texto.Length > MaxMotivo)
        {
            texto = texto.Substring(0, MaxMotivo) + "…";
        }

        // With a body: "404: text"; with an empty body, the numeric code and its enum name.
        return texto.Length > 0 ? $"{(int)r.Codigo}: {texto}" : $"{(int)r.Codigo} {r.Codigo}";
    }

    private static readonly string[] PantallasDeTienda = ["Catalogo", "PedidoFarmaPanel", "Carrito", "CarritoPanel"];

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Solo los campos del menú que usa el recorrido; el resto se ignora al deserializar.</summary>
    private sealed class NodoDelMenu
    {
        public string? Codigo { get; set; }
        public string? Descri { get; set; }
        public string? Label { get; set; }
        public string? Formul { get; set; }
        public string? Parame { get; set; }
        public bool Oculta { get; set; }
    }

    /// <summary>Lo que deja cada perfil: el cliente lleva el número de su cuenta para que el vendedor
    /// pruebe el carrito sobre ella.</summary>
    public sealed record Perfil(string Nombre, bool Entra, IReadOnlyList<string> Pantallas, IReadOnlyList<PlaygroundProbador.Paso> Pasos, int? Cuenta = null)
    {
        /// <summary>
        /// Not being able to sign in counts as one failure, added to each failed step.
        /// </summary>
        public int Fallas => (Entra ? 0 : 1) + Pasos.Count(p => !p.Ok);
    }

    public sealed record Paso(bool Ok, string Texto);

    public sealed record Resultado(string Alias, IReadOnlyList<PlaygroundProbador.Perfil> Perfiles, string? Motivo = null, bool Copia = false);
}
