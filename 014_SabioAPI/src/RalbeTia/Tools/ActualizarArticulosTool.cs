/*
 * Splits a bulk article update into a preview tool and an apply tool that share state through the
 * static ArticulosMasivo.Cambios map. The preview checks the JSON arguments for unknown fields,
 * reads them into the filter and change DTOs, and asks the service for the match total and a
 * sample page. It then stores what it showed under the key ArticulosMasivo.Clave returns for the
 * context. The apply tool takes no arguments and works only from that stored entry. It refuses
 * when the entry is stale, was shown in the same turn, lacks a human yes in the current message,
 * or the user lacks screen permission.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

using Microsoft.Extensions.Options;

using RalbeTia.Sdk.Tools;

using SabioAPI.Interfaces;
using SabioAPI.Services;

using QuataTia.DTOs.Articulos.ActualizarArticulos;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Muestra el alcance de un cambio masivo de artículos, como la pantalla Actualizar
/// artículos: cuántos artículos del filtro toca y una muestra, sin grabar.
/// </summary>
public sealed class CambioMasivoArticulosTool : IAgentTool
{
    /// <summary>
    /// The apply tool's description and the closing prompt both name this tool as a literal string,
    /// so renaming it means updating those texts as well.
    /// </summary>
    public const string ToolName = "cambio_masivo_articulos";

    private readonly IActualizarArticulosService _actualizar;

    public CambioMasivoArticulosTool(IActualizarArticulosService actualizar)
    {
        _actualizar = actualizar;

        // The schema declares `filtros` and `cambios` only as bare objects, so field checking is
        // done in ExecuteAsync. Category Read matches the fact that this tool only queries and
        // stores in memory, never writing articles.
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                "Un mismo cambio a todos los artículos de un filtro, como la pantalla Actualizar artículos: subir o bajar costo,\r\n" +
                "precio de lista o utilidad un %, poner bonificación, IVA, moneda, subrubro, modelo, unidad, perfil, en la web,\r\n" +
                "oculto en listas, niveles de stock, observación… Muestra cuántos artículos toca y una muestra; no graba. Con el\r\n" +
                "sí del usuario, `aplicar_cambio_masivo_articulos`.\r\n" +
                "`filtros` (números de la base; buscalos con SQL si te dan nombres): texto, rubro, subrubro, marca, modelo,\r\n" +
                "proveedor, perfil, tipoProducto, tipoMovimiento, ubicacion. Sin filtros es TODO el catálogo: decilo.\r\n" +
                "`cambios`: los campos de la pantalla. Cada dato va con su bandera en true: aplicarSubrubro+subrubro,\r\n" +
                "aplicarMueveStock+mueveStock (1/0), aplicarPerfil+perfil, aplicarUnidad+unidad, aplicarModelo+modelo,\r\n" +
                "aplicarTipoProducto+tipoProducto, aplicarOcultarLista+ocultarLista (1 oculto), aplicarObsolmedorn+obsolmedorn,\r\n" +
                "aplicarUbicacion+ubicacion, aplicarMoneda+moneda, aplicarAlicuota+alicuota, aplicarComision+comision,\r\n" +
                "aplicarAptoWeb+aptoWeb (1/0), aplicarNivelMinimo+nivelMinimo, aplicarNivelReposicion+nivelReposicion,\r\n" +
                "aplicarNivelOptimo+nivelOptimo, aplicarLista+lista+porcentajeLista. Precios con tipoValor: 1 costo % (porcentajeCosto;\r\n" +
                "costoRecalculaPrecio true si el precio acompaña), 2 bonificación (bonificacion), 3 utilidad (utilidad,\r\n" +
                "utilidadSuma, utilidadRecalculaPrecio), 4 precio de lista % (porcentajePrecio; precioRecalculaUtilidad true para\r\n" +
                "no tocar el costo), 5 costo en pesos (montoCosto, costoReemplaza). actualizarPrecioProveedor con proveedor en el\r\n" +
                "filtro.\r\n" +
                "aplicarLista edita la fila vigente de la lista en su fecha: no crea una vigencia nueva. Un campo que no está acá\r\n" +
                "se rechaza.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["filtros"] = new JsonObject
                    {
                        ["type"] = "object",
                        ["description"] = "Filtros de la pantalla (números).",
                    },
                    ["cambios"] = new JsonObject
                    {
                        ["type"] = "object",
                        ["description"] = "Cambios, con su bandera aplicarXxx en true.",
                    },
                },
                ["required"] = new JsonArray("cambios"),
            },
            Grupo = GruposDeTools.CargasMasivas,
            Category = ToolCategory.Read,
            RequiredCapability = "agent.usar",
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(MaxResultChars: 6000, TimeoutSeconds: 60),
        };
    }

    public ToolDescriptor Descriptor { get; }

    /// <summary>
    /// The label shown while the call runs ignores the arguments.
    /// </summary>
    public string DescribeCall(JsonElement arguments) => "Mirando a qué artículos les llega el cambio";

    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // Unknown fields are rejected before deserializing. Because of the `??`, `cambios` is only
        // checked when `filtros` produced no error, so at most one message is reported.
        string? error = ArticulosMasivo.CamposDesconocidos<ActualizarArticulosFiltrosDTO>(arguments, "filtros")
            ?? ArticulosMasivo.CamposDesconocidos<ActualizarArticulosCambiosDTO>(arguments, "cambios");
        if (error != null)
        {
            return ToolResult.Error(error);
        }

        ActualizarArticulosFiltrosDTO filtros;
        ActualizarArticulosCambiosDTO cambios;
        try
        {
            // A missing or non-object `filtros` becomes an empty DTO, which means no filter at
            // all, that is, the whole catalog.
            filtros = arguments.TryGetProperty("filtros", out JsonElement f) && f.ValueKind == JsonValueKind.Object
                ? JsonSerializer.Deserialize<ActualizarArticulosFiltrosDTO>(f, ArticulosMasivo.Lectura) ?? new ActualizarArticulosFiltrosDTO()
                : new ActualizarArticulosFiltrosDTO();
            cambios = arguments.TryGetProperty("cambios", out JsonElement c) && c.ValueKind == JsonValueKind.Object
                ? JsonSerializer.Deserialize<ActualizarArticulosCambiosDTO>(c, ArticulosMasivo.Lectura) ?? new ActualizarArticulosCambiosDTO()
                : new ActualizarArticulosCambiosDTO();
        }
        catch (JsonException ex)
        {
            // Type mismatches, such as text where a number is expected, surface as JsonException
            // and come back as a tool error instead of an exception.
            return ToolResult.Error("`filtros` o `cambios` no se pudieron leer: " + ex.Message);
        }

        // Describir yields one readable line per requested change. An empty list means nothing was
        // flagged, and it is rejected before any database query.
        List<string> lineas = ArticulosMasivo.Describir(cambios);
        if (lineas.Count == 0)
        {
            return ToolResult.Error("`cambios` no tiene ningún dato con su bandera aplicarXxx en true (o tipoValor para precios).");
        }

        // La consulta da el alcance y una muestra chica.
        ActualizarArticulosConsultaDTO consulta = await _actualizar.ConsultarAsync(filtros, pagina: 1, tamano: 12).ConfigureAwait(false);
        // A failed query returns its detail and stores nothing, so there is no preview for the
        // apply tool to pick up.
        if (!consulta.Success)
        {
            return ToolResult.Error(consulta.Error?.Detail ?? "No se pudo consultar los artículos.");
        }

        // With zero matches nothing is stored either, so a later apply call fails with "no change
        // shown".
        if (consulta.Total == 0)
        {
            return ToolResult.Error("Ningún artículo cumple esos filtros: revisá los números (rubro, marca, proveedor).");
        }

        string resumen = string.Join(" · ", lineas);
        // Writing by key replaces any earlier preview for the same key, so only the latest one
        // shown can be applied. TurnId and UtcNow are what the apply tool checks against same-turn
        // use and ArticulosMasivo.Vigencia. Total is the full match count, not the sample size.
        ArticulosMasivo.Cambios[ArticulosMasivo.Clave(context)] =
            new ArticulosMasivo.CambioMostrado(filtros, cambios, consulta.Total, resumen, context.Emitter.TurnId, DateTime.UtcNow);

        StringBuilder sb = new($"## Cambio a {consulta.Total} artículos\n\n");

        foreach (string l in lineas)
        {
            sb.Append("- ").Append(l).Append('\n');
        }

        // The warning appears only when all ten filters are absent. This matches the description's
        // instruction to tell the user the change covers the whole catalog.
        if (filtros != null && filtros.Texto == null
            && !filtros.Rubro.HasValue && !filtros.Subrubro.HasValue
            && !filtros.Marca.HasValue && !filtros.Modelo.HasValue
            && !filtros.Proveedor.HasValue && !filtros.Perfil.HasValue
            && !filtros.TipoProducto.HasValue && !filtros.TipoMovimiento.HasValue
            && !filtros.Ubicacion.HasValue)
        {
            sb.Append("\n**Sin filtros: es todo el catálogo.**\n");
        }

        // Blocked codes do not stop the preview. The entry is already stored, and the warning only
        // tells the user those codes will not change from here.
        if (consulta.HayBloqueados)
        {
            sb.Append("\n⚠ Hay códigos en el rango bloqueado (BLOQARTICU): esos piden la clave y desde acá no se cambian. Achicá el filtro o que lo haga alguien con la clave desde la pantalla Actualizar artículos.\n");
        }

        // La edición de una lista lleva la consulta de qué fila toca: la pantalla
        // edita la vigente en su fecha, no crea una nueva.
        if (cambios.AplicarLista && cambios.Lista is short lista && cambios.PorcentajeLista is decimal porcentaje)
        {
            // This runs only when the list flag, list number and percentage are all present. If
            // the summary fails, the preview still completes with a generic warning instead of the
            // per-list detail.
            ActualizarArticulosListaResumenDTO resumen2 = await _actualizar.ResumirListaAsync(filtros, lista).ConfigureAwait(false);
            sb.Append(resumen2.Success
                ? ArticulosMasivo.QueTocaDeLaLista(resumen2, lista, porcentaje)
                : $"\n⚠ No pude mirar qué fila de la lista {lista} toca. Edita la fila vigente de cada artículo en su fecha: no crea una vigencia nueva.\n");
        }

        // The sample is the rows of page 1 requested with size 12, while the heading shows the
        // full total.
        sb.Append("\nMuestra:\n");
        foreach (ActualizarArticulosFilaDTO fila in consulta.Filas)
        {
            // The brand is appended only when not blank. For example, rubro "A" with an empty
            // brand prints "(A)", and with brand "B" prints "(A · B)".
            sb.Append($"- {fila.Codigo} · {fila.Descripcion} ({fila.Rubro}{(string.IsNullOrWhiteSpace(fila.Marca) ? "" : " · " + fila.Marca)})\n");
        }

        // This asks the model to get the user's yes, which the apply tool then requires in a later
        // message.
        sb.Append("\nMostrale cuántos son, qué cambia y qué fila de la lista toca, y pedí el sí. Con el sí, `aplicar_cambio_masivo_articulos`.");
        return ToolResult.Ok(sb.ToString());
    }
}

/// <summary>
/// Aplica el cambio masivo mostrado, con el sí del usuario en un mensaje posterior
/// al que lo mostró y con permiso para la pantalla Actualizar artículos.
/// </summary>
public sealed class AplicarCambioMasivoArticulosTool : IAgentTool
{
    public const string ToolName = "aplicar_cambio_masivo_articulos";

    private readonly IActualizarArticulosService _actualizar;
    private readonly ISistemaConfigService _config;
    /// <summary>
    /// The context factory is used here only for the permission check in PuedeActualizarAsync.
    /// </summary>
    private readonly ISabioDbContextFactory _dbFactory;

    public AplicarCambioMasivoArticulosTool(IActualizarArticulosService actualizar, ISistemaConfigService config, ISabioDbContextFactory dbFactory)
    {
        _actualizar = actualizar;
        _config = config;
        _dbFactory = dbFactory;

        // The empty parameter schema means filters and changes cannot be altered between preview
        // and apply. Whatever was shown is exactly what gets written. The timeout is 300 seconds
        // against the preview's 60.
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                "Aplica el cambio masivo que mostraste con `cambio_masivo_articulos`, cuando el usuario dijo que sí en este\r\n" +
                "mensaje. Nunca en el mismo mensaje en que lo mostraste. Graba en todos los artículos del filtro.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject(),
            },
            Grupo = GruposDeTools.CargasMasivas,
            Category = ToolCategory.MutatingCriticalConfirm,
            RequiredCapability = "agent.usar",
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(MaxResultChars: 3000, TimeoutSeconds: 300),
        };
    }

    public ToolDescriptor Descriptor { get; }

    public string DescribeCall(JsonElement arguments) => "Actualizando los artículos";

    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // This uses the same key function as the preview, so both calls must come from contexts
        // that produce the same key.
        string clave = ArticulosMasivo.Clave(context);
        // A missing entry and one older than Vigencia get the same error. An expired entry is not
        // removed on this path, and it stays until overwritten or applied.
        if (!ArticulosMasivo.Cambios.TryGetValue(clave, out ArticulosMasivo.CambioMostrado? cambio)
            || DateTime.UtcNow - cambio.Cuando > ArticulosMasivo.Vigencia)
        {
            return ToolResult.Error("No hay un cambio masivo mostrado para aplicar. Primero `cambio_masivo_articulos`.");
        }

        // Matching the turn recorded at preview time means the change was shown in this same
        // message, so there cannot yet be a user reply.
        if (cambio.TurnId == CorreccionDelTurno.TurnoParaAplicar(context))
        {
            return ToolResult.Error("No apliqué: el cambio lo mostraste en este mismo mensaje. Esperá el sí del usuario.");
        }

        // The summary is passed as the text the user confirms. A null result means the yes was
        // found, and any other result is returned unchanged.
        ToolResult? sinSiEnElTurno = ConfirmacionHumana.ExigirSiEnElMensaje(
            context,
            "el cambio de los artículos",
            [cambio.Resumen]);

        if (sinSiEnElTurno != null)
        {
            return sinSiEnElTurno;
        }

        // Permiso para la pantalla Actualizar artículos.
        if (!await ArticulosMasivo.PuedeActualizarAsync(_config, _dbFactory, context.Principal.AliasDatos, cancellationToken).ConfigureAwait(false))
        {
            // Checked after the confirmation, so a user without permission still sees the yes
            // request before being refused here.
            return ToolResult.Error("No tiene permiso para la pantalla Actualizar artículos. Lo da Seguridad.");
        }

        // The entry is removed before calling the service, so even a failed apply consumes it and
        // a retry needs a fresh preview.
        ArticulosMasivo.Cambios.TryRemove(clave, out _);

        // The stored DTOs are applied, not anything from `arguments`.
        ActualizarArticulosAplicarDTO resultado = await _actualizar.AplicarAsync(cambio.Filtros, cambio.Cambios).ConfigureAwait(false);
        if (!resultado.Success)
        {
            // The service error detail is preferred, with Mensaje as the fallback.
            return ToolResult.Error("No se aplicó: " + (resultado.Error?.Detail ?? resultado.Mensaje));
        }

        // Con versión, arriba de la respuesta va la tarjeta de la actualización.
        if (resultado.Version is int version)
        {
            // The card is emitted only when the service returned a version number.
            await VersionTarjeta.EmitirAsync(
                context,
                version,
                $"Listo: cambié {resultado.Modificados} artículos",
                resultado.Modificados,
                cancellationToken).ConfigureAwait(false);
        }

        // For example, 40 modified and 2 omitted gives "40 modificados, 2 omitidos (summary)". The
        // omitted part appears only when above zero. The list note uses the list number from the
        // stored changes, and the footer receives the version, which may be null.
        return ToolResult.Ok(
            $"## Artículos actualizados\n\n{resultado.Modificados} modificados"
            + (resultado.Omitidos > 0 ? $", {resultado.Omitidos} omitidos" : "")
            + $" ({cambio.Resumen}).\n"
            + ArticulosMasivo.ListaEditada(resultado, cambio.Cambios.Lista)
            + (string.IsNullOrWhiteSpace(resultado.Mensaje) ? "" : resultado.Mensaje.Trim() + "\n")
            + VersionTarjeta.Pie(resultado.Version));
    }
}
