using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Tools;
using SabioAPI.Services;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Publica el informe que <see cref="ProponerInformeTool"/> dejó preparado.
///
/// <para>
/// Sin <c>propuesta</c> publica el último preparado y sin publicar de esta
/// conversación (o el que diga <c>nombre</c>); con <c>todos=true</c>, todos los
/// preparados y sin publicar. Lo armado en este mismo turno no se publica.
/// </para>
///
/// <para>
/// Antes de grabar exige el sí del usuario (<see cref="ConfirmacionHumana"/>): si
/// el mensaje del turno no es un sí suelto, devuelve el motivo y no publica.
/// </para>
/// </summary>
public sealed class PublicarInformeTool : IAgentTool
{
    public const string ToolName = "publicar_informe";

    /// <summary>Hasta cuándo vale como «de esta conversación» lo que armó el alias.</summary>
    private static readonly TimeSpan VentanaTodos = TimeSpan.FromHours(12);

    private readonly IReportesIAService _reportes;
    private readonly RalbeTiaPropuestaStore _propuestas;
    private readonly IConfiguracionEmpresasService _empresas;

    public PublicarInformeTool(
        IReportesIAService reportes,
        RalbeTiaPropuestaStore propuestas,
        IConfiguracionEmpresasService empresas)
    {
        _reportes = reportes;
        _propuestas = propuestas;
        _empresas = empresas;

        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Category = ToolCategory.Finance,
            RequiredCapability = "agent.reportes",
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(MaxResultChars: 6_000, TimeoutSeconds: 45),
            Description =
                "Graba el informe que quedó preparado en la tarjeta. Llamala SOLO cuando el usuario\r\n"
                + "ya vio la tarjeta y dijo que sí (sí, publicalo, dale). Si en el mismo mensaje pide\r\n"
                + "un cambio, primero `proponer_informe` de nuevo y esperá el sí: lo armado en este mismo\r\n"
                + "mensaje no se publica (ni con `todos`). Sin `propuesta`,\r\n"
                + "publica el último preparado y sin publicar de esta conversación (o el que diga `nombre`).\r\n"
                + "`todos=true` publica todos los\r\n"
                + "preparados y sin publicar de esta conversación (varios informes armados a la vez).",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["propuesta"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Id que devolvió proponer_informe. Vacío = el último preparado.",
                    },
                    ["nombre"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Nombre (o parte) del informe preparado en esta conversación, si no tenés el id: \"compras por proveedor\".",
                    },
                    ["todos"] = new JsonObject
                    {
                        ["type"] = "boolean",
                        ["description"] = "true = todos los informes preparados y sin publicar de esta conversación.",
                    },
                },
            },
        };
    }

    public ToolDescriptor Descriptor { get; }

    public string DescribeCall(JsonElement arguments) => "Publicando el informe";

    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        var alias = context.Principal.Alias;
        var usuario = context.Principal.Usuario;

        if (ToolArguments.GetBool(arguments, "todos") == true)
        {
            return await PublicarTodosAsync(context, cancellationToken).ConfigureAwait(false);
        }

        var id = ToolArguments.GetString(arguments, "propuesta");
        if (string.IsNullOrWhiteSpace(id))
        {
            id = UltimoDeEstaConversacion(context, ToolArguments.GetString(arguments, "nombre"));
        }

        // An id that came from UltimoDeEstaConversacion can still be null or blank, for example
        // when no name matched. In that case nothing is fetched and the function returns the "no
        // report prepared" error below.
        var propuesta = string.IsNullOrWhiteSpace(id)
            ? null
            : _propuestas.Recuperar<InformePropuestaDTO>(alias, usuario, "informe", id!);

        if (propuesta is null)
        {
            return ToolResult.Error(
                "No hay un informe preparado en este chat. Armalo con proponer_informe.");
        }

        // Publishing is idempotent on the stored flag. A second call for an already published
        // report only repeats its number and never calls PublicarAsync again.
        if (propuesta.Publicado)
        {
            return ToolResult.Ok(
                $"El informe «{propuesta.Nombre}» ya estaba publicado (número {propuesta.NumeroPublicado}). No se grabó de nuevo.",
                summarize: false);
        }

        // Lo armado en este mismo mensaje NO se publica (propuesta=<id> ni con
        // nombre): el usuario todavía no vio la tarjeta.
        if (ArmadoEnEsteTurno(context, id!))
        {
            return ToolResult.Error(
                "No publiqué «" + propuesta.Nombre + "»: lo armaste en este mismo mensaje y el usuario todavía no vio la tarjeta. Mostrásela y esperá el sí en su próximo mensaje. No lo vuelvas a intentar en este turno.");
        }

        // Sin sí del usuario en este mensaje, no se publica: el modelo puede llamar
        // con un mensaje mezclado y grabar un informe que el usuario todavía no vio.
        var detenido = SinSiClaro(context, "«" + propuesta.Nombre + "»", new[] { propuesta.Nombre });
        if (detenido is not null)
        {
            return detenido;
        }

        // This point is reached only after three checks: the proposal exists, it is not published
        // yet, and it was not built this turn. On top of that the user must have said yes, or the
        // run must be a direct demo or autonomous.
        var (ok, renglon) = await PublicarUnoAsync(context, id!, propuesta, cancellationToken)
            .ConfigureAwait(false);

        return ok
            ? ToolResult.Ok("## Informe\n\n" + renglon, new Dictionary<string, object?>
            {
                ["propuesta"] = id,
                ["publicado"] = true,
            }, summarize: false)
            : ToolResult.Error(renglon);
    }

    // ---------------------------------------------------------------- publicación

    /// <summary>
    /// Graba todos los informes que el alias preparó en esta conversación. Un fallo
    /// en uno no frena a los demás: la devolución dice cuáles sí y cuáles no, y
    /// cuáles quedaron sin publicar porque se armaron en este mismo mensaje.
    /// </summary>
    private async Task<ToolResult> PublicarTodosAsync(
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        var alias = context.Principal.Alias;
        var usuario = context.Principal.Usuario;

        // Candidates are this user's reports stored within the last 12 hours that are unpublished
        // and belong to this chat session. Reverse puts them in the opposite order to what
        // Recientes returns, so they are published in that order.
        var pendientes = _propuestas.Recientes(alias, usuario, "informe", VentanaTodos)
            .Select(id => (id, propuesta: _propuestas.Recuperar<InformePropuestaDTO>(alias, usuario, "informe", id)))
            .Where(x => x.propuesta is not null && !x.propuesta!.Publicado && DeEstaConversacion(x.propuesta!, context))
            .Reverse()
            .ToList();

        // Los armados recién no se publican (no vieron la tarjeta): se dejan sin
        // tocar. Sin nada en juego se corta antes del sí.
        var armadosAhora = pendientes
            .Where(x => ArmadoEnEsteTurno(context, x.id))
            .Select(x => x.propuesta!.Nombre)
            .ToList();
        // Reports built in this same turn are removed from the batch so they never reach the yes
        // check or the publish call. Their names are still listed in the reply so the model can
        // explain why they were left out.
        pendientes = pendientes.Where(x => !ArmadoEnEsteTurno(context, x.id)).ToList();

        // The function stops here, before checking for a yes, when nothing is left to publish. In
        // that case the reply says whether there was nothing at all or only reports built in this
        // turn.
        if (pendientes.Count == 0)
        {
            return ToolResult.Error(armadosAhora.Count == 0
                ? "No hay informes preparados sin publicar en esta conversación."
                : "No publiqué nada: " + string.Join(", ", armadosAhora.Select(n => "«" + n + "»"))
                + " se armaron en este mismo mensaje y el usuario todavía no vio las tarjetas. Esperá el sí en su próximo mensaje. No lo vuelvas a intentar en este turno.");
        }

        // «publicá todos» corta por éste lo mismo que «publicalo» de a uno.
        var detenido = SinSiClaro(context, "los informes", pendientes.Select(x => x.propuesta!.Nombre));
        if (detenido is not null)
        {
            return detenido;
        }

        var sb = new StringBuilder("## Informe\n\n");
        var publicados = 0;
        // Reports are published one at a time in order. A failure adds an ERROR line and moves on
        // to the next report, so a partial success is possible and the reply states it.
        foreach (var (id, propuesta) in pendientes)
        {
            var (ok, renglon) = await PublicarUnoAsync(context, id, propuesta!, cancellationToken)
                .ConfigureAwait(false);
            if (ok)
            {
                publicados++;
            }

            sb.Append(ok ? "OK · " : "ERROR · ").Append(renglon.Trim()).Append("\n\n");
        }

        if (armadosAhora.Count > 0)
        {
            sb.Append("Sin publicar (armados en este mismo mensaje; esperan el sí del usuario): ")
              .Append(string.Join(", ", armadosAhora.Select(n => "«" + n + "»"))).Append(".\n");
        }

        // The count is only known after the loop ends, so it is inserted right after the heading.
        // The heading itself is the StringBuilder's initial content.
        sb.Insert("## Informe\n\n".Length, $"Publiqué {publicados} de {pendientes.Count}.\n\n");

        // The result is Ok if at least one report was published. It is an Error only when every
        // report failed.
        return publicados > 0
            ? ToolResult.Ok(sb.ToString(), new Dictionary<string, object?>
            {
                ["publicados"] = publicados,
                ["total"] = pendientes.Count,
            }, summarize: false)
            : ToolResult.Error(sb.ToString());
    }

    /// <summary>
    /// Publica un informe. Devuelve si salió y la línea corta para la devolución.
    /// </summary>
    private async Task<(bool Ok, string Renglon)> PublicarUnoAsync(
        ToolExecutionContext context,
        string id,
        InformePropuestaDTO propuesta,
        CancellationToken cancellationToken)
    {
        var alias = context.Principal.Alias;
        var usuario = context.Principal.Usuario;

        // En la empresa del informe; si no la dice, en la de los datos del chat.
        var aliasDatos = string.IsNullOrWhiteSpace(propuesta.AliasDestino)
            ? context.Principal.AliasDatos
            : propuesta.AliasDestino;

        var publicado = await _reportes.PublicarAsync(aliasDatos, propuesta, cancellationToken)
            .ConfigureAwait(false);

        if (!publicado.Success)
        {
            return (false, "«" + propuesta.Nombre + "»: " + (publicado.Error ?? "no se pudo grabar en esta empresa."));
        }

        // The proposal is marked published and saved only after PublicarAsync succeeds. A failed
        // publish therefore leaves it pending so it can be retried.
        propuesta.Publicado = true;
        propuesta.NumeroPublicado = publicado.Numero;
        if (!string.IsNullOrWhiteSpace(publicado.CodigoUseCase))
        {
            propuesta.CodigoUseCase = publicado.CodigoUseCase;
        }

        if (!string.IsNullOrWhiteSpace(publicado.Label))
        {
            propuesta.LabelUseCase = publicado.Label;
        }

        // The proposal is stored again under the same id so that later calls see Publicado.
        // Without this, a repeated «sí» would publish the report twice.
        _propuestas.Guardar(alias, usuario, "informe", propuesta, id);

        // Aparece en el panel de detalle del chat.
        await context.Emitter.EmitFactAsync(
            AgentEventType.ReporteGenerado,
            new Dictionary<string, object?>
            {
                ["tipo"] = "informe",
                ["preparado"] = false,
                ["propuesta"] = id,
                ["cuentaDescripcion"] = propuesta.Nombre,
                ["comprobante"] = propuesta.CodigoUseCase,
                ["renglones"] = propuesta.FilasPrueba,
                ["total"] = $"{propuesta.Entradas.Count} filtros",
            },
            cancellationToken).ConfigureAwait(false);

        // Si se publicó en otra empresa que la del chat, se dice en cuál.
        var cruzada = !string.Equals(aliasDatos, context.Principal.Alias, StringComparison.OrdinalIgnoreCase);

        var mensaje = new StringBuilder();
        // NumeroEditar greater than 0 means an edit to an existing report. Null or 0 means a new
        // one, and only new reports get the permission note further down.
        mensaje.Append(propuesta.NumeroEditar is > 0 ? "Quedó grabado el cambio de **" : "Quedó publicado **")
               .Append(propuesta.Nombre)
               .Append("**");
        if (cruzada)
        {
            mensaje.Append(" en ").Append(NombreEmpresa(aliasDatos));
        }

        // La rama del menú donde quedó, si se conoce.
        if (!string.IsNullOrWhiteSpace(propuesta.RamaLabel))
        {
            mensaje.Append(", en el menú en ").Append(propuesta.RamaLabel);
        }

        mensaje.Append(".\n");

        if (!string.IsNullOrWhiteSpace(propuesta.CodigoUseCase))
        {
            mensaje.Append("\n```sabio-view\n");
            // The label and code are escaped for backslashes and quotes only, enough to keep the
            // inline JSON string valid. Other control characters are not escaped.
            mensaje.Append("{\"type\":\"screen\",\"title\":\"").Append(Escapar(propuesta.LabelUseCase))
                   .Append("\",\"useCase\":\"").Append(Escapar(propuesta.CodigoUseCase)).Append("\",\"query\":\"abrir=1\"}\n");
            mensaje.Append("```\n");
            mensaje.Append("Incluí este bloque tal cual: es el botón para abrirlo.\n");
        }
        else
        {
            mensaje.Append("No tiene un caso de uso en el menú: se abre desde Exportaciones con su número (")
                   .Append(publicado.Numero).Append(").\n");
        }

        // Un cambio a uno existente no toca permisos.
        if (propuesta.NumeroEditar is not > 0)
        {
            mensaje.Append(publicado.PermisoAlQuePublica
                    ? $"Por ahora lo ve {context.Principal.Usuario} (y los supervisores). "
                    : "Por ahora sólo lo ven los supervisores: nadie más tiene permiso todavía. ")
                .Append("Para otros usuarios o grupos hay que darles el permiso en Gestión de usuarios › Seguridad.");
        }

        return (true, mensaje.ToString());
    }

    // ---------------------------------------------------------------- el «sí» del usuario

    /// <summary>
    /// Sin un «sí» del usuario en este mensaje, no se publica: siempre está el botón
    /// de la tarjeta. Devuelve el motivo de la devolución, o <c>null</c> cuando hay
    /// sí (o una demo directa o un turno autónomo) y se puede publicar.
    /// </summary>
    private static ToolResult? SinSiClaro(
        ToolExecutionContext context,
        string que,
        IEnumerable<string> loPropuesto)
    {
        // A yes is not needed for direct demo mode or an autonomous turn. In every other case
        // ConfirmacionHumana must see a bare confirmation for the proposed names.
        if (DemoDirecta.Activa(context) || context.Autonomo || ConfirmacionHumana.ConfirmoElUsuario(context, loPropuesto))
        {
            return null;
        }

        return ToolResult.Error(
            "No publiqué " + que + ": el mensaje de este turno no es un sí suelto. Si trae un cambio («sí, pero agregale…», «dale pero sacale…»), no cierres: rearmá ese informe con el cambio (`proponer_informe` con `numero_editar` si es uno existente, o el mismo nombre, partiendo de la última prueba) y cerrá esperando el sí. Si pregunta algo, contestale. Se publica con el botón Publicar de la tarjeta o con un «sí, publicalo» sin nada más. No vuelvas a intentar publicar en este turno.");
    }

    /// <summary>
    /// Nombre real con el que se identifica a la empresa ante el usuario (ver
    /// <see cref="ProponerInformeTool"/>): el alias es un identificador técnico.
    /// </summary>
    private string NombreEmpresa(string alias)
    {
        var nombre = _empresas.ObtenerConfigPorAlias(alias)?.Nombre;
        return string.IsNullOrWhiteSpace(nombre) ? alias : nombre!.Trim();
    }

    /// <summary>
    /// Sin <c>propuesta</c>: fuera de un chat y sin <c>nombre</c>, el último del
    /// alias. Con <c>nombre</c>, el primero de esta conversación cuyo nombre lo
    /// contenga. Si no, el primero sin publicar que no se armó en este turno; si no
    /// hay, el primero sin publicar, o el primero.
    /// </summary>
    private string? UltimoDeEstaConversacion(ToolExecutionContext context, string? nombre)
    {
        var alias = context.Principal.Alias;
        var usuario = context.Principal.Usuario;

        // Outside a chat and with no name given, the function simply takes the user's last stored
        // report id, without any 12-hour window or turn filtering.
        if (string.IsNullOrEmpty(context.Emitter.SessionId) && string.IsNullOrWhiteSpace(nombre))
        {
            return _propuestas.UltimaId(alias, usuario, "informe");
        }

        var propuestas = _propuestas.Recientes(alias, usuario, "informe", VentanaTodos)
            .Select(id => (id, propuesta: _propuestas.Recuperar<InformePropuestaDTO>(alias, usuario, "informe", id)))
            .Where(x => x.propuesta is not null && DeEstaConversacion(x.propuesta!, context))
            .ToList();

        if (!string.IsNullOrWhiteSpace(nombre))
        {
            // The name match is case-insensitive and works on a substring. The first match wins,
            // whether published or not, and no match gives a null id.
            return propuestas
                .FirstOrDefault(x => x.propuesta!.Nombre.Contains(nombre.Trim(), StringComparison.OrdinalIgnoreCase))
                .id;
        }

        // El armado en este mismo mensaje se saltea: obedecerlo acá sería publicarlo
        // sin que el usuario lo viera.
        return propuestas.FirstOrDefault(x => !x.propuesta!.Publicado && !ArmadoEnEsteTurno(context, x.id)).id
            ?? propuestas.FirstOrDefault(x => !x.propuesta!.Publicado).id
            ?? propuestas.FirstOrDefault().id;
    }

    /// <summary>
    /// Lo armó este chat en el turno al que se aplica la corrección. Ver
    /// <see cref="CorreccionDelTurno"/>.
    /// </summary>
    private bool ArmadoEnEsteTurno(ToolExecutionContext context, string id)
        => _propuestas.ArmadaEnEsteTurno(
            context.Principal.Alias,
            context.Principal.Usuario,
            "informe",
            id,
            CorreccionDelTurno.TurnoParaAplicar(context));

    /// <summary>
    /// El de esta conversación. Sin id de sesión (un llamado fuera de un chat) vale
    /// cualquiera.
    /// </summary>
    private static bool DeEstaConversacion(InformePropuestaDTO propuesta, ToolExecutionContext context)
        => string.IsNullOrEmpty(context.Emitter.SessionId)
            || string.Equals(propuesta.SesionId, context.Emitter.SessionId, StringComparison.Ordinal);

    /// <summary>Valor de atributo JSON, sin comillas rotas.</summary>
    private static string Escapar(string texto)
        => (texto ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
}
