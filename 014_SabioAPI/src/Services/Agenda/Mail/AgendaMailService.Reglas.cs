using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using QuataTia.DTOs.Agenda;

namespace SabioAPI.Services.Agenda.Mail;

/// <summary>Ordenar la bandeja: las reglas por remitente (en Outlook las preferencias de Destacados/Otros, en Gmail los filtros), las categorías y lo que se anota del orden.</summary>
public sealed partial class AgendaMailService
{
    /// <summary>Se suma a la dirección en la clave de una regla que manda a Otros.</summary>
    private const string OtrosSufijo = "|otros";

    /// <summary>La respuesta que se da cuando un remitente falló sin que Graph o Gmail dijeran por qué.</summary>
    private static readonly Respuesta SinError = new(HttpStatusCode.InternalServerError, null, string.Empty);

    /// <summary>Lo que se recuerda de un remitente ordenado a mano: lo eligió el usuario, así que queda confirmado.</summary>
    private static Aprendido AprendidoDe(MailOrdenRemitenteDTO r, IReadOnlyDictionary<string, MailRecuerdo>? memoria)
    {
        var direccion = r.Direccion.Trim().ToLowerInvariant();
        var previo = memoria?.GetValueOrDefault(direccion);
        return new Aprendido(direccion, r.Otros, r.Etiqueta, true, r.Reglas && r.Mover || (previo?.Regla == true && previo.Otros == r.Otros));
    }

    /// <summary>Anota en la cuenta (o en su buzón compartido) las etiquetas y si el orden es automático.</summary>
    private static Task GuardarOrdenAsync(Guardado g, string buzon, List<MailEtiquetaDTO> etiquetas, bool auto)
    {
        var cuenta = g.Cuentas.FirstOrDefault(c => c.Id == buzon.Split('|', 2)[0]);
        var orden = cuenta == null ? null : OrdenPara(cuenta, buzon);
        if (orden != null)
        {
            orden.Auto = auto;
            orden.Etiquetas = etiquetas.Select(Selectores.Instancia.AEtiqueta).ToList();
        }
        return Task.CompletedTask;
    }

    /// <summary>Crea en Outlook las categorías que faltan (las etiquetas y "Para responder"), con su color.</summary>
    private async Task CrearCategoriasAsync(Abierto b, IReadOnlyCollection<MailEtiquetaDTO> etiquetas, CancellationToken ct)
    {
        var r = await GraphAsync(b.Token, HttpMethod.Get, b.Base + "/outlook/masterCategories", null, ct);
        var hay = ((r.Ok ? r.Json?["value"] as JsonArray : null) ?? []).Select(c => c?["displayName"]?.GetValue<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var (nombre, color) in ColoresDe(etiquetas.Append(new MailEtiquetaDTO { Nombre = "Para responder", Color = "preset0" })).Where(e => !hay.Contains(e.Key)))
            await GraphAsync(b.Token, HttpMethod.Post, b.Base + "/outlook/masterCategories", new JsonObject { ["displayName"] = nombre, ["color"] = color }, ct);
    }

    /// <summary>Las preferencias de Destacados/Otros del buzón: la dirección (con OtrosSufijo si va a Otros) → su id.</summary>
    private static async Task<Dictionary<string, string>> ReglasPrioritariosAsync(Abierto b, Func<HttpMethod, string, JsonNode?, Task<Respuesta>> pedir)
    {
        var r = await pedir(HttpMethod.Get, b.Base + "/inferenceClassification/overrides", null);
        var reglas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var o in (r.Ok ? r.Json?["value"] as JsonArray : null) ?? [])
        {
            var direccion = o?["senderEmailAddress"]?["address"]?.GetValue<string>()?.Trim().ToLowerInvariant();
            if (!string.IsNullOrEmpty(direccion))
                reglas[direccion + (o!["classifyAs"]?.GetValue<string>() == "other" ? OtrosSufijo : "")] = o["id"]?.GetValue<string>() ?? string.Empty;
        }
        return reglas;
    }

    /// <summary>Deja la preferencia de Outlook del remitente en Otros o Destacados; true si ya estaba así (no se tocó nada).</summary>
    private static async Task<bool> PonerReglaOutlookAsync(Abierto b, Dictionary<string, string> reglas, string direccion, bool otros, Func<HttpMethod, string, JsonNode?, Task<Respuesta>> pedir)
    {
        var clave = direccion + (otros ? OtrosSufijo : "");
        if (reglas.ContainsKey(clave)) return true;
        var clase = otros ? "other" : "focused";
        var r = reglas.TryGetValue(otros ? direccion : direccion + OtrosSufijo, out var id)
            ? await pedir(HttpMethod.Patch, b.Base + "/inferenceClassification/overrides/" + Uri.EscapeDataString(id), new JsonObject { ["classifyAs"] = clase })
            : await pedir(HttpMethod.Post, b.Base + "/inferenceClassification/overrides", new JsonObject
            {
                ["classifyAs"] = clase,
                ["senderEmailAddress"] = new JsonObject { ["address"] = direccion }
            });
        return false;
    }

    /// <summary>Los filtros de Gmail por remitente: la dirección (con OtrosSufijo si lo manda a Promociones) → su id.</summary>
    private async Task<Dictionary<string, string>> FiltrosGmailAsync(Abierto b, CancellationToken ct)
    {
        var r = await GmailAsync(b, HttpMethod.Get, "settings/filters", null, ct);
        var filtros = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in (r.Ok ? r.Json?["filter"] as JsonArray : null) ?? [])
        {
            var de = f?["criteria"]?["from"]?.GetValue<string>()?.Trim().ToLowerInvariant();
            var agrega = (f?["action"]?["addLabelIds"] as JsonArray ?? []).Select(x => x?.GetValue<string>()).ToList();
            if (!string.IsNullOrEmpty(de) && (agrega.Contains("CATEGORY_PROMOTIONS") || agrega.Contains("CATEGORY_PERSONAL")))
                filtros[de + (agrega.Contains("CATEGORY_PROMOTIONS") ? OtrosSufijo : "")] = f!["id"]?.GetValue<string>() ?? string.Empty;
        }
        return filtros;
    }

    /// <summary>Deja el filtro de Gmail que manda lo del remitente a Promociones o a Principal (saca el contrario); true si ya estaba.</summary>
    private async Task<bool> PonerReglaGmailAsync(Abierto b, Dictionary<string, string> filtros, string direccion, bool otros, CancellationToken ct)
    {
        if (filtros.ContainsKey(direccion + (otros ? OtrosSufijo : ""))) return true;
        if (filtros.Remove(otros ? direccion : direccion + OtrosSufijo, out var viejo))
            await GmailAsync(b, HttpMethod.Delete, "settings/filters/" + Uri.EscapeDataString(viejo), null, ct);
        var r = await GmailAsync(b, HttpMethod.Post, "settings/filters", Json(FiltroGmail(true, otros, direccion)), ct);
        if (r.Ok) filtros[direccion + (otros ? OtrosSufijo : "")] = r.Json?["id"]?.GetValue<string>() ?? string.Empty;
        return false;
    }

    /// <summary>Ordena en Outlook lo que ya llegó del remitente (Otros/Destacados y su categoría) y, si se mueve, deja su preferencia.</summary>
    private async Task<(bool Ok, int Cambiados)> AplicarAsync(Abierto b, string cuentaId, bool compartido, string correo, List<MailEtiquetaDTO> etiquetas,
        string? etiqueta, bool mover, bool otros, Dictionary<string, string> reglas, Dictionary<string, string> colores, CancellationToken ct)
    {
        Task<Respuesta> Pedir(HttpMethod m, string u, JsonNode? j) => GraphAsync(b.Token, m, u, j, ct);
        var nuestras = etiquetas.Select(e => e.Nombre).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var valida = etiqueta != null && colores.ContainsKey(etiqueta.Trim()) ? etiqueta.Trim() : null;
        if (mover && !compartido) await PonerReglaOutlookAsync(b, reglas, correo, otros, Pedir);
        var (movidos, etiquetados) = await CambiarLosQueEstanAsync(b, correo, mover ? otros : null, valida, nuestras, Pedir);
        return (true, movidos + etiquetados);
    }

    /// <summary>Ordena en Gmail lo que está en la bandeja del remitente: su etiqueta (sacando las otras nuestras) y la pestaña, salvo que sólo se etiquete.</summary>
    private async Task<(bool Ok, int Cambiados)> AplicarGmailAsync(Abierto b, string correo, List<MailEtiquetaDTO> etiquetas, string? etiqueta,
        bool mover, bool otros, bool soloEtiqueta, CancellationToken ct)
    {
        var (ids, fallo) = await IdsGmailAsync(b, $"from:{correo} in:inbox", 200, ct);
        if (fallo != null) return (false, 0);
        var nombres = await EtiquetasGmailAsync(b, ct);
        var nuestras = etiquetas.Select(e => e.Nombre).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var valida = etiqueta != null && nuestras.Contains(etiqueta.Trim()) ? etiqueta.Trim() : null;
        var cambios = (await MetadatosGmailAsync(b, ids, ct)).Select(m =>
        {
            var antes = (m["labelIds"] as JsonArray ?? []).Select(x => nombres.GetValueOrDefault(x?.GetValue<string>() ?? string.Empty)).Where(n => !string.IsNullOrEmpty(n)).Select(n => n!).ToList();
            var despues = antes.Where(n => !nuestras.Contains(n)).ToList();
            if (valida != null) despues.Add(valida);
            return new CambioGmail(m["id"]!.GetValue<string>(), antes, despues, mover && !soloEtiqueta ? otros : null);
        }).ToList();
        return (true, await CambiarGmailAsync(b, cambios, ColoresDe(etiquetas), ct));
    }

    /// <summary>Lo que comparten las decisiones de una corrida del orden automático sobre un buzón.</summary>
    private sealed class Orden
    {
        public CancellationToken ct;
        public AgendaMailService servicio;
        public string buzon;
        public Abierto abierto;
        public HashSet<string> nuestras;
        public SemaphoreSlim turno;
        public int hechos;
        public DateTime ultimo;

        /// <summary>Las categorías que quedan: sin las nuestras, con la elegida y "Para responder" si pide respuesta.</summary>
        internal List<string> Categorias(MailDecision d)
        {
            var despues = d.Mensaje.Categorias.Where(c => !nuestras.Contains(c)).ToList();
            if (d.Etiqueta != null) despues.Add(d.Etiqueta);
            if (d.Responder) despues.Add("Para responder");
            return despues;
        }

        internal CambioGmail CambioDe(MailDecision d) => new(d.Mensaje.Id, d.Mensaje.Categorias, Categorias(d), d.Otros);

        internal Task<Respuesta> LlamarGraphAsync(HttpMethod metodo, string url, JsonNode? cuerpo) => servicio.GraphAsync(abierto.Token, metodo, url, cuerpo, ct);

        internal async Task MoverAsync(MailDecision d)
        {
            await turno.WaitAsync(ct);
            try
            {
                await LlamarGraphAsync(HttpMethod.Patch, abierto.Base + "/messages/" + Uri.EscapeDataString(d.Mensaje.Id), new JsonObject
                {
                    ["inferenceClassification"] = d.Otros ? "other" : "focused",
                    ["categories"] = new JsonArray(Categorias(d).Select(c => (JsonNode)c).ToArray())
                });
            }
            finally { turno.Release(); }
        }
    }

    /// <summary>Los remitentes que se recuerdan tras una corrida, con la memoria previa y quién quedó con regla.</summary>
    private sealed class Recuerdos
    {
        public Orden orden;
        public IReadOnlyDictionary<string, MailRecuerdo> memoria;
        public ConcurrentDictionary<string, bool> conRegla;

        internal bool SinRegla(MailDecision d)
            => !(memoria.TryGetValue(d.Mensaje.Direccion, out var r) && r.Regla && r.Otros == d.Otros);

        internal Aprendido AprendidoDe(MailDecision d)
            => new(d.Mensaje.Direccion, d.Otros, d.Etiqueta, false, conRegla.GetValueOrDefault(d.Mensaje.Direccion) || !SinRegla(d));
    }

    private sealed class ReglasOutlook
    {
        public Recuerdos recuerdos;
        public Dictionary<string, string> reglas;

        internal async Task PonerAsync(MailDecision d)
            => recuerdos.conRegla[d.Mensaje.Direccion] = await PonerReglaOutlookAsync(recuerdos.orden.abierto, reglas, d.Mensaje.Direccion, d.Otros, recuerdos.orden.LlamarGraphAsync);
    }

    /// <summary>Anota hasta qué mensaje ordenó la corrida, sin volver atrás una marca más nueva.</summary>
    private sealed class Marca
    {
        public Orden orden;
        public string cuentaId;

        internal Task<(bool, bool)> AnotarAsync(Guardado g)
        {
            var cuenta = g.Cuentas.FirstOrDefault(c => c.Id == cuentaId);
            var o = cuenta == null ? null : OrdenPara(cuenta, orden.buzon);
            if (o == null || o.UltimoUtc >= orden.ultimo) return Task.FromResult((false, false));
            o.UltimoUtc = orden.ultimo;
            return Task.FromResult((true, true));
        }
    }
}
