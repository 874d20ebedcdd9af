/*
 * Registers the HTTP endpoints for importing a supplier price list, as a sequence of steps. A
 * client uploads a file to get a draft proposal, then reads or edits that draft by id, then
 * applies it; two more GETs list saved imports and tables. Every route needs the "Bearer" scheme
 * and the "Interno" role. All but the GET by id also pass ImportacionesPermisos.ExigirAsync with
 * code "ACTUARAPID". Identity comes from Quien, and the alias plus "User" claim pair is what the
 * service uses to find a caller's draft.
 */
using System.Globalization;
using System.Security.Claims;
using Comunes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Services;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.MinimalControllers
{
    public static class ImportarListaPreciosMinimalController
    {
        /// <summary>
        /// Shared by every route's Authorize attribute, so changing either value changes access to
        /// the whole workflow at once.
        /// </summary>
        private const string Auth = "Bearer";
        private const string Rol = "Interno";

        /// <summary>
        /// Call once on the built app at startup. The literal segments "guardadas" and "tablas" win
        /// over the "{id}" template in ASP.NET Core routing, so those GETs are never read as draft
        /// ids.
        /// </summary>
        public static void Map(WebApplication app)
        {
            app.MapGet("/importaciones/lista-precios/guardadas",
                    [Authorize(AuthenticationSchemes = Auth, Roles = Rol)]
                async ([FromServices] ImportacionesListaService svc,
                       [FromServices] ISistemaConfigService config,
                       HttpContext http) =>
                {
                    // The permission check runs before the identity check, so a denied caller gets
                    // ExigirAsync's own result even when its claims are also incomplete.
                    IResult? denegado = await ImportacionesPermisos.ExigirAsync(
                        http, config,
                        codigo: "ACTUARAPID",
                        queHace: "importar listas de precios");
                    if (denegado is not null) return denegado;

                    // A null from Quien fails this pattern and yields 401; ingreso is captured but
                    // only alias is passed to this service call.
                    if (Quien(http) is not (string alias, string ingreso))
                        return Results.Unauthorized();

                    // Saved imports are looked up by alias only, not by the individual login.
                    return Results.Ok(
                        await svc.GetParaAliasAsync(alias, http.RequestAborted));
                });

            app.MapGet("/importaciones/lista-precios/tablas",
                    [Authorize(AuthenticationSchemes = Auth, Roles = Rol)]
                async ([FromServices] ImportacionesListaService svc,
                       [FromServices] ISistemaConfigService config,
                       HttpContext http) =>
                {
                    IResult? denegado = await ImportacionesPermisos.ExigirAsync(
                        http, config,
                        codigo: "ACTUARAPID",
                        queHace: "importar listas de precios");
                    if (denegado is not null) return denegado;

                    if (Quien(http) is not (string alias, string ingreso))
                        return Results.Unauthorized();

                    // Tables are also keyed by alias alone.
                    return Results.Ok(
                        await svc.GetTablasAsync(alias, http.RequestAborted));
                });

            // Reads the multipart form by hand rather than through parameter binding, and
            // antiforgery validation is switched off for this route.
            app.MapPost("/importaciones/lista-precios/proponer",
                    [Authorize(AuthenticationSchemes = Auth, Roles = Rol)]
                async (HttpRequest request,
                       [FromServices] ImportacionesListaService svc,
                       [FromServices] ISistemaConfigService config) =>
                {
                    HttpContext http = request.HttpContext;

                    IResult? denegado = await ImportacionesPermisos.ExigirAsync(
                        http, config,
                        codigo: "ACTUARAPID",
                        queHace: "importar listas de precios");
                    if (denegado is not null) return denegado;

                    if (Quien(http) is not (string alias, string ingreso))
                        return Results.Unauthorized();

                    // The body is only read after both checks pass, so rejected callers never have
                    // their upload parsed.
                    IFormCollection form = await request.ReadFormAsync(
                        http.RequestAborted);
                    // Only the first uploaded file is used and any others are ignored; a missing
                    // or zero-length file stops here with 400.
                    IFormFile? archivo = form.Files.FirstOrDefault();
                    if (archivo is null || archivo.Length == 0)
                        return Results.BadRequest(new { mensaje = "Falta el archivo de la lista." });

                    // The whole file is buffered into memory because the service takes a byte
                    // array, not a stream.
                    byte[] bytes;
                    await using (Stream entrada = archivo.OpenReadStream())
                    {
                        using var memoria = new MemoryStream();
                        await entrada.CopyToAsync(memoria, http.RequestAborted);
                        bytes = memoria.ToArray();
                    }

                    // Each scope field is a comma-separated id list parsed by Numeros, which drops
                    // tokens that are not integers and repeated ids. For example "24, x,24,,100"
                    // becomes [24, 100], and a missing field becomes an empty list.
                    var alcance = new ListaPreciosAlcanceDTO
                    {
                        Rubros = Numeros(form["rubros"])
                                    .Select(n => (short)n).ToList(),
                        Subrubros = Numeros(form["subrubros"])
                                    .Select(n => (short)n).ToList(),
                        Marcas = Numeros(form["marcas"]),
                        Modelos = Numeros(form["modelos"]),
                    };

                    // A single rubro in the scope overrides the free "rubro" field: rubros="24"
                    // gives Rubro "24", while "24,100" falls back to form["rubro"]. A blank hoja
                    // becomes null and a blank codigoPor becomes "". Factor is parsed with the
                    // invariant culture, so "1.5" is 1.5, while "0", "-2", empty or unparsable
                    // input all become 1.
                    var pedido = new ListaPreciosPedido
                    {
                        CampoDestino = form["campo"].ToString().Trim().ToUpperInvariant(),
                        Rubro = alcance.Rubros.Count == 1
                            ? alcance.Rubros[0].ToString(CultureInfo.InvariantCulture)
                            : Vacio(form["rubro"]),
                        Alcance = alcance,
                        Hoja = Vacio(form["hoja"]),
                        CodigoPor = Vacio(form["codigoPor"]) ?? "",
                        Factor = decimal.TryParse(form["factor"],
                                     NumberStyles.Number,
                                     CultureInfo.InvariantCulture,
                                     out decimal factor) && factor > 0
                            ? factor : 1m,
                    };

                    (string motivoFallo, string listaId, ListaPreciosPropuestaDTO? propuesta) =
                        await svc.ProponerAsync(bytes, archivo.FileName, pedido,
                            alias, ingreso,
                            "Actualizador de precios, desde la lista del proveedor.",
                            http.RequestAborted);

                    // Success needs both the list id and the proposal; otherwise the service's
                    // reason is rewritten by ParaLaPersona before going back as 400.
                    return listaId is not null && propuesta is not null
                        ? Results.Ok(propuesta)
                        : Results.BadRequest(new { mensaje = ParaLaPersona(motivoFallo) });
                })
                .DisableAntiforgery();

            // The only route without the ExigirAsync check, and it is synchronous. It returns 404
            // when no draft matches this alias, login and id.
            app.MapGet("/importaciones/lista-precios/{id}",
                    [Authorize(AuthenticationSchemes = Auth, Roles = Rol)]
                ([FromRoute] string id,
                 [FromServices] ImportacionesListaService svc,
                 HttpContext http) =>
                {
                    if (Quien(http) is not (string alias, string ingreso))
                        return Results.Unauthorized();

                    ListaPreciosPropuestaDTO? propuesta = svc.Obtener(alias, ingreso, id);
                    return propuesta is null
                        ? Results.NotFound(new { mensaje = "El borrador ya no está: volvé a leer la lista." })
                        : Results.Ok(propuesta);
                });

            // Sends the user's decisions on the draft and returns the updated proposal, or 404
            // when the draft is gone.
            app.MapPut("/importaciones/lista-precios/{id}",
                    [Authorize(AuthenticationSchemes = Auth, Roles = Rol)]
                async ([FromRoute] string id,
                       [FromBody] ListaPreciosDecisionesDTO body,
                       [FromServices] ImportacionesListaService svc,
                       [FromServices] ISistemaConfigService config,
                       HttpContext http) =>
                {
                    IResult? denegado = await ImportacionesPermisos.ExigirAsync(
                        http, config,
                        codigo: "ACTUARAPID",
                        queHace: "importar listas de precios");
                    if (denegado is not null) return denegado;

                    if (Quien(http) is not (string alias, string ingreso))
                        return Results.Unauthorized();

                    ListaPreciosPropuestaDTO? propuesta = await svc.DecidirAsync(
                        alias, ingreso, id, body, http.RequestAborted);

                    return propuesta is null
                        ? Results.NotFound(new { mensaje = "El borrador ya no está: volvé a leer la lista." })
                        : Results.Ok(propuesta);
                });

            app.MapPost("/importaciones/lista-precios/{id}/aplicar",
                    [Authorize(AuthenticationSchemes = Auth, Roles = Rol)]
                async ([FromRoute] string id,
                       [FromBody] ListaPreciosAceptarDTO body,
                       [FromServices] ImportacionesListaService svc,
                       [FromServices] ISistemaConfigService config,
                       HttpContext http) =>
                {
                    // Same permission code as the other steps, but it reports the action as
                    // changing prices, since this is the step that writes.
                    IResult? denegado = await ImportacionesPermisos.ExigirAsync(
                        http, config,
                        codigo: "ACTUARAPID",
                        queHace: "cambiar precios");
                    if (denegado is not null) return denegado;

                    if (Quien(http) is not (string alias, string ingreso))
                        return Results.Unauthorized();

                    // The "UserId" claim must parse as a short greater than zero. Otherwise the
                    // request ends with 400 before the service is reached, which is why the
                    // message says nothing was written.
                    string? userId = http.User.Claims
                        .FirstOrDefault(c => c.Type == "UserId")?.Value;
                    if (!short.TryParse(userId, out short usr) || usr <= 0)
                        return Results.BadRequest(new { mensaje = "No se identificó el usuario. No se escribió nada." });

                    try
                    {
                        // A null body or a missing Acepta flag is sent as false.
                        ListaPreciosAccionDTO resultado = await svc.AplicarAsync(
                            alias, ingreso, id, usr, body?.Acepta ?? false,
                            http.RequestAborted);

                        // A handled refusal from the service (Ok false) becomes 400 carrying its
                        // own message.
                        return resultado.Ok
                            ? Results.Ok(resultado)
                            : Results.BadRequest(new { mensaje = resultado.Mensaje });
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // Any exception except cancellation is logged with the draft id and turned
                        // into 400 via ErrorBaseDatos.Describir. Cancellations are excluded by the
                        // filter and propagate, so aborted requests are not reported as apply
                        // failures.
                        MyLogger.logger.Error(ex,
                            "No se pudo aplicar la lista {Id} desde la pantalla", id);
                        return Results.BadRequest(new
                        {
                            mensaje = "No se pudo aplicar: " + ErrorBaseDatos.Describir(ex),
                        });
                    }
                });
        }

        /// <summary>
        /// Quién es, como en todas las pantallas.
        /// </summary>
        private static (string alias, string ingreso)? Quien(HttpContext http)
        {
            // Both values must be non-empty; if either the alias or the "User" claim is missing,
            // the result is null and callers answer 401.
            string? alias = ApiUseCaseAuthorization.GetAliasFromClaims(http);
            string? ingreso = http.User?.Claims
                .FirstOrDefault(c => c.Type == "User")?.Value;

            return !string.IsNullOrEmpty(alias) && !string.IsNullOrEmpty(ingreso)
                ? (alias!, ingreso!)
                : null;
        }

        /// <summary>
        /// Los motivos del resolvedor vienen escritos para RalbeTia.
        /// </summary>
        private static string ParaLaPersona(string texto)
        {
            // Text not starting with this prefix is returned with one phrase swapped. Text that
            // does start with it is rebuilt: the original wording is dropped, and only the lines
            // beginning with "- " after leading spaces are kept, trimmed.
            const string borrador = "No armes el borrador";
            if (!texto.StartsWith(borrador, StringComparison.Ordinal))
                return texto.Replace("Pedile el archivo original.",
                                     "Probá con el archivo original.",
                                     StringComparison.Ordinal);

            // La lista tiene más de un rubro y no se destaca ninguno.
            // Se le muestran los candidatos para que elija.
            var restantes = texto.Split('\n')
                .Where(l => l.TrimStart().StartsWith("- ", StringComparison.Ordinal))
                .Select(l => l.Trim());

            // For example, "No armes el borrador...\n  - A\n- B" becomes this heading followed by
            // "\n- A\n- B".
            return "La lista tiene códigos de varios rubros y no hay uno que se destaque. Elegí el rubro y volvé a leerla:\n"
                + string.Join('\n', restantes);
        }

        /// <summary>
        /// Turns null, empty or whitespace-only input into null and trims everything else, so " x "
        /// becomes "x"; callers use ?? where they need a non-null default.
        /// </summary>
        private static string? Vacio(string? texto) =>
            string.IsNullOrWhiteSpace(texto) ? null : texto.Trim();

        /// <summary>
        /// Los IDs vienen como texto separado por comas: "24,100".
        /// </summary>
        private static List<int> Numeros(string? texto) =>
            (texto ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(t => int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : (int?)null)
                .OfType<int>().Distinct().ToList();
    }
}
