using System.Text.Json.Nodes;

using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Tools;

using SabioAPI.Services;
using SabioAPI.Services.Domain;

using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Bloques compartidos por las dos tools de lectura (<c>consultar_empresa</c>,
/// <c>consultar_facturacion</c>): el JSON, el sello que avisa cuándo los datos son de OTRA
/// empresa, y el pase de la instantánea del borrador a la tarjeta.
/// </summary>
internal static class ConfiguracionToolJson
{
    /// <summary>
    /// Session, turn and user of the caller; every draft read or publish here is keyed by this
    /// triple.
    /// </summary>
    public static ConfiguracionWriteSesion Sesion(ToolExecutionContext context) => new(
        context.Emitter.SessionId,
        context.Emitter.TurnId,
        context.Principal.Usuario);

    /// <summary>
    /// SEGURIDAD en CAPA DE TOOL (como en <c>ConsolaSqlTool</c>): una grabación sobre otra empresa NO
    /// se apoya en que el modelo respete el prompt. Con el flag de consulta cruzada y sin escritura
    /// cruzada, la tool responde que desde acá se lee pero no se graba.
    /// </summary>
    public static ToolResult? SiMiraOtraEmpresa(
        ToolExecutionContext context,
        IConfiguracionEmpresasService? empresas = null)
    {
        // A turn on its own company never gets this block; null means the tool goes ahead with its
        // normal work.
        if (!context.Principal.ConsultaOtraEmpresa) return null;

        // Mirar y escribir son corridas distintas: si este turno escribe, el sello dice escritura
        // y no el "ni lea" de la consulta.
        if (EscrituraCruzada.Activa(context)) return null;

        // Called with a null service here, the lookup is skipped and the raw alias is what the
        // user reads.
        string empresa = NombreConsultada(context, empresas);
        return ToolResult.Error(
            $"Este turno consulta {empresa}: desde acá se lee pero no se graba. " +
            $"El cambio lo carga alguien que entre a {empresa}.");
    }

    /// <summary>
    /// Sello que va ANTES de los datos cuando, por configuración, el turno está leyendo otra
    /// empresa. Vacío si es la empresa de la sesión.
    /// </summary>
    public static string DeOtraEmpresa(ToolExecutionContext context, IConfiguracionEmpresasService empresas)
    {
        if (!context.Principal.ConsultaOtraEmpresa) return string.Empty;
        string empresa = NombreConsultada(context, empresas);
        // With cross writing active the stamp warns that writes land in the consulted base under
        // the user "auditoria_ia", not the session user.
        if (EscrituraCruzada.Activa(context))
        {
            return
                $"Esto es de {empresa}, la empresa que se está consultando: lo que grabes va a esa base, a nombre del " +
                $"usuario {"auditoria_ia"}.\n\n";
        }

        return
            $"Esto es de {empresa}, la empresa que se está consultando, no la de la sesión: desde " +
            $"esta consulta se lee pero no se graba. El cambio lo carga alguien que entre a {empresa}.\n\n";
    }

    /// <summary>
    /// Nombre legible de la empresa que el turno consulta (alias → nombre de la consola). Usa el
    /// catálogo del servidor; si no hay nombre, devuelve el alias.
    /// </summary>
    private static string NombreConsultada(ToolExecutionContext context, IConfiguracionEmpresasService? empresas)
    {
        string alias = context.Principal.AliasDatos;
        string? nombre = empresas?.ObtenerConfigPorAlias(alias)?.Nombre;
        // A blank or missing catalog name falls back to the alias, so the message never shows an
        // empty company name.
        return string.IsNullOrWhiteSpace(nombre) ? alias : nombre.Trim();
    }

    /// <summary>
    /// Carga la lectura en una tarjeta si el borrador esperó una confirmación y todavía no tiene
    /// chat (los pedidos siguientes al primero no abren drafts — re-confirmar en cascada no
    /// sirve). <paramref name="reemplazar"/>: usarlo después de un cambio a MITAD del borrador
    /// (ficha, domicilio, precios), para que el carril refleje lo guardado y no el diseño previo.
    /// </summary>
    public static async Task EmitirDraftAsync(
        ConfiguracionIAService configuracion,
        ToolExecutionContext context,
        CancellationToken cancellationToken,
        bool reemplazar = false)
    {
        // If publishing yields no draft (nothing new, or a later request that opens none), the
        // last draft of this alias and user is sent instead. So the card still shows one while any
        // exists; only when both are null does nothing go out.
        ConfiguracionPreviaPropuestaDTO? propuesta = configuracion.PublicarDraft(
            Sesion(context),
            context.Principal.AliasDatos,
            context.Principal.Alias,
            reemplazar)
            ?? configuracion.UltimoDraft(context.Principal.Alias, context.Principal.Usuario);
        if (propuesta is null) return;

        await context.Emitter.EmitFactAsync(
            AgentEventType.ConfiguracionDraft,
            new Dictionary<string, object?>
            {
                ["tipo"] = "configuracion",
                ["propuesta"] = propuesta.Id,
                ["renglones"] = propuesta.Revision,
                ["cantidad"] = propuesta.Items.Count,
                ["cuentaDescripcion"] = propuesta.Items.Count == 1 ? propuesta.Items[0].Titulo : propuesta.Items.Count.ToString() + " cambios"
            },
            cancellationToken,
            audience: AgentEventAudience.LedClientAndPersist).ConfigureAwait(false);
    }

    /// <summary>
    /// El JSON + el ESTADO REAL del borrador. El JSON trae estados por cambio ("en borrador" /
    /// "guardado" / "fallido") y el fallo en su renglón — pero si el modelo RECOMIENDA de memoria
    /// un cambio ya guardado como válido, las tarjetas las ve el humano. Este bloque anexa,
    /// textual, LO QUE VE EL HUMANO: qué va en la tarjeta, qué se guardó y qué falló.
    /// </summary>
    public static string ConEstadoDelBorrador(
        ConfiguracionIAService configuracion, ToolExecutionContext context, string cuerpo)
    {
        // Only the visible message of the draft is appended, after trimming the body's trailing
        // whitespace, so the model reads the same state the human sees on the card.
        string estadoVisible = configuracion.VerBorrador(context.Principal.AliasDatos, Sesion(context)).Mensaje;
        return cuerpo.TrimEnd() +
            "\n\n--- ESTADO REAL DEL BORRADOR (esto es lo que ve el humano en la tarjeta) ---\n" +
            estadoVisible;
    }
}
