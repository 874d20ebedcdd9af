using System.Text.Json.Nodes;
using Comunes;
using Comunes.Models;
using QuataTia.DTOs.WhatsAppIA;
using SabioAPI.RalbeTia.Consumo;
using SabioAPI.RalbeTia.WhatsAppIA;
using SabioAPI.SabioIA.Services.Empresas;

namespace SabioAPI.Services.WhatsAppIA;

/// <summary>
/// El panel «WhatsApp con IA» de MelvaZa.
/// 
/// Cada empresa tiene su <b>perfil</b> en Zernio (se linkea con <c>externalId</c> al alias de la empresa), sus números,
/// su propia clave y su webhook, que apunta a <c>/webhooks/whatsapp-ia/{alias}</c>.
///  • Crear una cuenta nueva es crear un perfil y comprar un número: el webhook nunca se toca a mano.
///  • Borrar una línea libera el número; si la empresa queda sin líneas se borra lo que esta función creó en Zernio.
/// </summary>
public sealed class WiaEquipo(
    WiaZernio zernio,
    IWiaConfig config,
    WiaAgente agente,
    WiaCharlas charlas,
    ConsumoIaMensual consumo,
    IaEmpresaConfig ia,
    IConfiguracionEmpresasService empresas,
    IAppSettingsService appSettings,
    Microsoft.Extensions.Configuration.IConfiguration configuration)
{
    /// <summary>de qué avisa Zernio de cada empresa.</summary>
    private static readonly string[] EventosWebhook = ["message.received", "conversation.started"];

    /// <summary>Los grupos que se le mandan a Zernio al crear la clave de cada empresa.</summary>
    private static readonly string[] GruposApagadosDeLaEmpresa =
        ["publishing", "ads", "telephony", "billing", "webhooks", "commerce", "calendar", "analytics"];

    /// <summary>Si la línea está conectada, <c>GET /v1/whatsapp/number-info</c> trae el nivel de tráfico de Meta, la calidad y el estado.
    /// Se cachea cinco minutos para no golpear Zernio cada vez que alguien abre el panel.</summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, (JsonNode? Info, DateTime Hasta)> InfoNumeros = new();

    // --- Ver el equipo ---

    /// <summary>Las líneas conectadas de cada empresa de este servidor, con su actividad y el estado de WhatsApp de cada número.</summary>
    public async Task<List<WiaEquipoEmpresaDTO>> EmpresasAsync(CancellationToken ct)
    {
        var clave = zernio.ClaveEquipo();
        var resultado = new List<WiaEquipoEmpresaDTO>();
        // The first day of the current month in server local time. It is the window for the chat
        // counts and for the AI spend per line.
        var desde = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        foreach (var alias in empresas.ListarAliasesLogin().OrderBy(a => a))
        {
            if (!FuncionesEmpresaHelper.Habilitada(configuration, "WhatsAppIA", alias))
            {
                continue;
            }
            var guardada = config.Leer(alias);
            var empresa = new WiaEquipoEmpresaDTO
            {
                Alias = alias,
                Nombre = (configuration[$"Settings:Empresas:{alias}:Nombre"] ?? alias).Trim(),
                FuncionPrendida = true,
                TieneIa = ia.TieneIa(alias),
                PerfilZernio = guardada?.PerfilZernio
            };
            foreach (var l in guardada?.Lineas ?? [])
            {
                var (charlasMes, ultimo) = charlas.Actividad(alias, l.Id, desde);
                var linea = new WiaEquipoLineaDTO
                {
                    Id = l.Id, Numero = l.Numero, Pais = l.Pais, Nombre = l.Nombre, Rol = l.Rol, Modo = l.Modo,
                    CharlasMes = charlasMes, UltimoMensaje = ultimo, NumeroUsdMes = l.NumeroUsdMes,
                    IaUsdMes = Math.Round(consumo.DeEmpresa(alias, DateOnly.FromDateTime(desde))
                        .Where(u => string.Equals(u.Usuario, "linea:" + l.Id, StringComparison.OrdinalIgnoreCase)).Sum(u => u.Usd), 2)
                };
                // Quality, tier and status are only fetched for connected lines, and only when the
                // team key exists.
                if (clave is not null && !string.IsNullOrWhiteSpace(l.Cuenta))
                {
                    var info = await InfoNumeroAsync(clave, l.Cuenta!, ct);
                    var dedicado = info?["phone"];
                    linea.EstadoNombre = dedicado?["name_status"]?.ToString();
                    linea.Calidad = dedicado?["quality_rating"]?.ToString();
                    linea.Tope = dedicado?["messaging_limit_tier"]?.ToString();
                    linea.Estado = dedicado?["status"]?.ToString();
                }
                else
                {
                    // A line without an account shows "PENDIENTE". A connected line on a server
                    // without the team key shows no status.
                    linea.Estado = string.IsNullOrWhiteSpace(l.Cuenta) ? "PENDIENTE" : null;
                }
                empresa.Lineas.Add(linea);
            }
            resultado.Add(empresa);
        }
        return resultado;
    }

    /// <summary>Las empresas del appsettings a las que todavía no les prendiste la función «WhatsApp con IA».</summary>
    public List<WiaEquipoEmpresaDTO> EmpresasSinFuncion() =>
        empresas.ListarAliasesLogin().Where(a => !FuncionesEmpresaHelper.Habilitada(configuration, "WhatsAppIA", a)).OrderBy(a => a)
            .Select(a => new WiaEquipoEmpresaDTO { Alias = a, Nombre = EmpresaNombre(a), TieneIa = ia.TieneIa(a) }).ToList();

    /// <summary>Números disponibles para comprar en el país que elija (opcionalmente con código de área).</summary>
    /// <returns>La lista — o el mensaje de error de Zernio.</returns>
    public async Task<(List<WiaNumeroDisponibleDTO>? Numeros, string? Error)> DisponiblesAsync(string pais, string? area, CancellationToken ct)
    {
        var clave = zernio.ClaveEquipo();
        if (clave is null)
        {
            return (null, "Este servidor no tiene la clave de Zernio de Sabio.");
        }
        var uri = "v1/phone-numbers/available?country=" + Uri.EscapeDataString(pais) + "&limit=10" +
            (string.IsNullOrWhiteSpace(area) ? "" : "&areaCode=" + Uri.EscapeDataString(area!.Trim()));
        var r = await zernio.GetAsync(clave, uri, ct);
        if (!r.Ok)
        {
            return (null, r.Error);
        }
        // The list is read from whichever of "numbers", "availableNumbers" or "data" is present,
        // or from a bare array body. If none is found, the result is an empty list.
        var objeto = r.Json as JsonObject;
        var numeros = objeto?["numbers"] ?? objeto?["availableNumbers"] ?? objeto?["data"];
        var arr = numeros as JsonArray ?? r.Json as JsonArray ?? [];
        // Numbers flagged bestEffort are dropped, and entries without a number are discarded. At
        // most 10 are returned, matching the limit sent to Zernio.
        return (arr.Where(n => n?["bestEffort"]?.GetValue<bool>() != true).Select(n => new WiaNumeroDisponibleDTO
        {
            Numero = n?["phoneNumber"]?.ToString() ?? n?["number"]?.ToString() ?? string.Empty,
            Localidad = n?["locality"]?.ToString() ?? n?["region"]?.ToString()
        }).Where(n => n.Numero.Length > 0).Take(10).ToList(), null);
    }

    /// <summary>Alta en un paso: perfil + número + conexión a WhatsApp + política de fábrica, con los pasos a la vista.
    /// Vuelve a tocar cada prueba que ya quedó — se puede apretar «Seguir» las veces que haga falta.</summary>
    public async Task<WiaAltaResultadoDTO> AltaAsync(WiaNuevaLineaRequestDTO pedido, CancellationToken ct)
    {
        var res = new WiaAltaResultadoDTO();
        void Paso(string texto, string estado = "ok", string? detalle = null) => res.Pasos.Add(new WiaAltaPasoDTO { Texto = texto, Estado = estado, Detalle = detalle });
        // The alias is trimmed and lowercased here. That exact form becomes the profile's
        // externalId and the last segment of the webhook URL.
        var alias = (pedido.Alias ?? string.Empty).Trim().ToLowerInvariant();
        if (!empresas.ListarAliasesLogin().Contains(alias, StringComparer.OrdinalIgnoreCase))
        {
            Paso("Empresa", "error", $"«{alias}» no es una empresa de este servidor.");
            return res;
        }
        var nombre = (pedido.NombreVisible ?? string.Empty).Trim();
        if (nombre.Length < 3)
        {
            Paso("Nombre visible", "error", "Escribí el nombre que ve el cliente en WhatsApp (3 letras o más).");
            return res;
        }
        var clave = zernio.ClaveEquipo();
        if (clave is null)
        {
            Paso("Cuenta de Zernio", "error", "Este servidor no tiene la clave de Zernio de Sabio (Settings:SabioIA:WhatsApp:Zernio:ApiKey).");
            return res;
        }
        // El webhook necesita la dirección pública https de este API: sin ella Zernio no tendría adónde avisar —
        // se dice antes de comprar un número.
        var api = SabioAPI.RalbeTia.Tools.PortalPropioAgente.UrlPublicaApi(configuration);
        // These checks come before the function is switched on or anything is created in Zernio,
        // so a misconfigured server leaves no partial state.
        if (string.IsNullOrWhiteSpace(api) || !api.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            Paso("Dirección pública", "error", "Este servidor no tiene una dirección pública https (Settings:UrlPublicaApi): Zernio no tendría adónde avisar.");
            return res;
        }
        // The function is only switched on in appsettings when it is off. If saving fails,
        // onboarding stops here.
        if (!FuncionesEmpresaHelper.Habilitada(configuration, "WhatsAppIA", alias)
            && PrenderFuncion(alias) is { } errorFuncion)
        {
            Paso("Función «WhatsApp con IA» de la empresa", "error", errorFuncion);
            return res;
        }
        Paso("Función «WhatsApp con IA» prendida en la empresa");
        // A missing AI setup does not stop onboarding; it is only reported as pending.
        if (!ia.TieneIa(alias))
        {
            // Una línea sin IA es una línea MUDA: no es un error (se puede conectar antes y darle la IA después), pero se dice.
            Paso("IA de la empresa", "pendiente", "La empresa no tiene IA (ni clave propia ni la del servidor): el asistente no va a contestar hasta que la tenga.");
        }
        // A company without saved config starts from an empty one, which is then saved step by
        // step as each resource is created.
        var guardada = config.Leer(alias) ?? new();
        // El perfil de la empresa se busca por su alias; si no existe, se crea.
        if (string.IsNullOrWhiteSpace(guardada.PerfilZernio))
        {
            var perfiles = await zernio.GetAsync(clave, "v1/profiles?externalId=" + Uri.EscapeDataString(alias), ct);
            // An existing profile with this alias as externalId is reused (the first one
            // returned), so reruns and old profiles don't make duplicates.
            var existente = (perfiles.Json?["profiles"] as JsonArray)?.FirstOrDefault()?["_id"]?.ToString();
            if (existente is null)
            {
                // The profile name is the company's display name cut to 60 characters.
                var creado = await zernio.PostAsync(clave, "v1/profiles", new { name = Recortar(EmpresaNombre(alias), 60), externalId = alias }, ct);
                if (!creado.Ok) { Paso("Perfil de la empresa en Zernio", "error", creado.Error); return res; }
                existente = creado.Json?["profile"]?["_id"]?.ToString();
            }
            guardada.PerfilZernio = existente;
            // The profile id is saved right away, so a failure later in the flow doesn't lose it.
            await config.GuardarAsync(alias, guardada, ct);
        }
        Paso("Perfil de la empresa en Zernio");

        // On a repeat «Seguir», an unconnected line with the same display name (case-insensitive)
        // is picked up again instead of buying another number. After a purchase that stopped at
        // identity verification, this resumes the same line.
        var linea = guardada.Lineas.FirstOrDefault(l => string.IsNullOrWhiteSpace(l.Cuenta) && string.Equals(l.Nombre, nombre, StringComparison.OrdinalIgnoreCase));
        if (linea is null)
        {
            // With no country given, the number is bought in "US". The country code is uppercased
            // for the purchase and for the price lookup.
            var pais = string.IsNullOrWhiteSpace(pedido.Pais) ? "US" : pedido.Pais.Trim().ToUpperInvariant();
            var compra = await zernio.PostAsync(clave, "v1/phone-numbers/purchase", new
            {
                profileId = guardada.PerfilZernio,
                country = pais,
                phoneNumber = string.IsNullOrWhiteSpace(pedido.Numero) ? null : pedido.Numero!.Trim(),
                bestEffort = true,
                intentKey = IntencionDeCompra(alias, nombre),
                chargeNow = true
            }, ct);
            if (!compra.Ok) { Paso("Compra del número", "error", compra.Error); return res; }
            // Si Zernio pide el medio de pago, devuelve el link de checkout: se entrega y se sigue con «Seguir».
            if (Texto(compra.Json, "checkoutUrl") is { } checkout)
            {
                res.LinkVerificacion = checkout;
                Paso("Compra del número", "pendiente", "La cuenta de Zernio pide el medio de pago: completalo con el link y después tocá «Seguir».");
                return res;
            }
            var numeroReal = compra.Json?["phoneNumber"] as JsonObject;
            var numero = numeroReal?["phoneNumber"]?.ToString() ?? Texto(compra.Json, "phoneNumber") ?? pedido.Numero ?? string.Empty;
            // New lines start as role "comercial" in mode "atiende". NuevoId gives 8 hex
            // characters from 4 random bytes.
            linea = new WiaLineaGuardada { Id = NuevoId(), NumeroId = numeroReal?["id"]?.ToString() ?? Texto(compra.Json, "numberId"), Numero = numero, Pais = pais, Nombre = nombre, Rol = "comercial", Modo = "atiende", NumeroUsdMes = await PrecioAsync(clave, pais, ct) };
            // The line is saved before the verification check below. Returning at that point still
            // leaves a record with the number and NumeroId for the next run.
            guardada.Lineas.Add(linea);
            await config.GuardarAsync(alias, guardada, ct);
            // The number counts as needing verification either when the status says so or when a
            // kycUrl comes back without that status.
            if (Texto(compra.Json, "status") == "kyc_required" || Texto(compra.Json, "kycUrl") is not null)
            {
                res.LinkVerificacion = Texto(compra.Json, "kycUrl");
                Paso("Compra del número", "pendiente", "El país pide verificación de identidad: completala con el link y después tocá «Seguir».");
                return res;
            }
            Paso(("Número comprado " + numero).Trim());
        }
        else
        {
            Paso(("Número " + linea.Numero + " (comprado antes)").Trim());
        }

        // Once a line has a Cuenta, this whole lookup is skipped on later runs.
        if (string.IsNullOrWhiteSpace(linea.Cuenta))
        {
            var cuentas = await zernio.GetAsync(clave, "v1/accounts?profileId=" + Uri.EscapeDataString(guardada.PerfilZernio!) + "&platform=whatsapp", ct);
            var digitos = Digitos(linea.Numero);
            // Only the last 10 digits are compared, so country-code and trunk-prefix differences
            // don't matter. For example, "+54 9 11 2345-6789" gives the digits 5491123456789, and
            // the tail 1123456789 is matched against each account's username or display name.
            // Shorter numbers are compared whole.
            var cola = digitos.Length <= 10 ? digitos : digitos[^10..];
            // La cuenta de WhatsApp del perfil cuyo número termina igual que el comprado.
            var cuenta = (cuentas.Json?["accounts"] as JsonArray)?.FirstOrDefault(a => digitos.Length == 0
                || Digitos(a?["username"]?.ToString()).EndsWith(cola, StringComparison.Ordinal)
                || Digitos(a?["displayName"]?.ToString()).EndsWith(cola, StringComparison.Ordinal));
            if (cuenta is null)
            {
                // The number's status is only checked when the purchase returned a number id.
                // Without one, or when it is already "active", the flow goes straight to asking
                // for the connect link.
                var estadoNumero = string.IsNullOrWhiteSpace(linea.NumeroId)
                    ? null
                    : (await zernio.GetAsync(clave, "v1/phone-numbers/" + Uri.EscapeDataString(linea.NumeroId!), ct)).Json?["phoneNumber"]?["status"]?.ToString();
                if (estadoNumero is not null && estadoNumero != "active")
                {
                    Paso("Conexión del número a WhatsApp", "pendiente", $"El número todavía se está preparando ({estadoNumero}). Tocá «Seguir» en unos minutos.");
                    return res;
                }
                // Each pass without a matching account asks for a fresh hosted-signup link;
                // nothing from it is stored. The account is only recorded once a later «Seguir»
                // finds it in the profile.
                var conectar = await zernio.GetAsync(clave, "v1/connect/whatsapp?profileId=" + Uri.EscapeDataString(guardada.PerfilZernio!) + "&onboarding=api&signup=hosted&language=es&brandName=" + Uri.EscapeDataString("MelvaZa"), ct);
                res.LinkVerificacion = conectar.Json?["authUrl"]?.ToString();
                Paso("Conexión del número a WhatsApp", "pendiente", res.LinkVerificacion is not null
                    ? "Abrí el link, entrá con el Facebook de Sabio, elegí o creá la cuenta de WhatsApp de la empresa y el número " + linea.Numero + " (aparece como verificado). Después tocá «Seguir»."
                    : conectar.Error ?? "Zernio no devolvió el link para conectarlo. Tocá «Seguir» en un minuto.");
                return res;
            }
            // If the purchase returned no number, the account's username fills it in.
            linea.Cuenta = cuenta["_id"]?.ToString();
            if (string.IsNullOrWhiteSpace(linea.Numero))
            {
                linea.Numero = cuenta["username"]?.ToString() ?? string.Empty;
            }
            await config.GuardarAsync(alias, guardada, ct);
        }
        Paso("Número conectado a WhatsApp");

        // La clave propia de la empresa: sólo ve su perfil.
        if (string.IsNullOrWhiteSpace(guardada.ApiKey))
        {
            // The company key is created with the "profiles" scope and limited to this profile's
            // id. It is only created when none is stored yet.
            var creada = await zernio.PostAsync(clave, "v1/api-keys", new
            {
                name = Recortar("WhatsApp IA " + alias, 50),
                scope = "profiles",
                profileIds = new[] { guardada.PerfilZernio },
                rateLimitGroups = GruposApagadosDeLaEmpresa
            }, ct);
            var llave = creada.Json?["apiKey"]?["key"]?.ToString();
            // A response without a key counts as a failure even when the request itself succeeded.
            if (!creada.Ok || string.IsNullOrWhiteSpace(llave))
            {
                Paso("Clave de la empresa en Zernio", "error", creada.Error ?? "Zernio no devolvió la clave.");
                return res;
            }
            guardada.ApiKey = llave;
            guardada.ApiKeyId = creada.Json?["apiKey"]?["id"]?.ToString();
            await config.GuardarAsync(alias, guardada, ct);
        }
        Paso("Clave de la empresa (sólo ve su perfil)");

        if (string.IsNullOrWhiteSpace(guardada.WebhookSecret))
        {
            // 32 random bytes become a 64-character lowercase hex secret. It is generated once and
            // kept across reruns, so the webhook secret stays the same when the settings are
            // updated.
            guardada.WebhookSecret = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        }
        // Trailing slashes are trimmed from the public address so the URL has a single slash
        // before "webhooks".
        var urlWebhook = api.TrimEnd('/') + "/webhooks/whatsapp-ia/" + alias;
        var cuerpo = new Dictionary<string, object>
        {
            ["name"] = Recortar("WhatsApp IA (" + alias + ")", 50),
            ["url"] = urlWebhook,
            ["secret"] = guardada.WebhookSecret!,
            ["events"] = EventosWebhook,
            ["isActive"] = true,
            ["profileIds"] = new[] { guardada.PerfilZernio! }
        };
        WiaZernioRespuesta webhook;
        // With a known webhook id the existing webhook is updated with PUT, so reruns don't add a
        // second webhook for the company. Only the first run creates one with POST.
        if (!string.IsNullOrWhiteSpace(guardada.WebhookId))
        {
            cuerpo["webhookId"] = guardada.WebhookId!;
            webhook = await zernio.PutAsync(clave, "v1/webhooks/settings", cuerpo, ct);
        }
        else
        {
            webhook = await zernio.PostAsync(clave, "v1/webhooks/settings", cuerpo, ct);
            // If the response carries no _id, the previous value (null here) is kept, and the next
            // run will POST again.
            guardada.WebhookId = webhook.Json?["webhook"]?["_id"]?.ToString() ?? guardada.WebhookId;
        }
        if (!webhook.Ok)
        {
            Paso("Webhook de la empresa", "error", webhook.Error);
            return res;
        }
        // The config is only saved after the webhook call succeeds. A failure returns without
        // persisting the new secret or id.
        await config.GuardarAsync(alias, guardada, ct);
        Paso("Webhook de la empresa", "ok", urlWebhook);

        var nombreVisible = await zernio.PostAsync(clave, "v1/whatsapp/business-profile/display-name", new { accountId = linea.Cuenta, displayName = nombre }, ct);
        // A successful request is still reported as "pendiente", because the name stays under
        // review. A failure here doesn't stop the flow; the business profile and policy are still
        // written.
        Paso("Nombre visible pedido a Meta", nombreVisible.Ok ? "pendiente" : "error",
            nombreVisible.Ok ? "Meta lo revisa (de horas a 1-3 días hábiles). Mientras tanto se ve el número." : nombreVisible.Error);
        var descripcion = string.IsNullOrWhiteSpace(pedido.Descripcion) ? nombre + ": ventas y cuenta por WhatsApp." : pedido.Descripcion.Trim();
        // "about" is cut to 139 characters and "description" to 512. Both come from the same text,
        // which defaults to "<name>: ventas y cuenta por WhatsApp.".
        var perfilNumero = await zernio.PostAsync(clave, "v1/whatsapp/business-profile", new { accountId = linea.Cuenta, about = Recortar(descripcion, 139), description = Recortar(descripcion, 512) }, ct);
        Paso("Perfil del número en WhatsApp", perfilNumero.Ok ? "ok" : "error", perfilNumero.Ok ? null : perfilNumero.Error);

        // The line's current policy (which config.Politica provides) is written back explicitly,
        // so the line has a stored policy after onboarding.
        await config.GuardarPoliticaAsync(alias, linea.Id, config.Politica(alias, linea.Id), ct);
        Paso("Línea guardada en la empresa con la política de fábrica");
        res.Linea = new WiaEquipoLineaDTO { Id = linea.Id, Numero = linea.Numero, Pais = linea.Pais, Nombre = linea.Nombre, Rol = linea.Rol, Modo = linea.Modo, NumeroUsdMes = linea.NumeroUsdMes };
        return res;
    }

    /// <summary>Prende en <c>appsettings</c> la función «WhatsApp con IA» de una empresa.
    /// <c>null</c> si se pudo; si no, el error.</summary>
    private string? PrenderFuncion(string alias)
    {
        try
        {
            var lectura = appSettings.GetAppSettings();
            if (!lectura.Settings.Empresas.TryGetValue(alias, out var empresa))
            {
                return "La empresa no está en el appsettings de este servidor.";
            }
            empresa.Funciones ??= new FuncionesEmpresa();
            empresa.Funciones.WhatsAppIA = true;
            // The save goes through the backup-keeping method with the current version.
            appSettings.SaveAppSettingsConRespaldo(lectura, appSettings.GetVersion());
            return null;
        }
        catch (Exception ex)
        {
            // Any exception while reading or saving is logged and turned into a message that tells
            // the user to turn the function on by hand.
            MyLogger.logger.Error(ex, "WhatsApp IA: no se pudo prender la función de {Alias}", alias);
            return "No se pudo guardar el appsettings: prendela en Configuración remota → Empresas → Funciones.";
        }
    }

    /// <summary>Los datos del número que Zernio reporta — de donde salen la calidad y el tope que se ven arriba.
    /// Cacheados cinco minutos por línea.</summary>
    private async Task<JsonNode?> InfoNumeroAsync(string clave, string cuenta, CancellationToken ct)
    {
        // The cache is static and keyed by the WhatsApp account id alone, so it is shared across
        // requests and companies. Lines with the same account share one entry.
        if (InfoNumeros.TryGetValue(cuenta, out var previo) && previo.Hasta > DateTime.UtcNow)
        {
            return previo.Info;
        }
        var r = await zernio.GetAsync(clave, "v1/whatsapp/number-info?accountId=" + Uri.EscapeDataString(cuenta), ct);
        // A failed lookup is cached as null for the same five minutes, so the panel shows no
        // quality or tier for that line until the entry expires. Expiry is in UTC, so the local
        // clock doesn't shift it.
        InfoNumeros[cuenta] = (r.Ok ? r.Json : null, DateTime.UtcNow.AddMinutes(5));
        return r.Ok ? r.Json : null;
    }

    /// <summary>
    /// Falls back to the alias when the company has no configured name.
    /// </summary>
    private string EmpresaNombre(string alias) => (configuration[$"Settings:Empresas:{alias}:Nombre"] ?? alias).Trim();

    /// <summary>El texto de un campo de la respuesta de Zernio, tolerando que vuelva dentro de <c>data</c> o de <c>number</c>.</summary>
    private static string? Texto(JsonNode? json, string campo) =>
        json?[campo]?.ToString() is { Length: > 0 } primero ? primero
        : json?["data"]?[campo]?.ToString() is { Length: > 0 } dentro ? dentro
        : json?["number"]?[campo]?.ToString() is { Length: > 0 } adentro ? adentro : null;

    private async Task<decimal> PrecioAsync(string clave, string pais, CancellationToken ct)
    {
        var r = await zernio.GetAsync(clave, "v1/phone-numbers/countries", ct);
        var precio = (r.Json?["countries"] as JsonArray)?.FirstOrDefault(c => string.Equals(c?["code"]?.ToString(), pais, StringComparison.OrdinalIgnoreCase))?["monthlyCents"]?.ToString();
        // Zernio informa el precio en centavos; sin dato se toman 3 USD.
        return decimal.TryParse(precio, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var cents) ? cents / 100m : 3m;
    }

    /// <summary>Una clave de idempotencia por empresa + nombre visible: Zernio corta un doble clic — nunca dos números.</summary>
    private static string IntencionDeCompra(string alias, string nombre) =>
        $"wia-{alias}-{Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(nombre.ToLowerInvariant())))[..16].ToLowerInvariant()}";

    private static string NuevoId() => Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();

    /// <summary>
    /// Keeps only the digit characters. Null or empty input gives an empty string.
    /// </summary>
    private static string Digitos(string? texto) => new((texto ?? string.Empty).Where(char.IsDigit).ToArray());

    /// <summary>
    /// Cuts to at most max characters. Shorter text is returned unchanged.
    /// </summary>
    private static string Recortar(string texto, int max) => texto.Length <= max ? texto : texto[..max];

    // --- Eliminar una línea ---

    /// <summary>Libera el número y borra de Zernio todo lo que el panel le creó a esa empresa si la deja sin líneas.
    /// Si Zernio no pudo borrar la clave o el webhook, igual se sigue. <c>null</c> = ok; si no, el error.</summary>
    public async Task<string?> BajaAsync(string alias, string lineaId, CancellationToken ct)
    {
        var clave = zernio.ClaveEquipo();
        if (clave is null)
        {
            return "Este servidor no tiene la clave de Zernio de Sabio.";
        }
        var guardada = config.Leer(alias);
        var linea = guardada?.Lineas.FirstOrDefault(l => l.Id == lineaId);
        if (guardada is null || linea is null)
        {
            return "No existe esa línea.";
        }
        // Con número comprado se libera el número; si no, se borra la cuenta de WhatsApp conectada.
        WiaZernioRespuesta? r = null;
        // When a purchased number exists, only the number is released. The WhatsApp account is
        // deleted only for lines that have no number id.
        if (!string.IsNullOrWhiteSpace(linea.NumeroId))
        {
            r = await zernio.DeleteAsync(clave, "v1/phone-numbers/" + Uri.EscapeDataString(linea.NumeroId!), ct);
        }
        else if (!string.IsNullOrWhiteSpace(linea.Cuenta))
        {
            r = await zernio.DeleteAsync(clave, "v1/accounts/" + Uri.EscapeDataString(linea.Cuenta!), ct);
        }
        // A 404 counts as released: the number or account is already gone, so the line can still
        // be removed locally.
        if (r is not null && !ZernioOkONo(r))
        {
            return r.Error ?? "Zernio no liberó el número.";
        }
        // The line is removed only after Zernio released the number or account (or there was
        // nothing to release). On a failure the line stays, and the deletion can be retried.
        guardada.Lineas.Remove(linea);
        // Con la última línea se van la clave de la empresa y el webhook que le apunta.
        if (guardada.Lineas.Count == 0)
        {
            if (!string.IsNullOrWhiteSpace(guardada.ApiKeyId))
            {
                var borrar = await zernio.DeleteAsync(clave, "v1/api-keys/" + Uri.EscapeDataString(guardada.ApiKeyId!), ct);
                if (!ZernioOkONo(borrar))
                {
                    MyLogger.logger.Warning("WhatsApp IA: no se pudo borrar la clave de Zernio de {Alias}", alias);
                }
            }
            if (!string.IsNullOrWhiteSpace(guardada.WebhookId))
            {
                var borrar = await zernio.DeleteAsync(clave, "v1/webhooks/settings?webhookId=" + Uri.EscapeDataString(guardada.WebhookId!), ct);
                if (!ZernioOkONo(borrar))
                {
                    MyLogger.logger.Warning("WhatsApp IA: no se pudo borrar el webhook de Zernio de {Alias}", alias);
                }
            }
            // The key and webhook data are cleared locally even if deleting them in Zernio failed
            // (that is only logged). A later onboarding then creates a new key and webhook.
            // PerfilZernio is kept, so the profile is reused.
            guardada.ApiKey = guardada.ApiKeyId = guardada.WebhookId = guardada.WebhookSecret = null;
        }
        await config.GuardarAsync(alias, guardada, ct);
        return null;
    }

    /// <summary>Cambia el modo de una línea. <c>false</c> si no existe esa línea.</summary>
    public async Task<bool> ModoAsync(string alias, string lineaId, string modo, CancellationToken ct)
    {
        var guardada = config.Leer(alias);
        var linea = guardada?.Lineas.FirstOrDefault(l => l.Id == lineaId);
        if (guardada is null || linea is null)
        {
            return false;
        }
        // The requested mode is passed through WiaModos.Normalizar before it is stored.
        linea.Modo = QuataTia.DTOs.WhatsAppIA.WiaModos.Normalizar(modo);
        await config.GuardarAsync(alias, guardada, ct);
        return true;
    }

    /// <summary><c>true</c> si Zernio hizo lo pedido, o si ya no lo tiene (<c>404</c>): en las dos el objetivo dejó de existir.</summary>
    internal static bool ZernioOkONo(WiaZernioRespuesta r) => r.Ok || r.Codigo == System.Net.HttpStatusCode.NotFound;

    // --- Probar una línea sin mensajear al cliente ---

    /// <summary>Corre el turno que respondería el webhook sobre un historial editable, y devuelve la respuesta.
    /// <c>null</c> si la línea ya no existe en la config.</summary>
    public async Task<WiaRespuestaDTO?> ProbarAsync(WiaProbarRequestDTO pedido, CancellationToken ct)
    {
        var alias = pedido.Alias.Trim().ToLowerInvariant();
        var guardada = config.Leer(alias);
        var linea = guardada?.Lineas.FirstOrDefault(l => l.Id == pedido.LineaId);
        if (linea is null)
        {
            return null;
        }
        // The turn is run in test mode with its own conversation key "linea-<id>-prueba". A
        // missing history becomes an empty list, and no attachments are sent.
        return await agente.ResponderAsync(new WiaPedidoTurno(alias, linea, null, pedido.Cuenta, true, pedido.Historial ?? new(), pedido.Mensaje.Trim(), [], "linea-" + linea.Id + "-prueba"), ct);
    }

    // --- Consumo mensual ---

    /// <summary>Lo del mes: Zernio (lo guardado por empresa) + la IA de las líneas. Las sin función no aparecen.</summary>
    public List<WiaConsumoEmpresaDTO> Consumo()
    {
        var mes = DateOnly.FromDateTime(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1));
        var resultado = new List<WiaConsumoEmpresaDTO>();
        foreach (var alias in empresas.ListarAliasesLogin().OrderBy(a => a))
        {
            if (!FuncionesEmpresaHelper.Habilitada(configuration, "WhatsAppIA", alias))
            {
                continue;
            }
            var lineas = config.Leer(alias)?.Lineas ?? [];
            // If there is no "linea" entry this month, the default tuple yields 0 USD and 0
            // queries.
            var iaLineas = consumo.PorFuncion(alias, mes).FirstOrDefault(f => f.Item1 == "linea");
            resultado.Add(new WiaConsumoEmpresaDTO
            {
                Alias = alias,
                Nombre = (configuration[$"Settings:Empresas:{alias}:Nombre"] ?? alias).Trim(),
                ZernioUsd = lineas.Sum(l => l.NumeroUsdMes),
                IaUsd = Math.Round(iaLineas.Item2, 2),
                Consultas = iaLineas.Item3
            });
        }
        return resultado;
    }
}
