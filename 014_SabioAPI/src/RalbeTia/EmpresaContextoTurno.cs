using System.Collections.Concurrent;
using Comunes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using RalbeTia.Sdk.Configuration;
using RalbeTia.Sdk.Core;
using RalbeTia.Sdk.Permissions;
using SabioDbContext;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Playground;
using QuataTia.DTOs.Playground;

namespace SabioAPI.RalbeTia;

/// <summary>
/// El hecho "por empresa" del Sabio de la empresa: a qué empresa van
/// los datos de la sesión, en capas.
///
/// Capa 1 — la base de la sesión: la razón social de la empresa de los datos.
/// Se lee de la base por el alias; si la base falla, la capa queda afuera y
/// el Sabio sigue, sin ella.
///
/// Capa 2 — el modo equipo, si está activo para quien habla: se dice si la
/// base es el CRM del parque (donde las CUENTAS son los clientes) o la
/// operativa de un cliente.
///
/// Después, si el root consulta otra empresa, que también se graba en ella,
/// y las bases del Playground que tiene a mano.
/// </summary>
public sealed class EmpresaContextoTurno : IAgentTurnContextProvider
{
    /// <summary>
    /// El alias de la base del CRM del parque. Sale de configuración, con
    /// default «seldetia».
    /// </summary>
    public const string ClaveAliasCrm = "Settings:SabioIA:AliasCrmParque";
    public const string AliasCrmPorDefecto = "seldetia";

    // Alias → razón social: el turno arranca por cada mensaje, así que se
    // guarda como mucho cinco minutos.
    private static readonly ConcurrentDictionary<string, (string Nombre, DateTime Hasta)> RazonSocialPorAlias = new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan VigenciaRazonSocial = TimeSpan.FromMinutes(5);

    private readonly ISabioDbContextFactory _factory;
    private readonly IOptions<RalbeTiaOptions> _options;
    private readonly IConfiguration _configuracion;
    private readonly IPlaygroundService _playground;
    public EmpresaContextoTurno(ISabioDbContextFactory factory, IOptions<RalbeTiaOptions> options, IConfiguration configuracion, IPlaygroundService playground)
    {
        _factory = factory;
        _options = options;
        _configuracion = configuracion;
        _playground = playground;
    }

    public async Task<string?> GetAsync(AgentPrincipal principal, IReadOnlyCollection<string> grantedCapabilities, CancellationToken cancellationToken)
    {
        string alias = principal.AliasDatos;
        // Without a data alias there is nothing to say, so no note is sent for this turn.
        if (string.IsNullOrWhiteSpace(alias))
        {
            return null;
        }
        string nombre = await RazonSocialAsync(alias, cancellationToken).ConfigureAwait(false);
        List<string> lineas = new();
        // An empty name, whether the table was empty or the read failed, leaves this layer out
        // rather than printing a blank company.
        if (nombre.Length > 0)
        {
            // Con toda la empresa a la vista se aclara el alias técnico y que
            // el nombre comercial de esa razón social es esta misma empresa.
            lineas.Add(principal.Alcance.VeTodaLaEmpresa
                ? $"- Razón social de la empresa de los datos: {nombre} (alias técnico {alias}, no lo nombres en la "
                + "respuesta). Si el usuario nombra la empresa por su nombre comercial y coincide con esa razón "
                + "social, es ésta: trabajá acá y no pidas cambiar de empresa."
                : $"- Razón social de la empresa: {nombre}.");
        }
        if (_options.Value.EsModoEquipo(principal))
        {
            // Lo primero es decir en qué CLAVE viven los clientes: si la base
            // es el CRM del parque (cuentas = clientes, DETPLANESFAC, servicios
            // y accesos contratados) o la operativa de un cliente.
            lineas.Add(EsElCrm(alias)
                ? "- Esta base es el CRM del parque: acá viven las CUENTAS de todos los clientes, `DETPLANESFAC`, "
                + "servicios contratados, accesos remotos, Portainer, Files y estado comercial. Un cliente del "
                + "parque es una CUENTA de esta base, no otra empresa: ficha, plan, servicios y accesos se leen acá "
                + "sin cambiar de alias. Para la base operativa de un cliente (artículos, comprobantes, su menú), "
                + "el root elige esa empresa en el selector del chat."
                : "- Esta base no es el CRM del parque: es la operativa de este cliente. Ventas, comprobantes, "
                + "saldos y configuración se consultan y se preparan acá, sin pedir cambiar de empresa.");
        }
        // All three conditions must hold. A root of another company, or a non-root choosing
        // another company, gets no write notice.
        if (principal.ConsultaOtraEmpresa && principal.EsEmpresaEquipo && principal.EsRoot)
        {
            // El root que eligió otra empresa: no es de consulta — las
            // herramientas graban, y van EN esa empresa, no en la propia.
            lineas.Add("- Desde acá también se graba en esta empresa: borradores, tableros, informes, usuarios, "
                + "configuración e importaciones van a esta base a nombre del usuario seldetia (queda asentado que "
                + "lo hizo Sabio). Mismo sí del usuario que en la empresa propia. La Agenda, el Mail, el CRM, el "
                + "Planner y tu memoria siguen siendo de la empresa de la sesión. Cargar facturas de compra, alta "
                + "de proveedores desde un comprobante y conciliar extractos todavía son sólo de la empresa de la "
                + "sesión.");
        }
        // DelPlayground is lazy: the Playground list is only read here, when AddRange walks it,
        // and only if the guard passes.
        lineas.AddRange(DelPlayground(principal, alias));
        // If no layer added anything, null is returned so no heading is sent on its own.
        return lineas.Count == 0
            ? null
            : "# Empresa de los datos\n\n" + string.Join('\n', lineas);
    }

    private IEnumerable<string> DelPlayground(AgentPrincipal principal, string alias)
    {
        // Sólo el root de la empresa del equipo, con toda la empresa a la
        // vista y con el Playground habilitado para él.
        if (!principal.EsRoot || !principal.EsEmpresaEquipo || !principal.Alcance.VeTodaLaEmpresa
            || !PlaygroundAcceso.Habilitado(_configuracion, principal.Alias))
        {
            yield break;
        }
        List<PlaygroundDemoDTO> bases = PlaygroundBases.Listar(_playground);
        // La base en la que está parado: si es de cliente, el skill que manda es
        // el de investigar y arreglar; si no, el de los demos.
        PlaygroundDemoDTO? propia = bases.FirstOrDefault(d => string.Equals(d.Alias, alias, StringComparison.OrdinalIgnoreCase));
        if (propia is not null)
        {
            // The skill named depends on whether the current base is a client copy or a demo.
            string skill = PlaygroundTipos.EsDeCliente(propia.Tipo) ? "investigar-base" : "demos";
            yield return $"- Esta base es del Playground: «{propia.Nombre}» (alias `{propia.Alias}`), "
                + $"{PlaygroundBases.Describir(propia)}. "
                + "Aislada (sin CAE real ni cuentas de afuera); la de producción del cliente es otra. Lo que consultes y leas va acá. Es para trabajar sin miedo: acá se hace todo lo que pidan (cambiar o borrar "
                + $"datos, probar un arreglo, romperla y volver atrás), sin pedir el sí. Para escribir, cargá la skill `{skill}`: trae `playground_sql` (prueba en seco, y al aplicar deja un punto para volver).";
        }
        // This lists client copies other than the current base. It is capped at ten so the note
        // stays short, and the order is whatever Listar returns.
        List<PlaygroundDemoDTO> demos = bases
            .Where(d => PlaygroundTipos.EsDeCliente(d.Tipo)
                && !string.Equals(d.Alias, alias, StringComparison.OrdinalIgnoreCase))
            .Take(10).ToList();
        if (demos.Count > 0)
        {
            yield return "- Bases de clientes en el Playground: " + string.Join("; ",
                demos.Select(d => $"`{d.Alias}` «{d.Nombre}», {PlaygroundBases.Describir(d)}"))
                + ". Si el usuario habla de una («la copia de…», «el backup que subí»), pasá la charla a ella con "
                + "`trabajar_en` antes de consultar.";
        }
    }

    /// <summary>Si el alias es el de la base del CRM del parque.</summary>
    private bool EsElCrm(string alias)
    {
        // A missing or blank setting falls back to the default alias. Both sides are trimmed, and
        // the comparison ignores case, so stray spaces or capitals in configuration still match.
        string? crm = _configuracion[ClaveAliasCrm]?.Trim();
        return string.Equals(alias.Trim(),
            string.IsNullOrEmpty(crm) ? AliasCrmPorDefecto : crm,
            StringComparison.OrdinalIgnoreCase);
    }

    private async Task<string> RazonSocialAsync(string alias, CancellationToken ct)
    {
        // The stored time is when the entry was written, not when it expires, so an entry is
        // served for five minutes after it was read. An empty name is cached the same way. A
        // failed read is not cached, so the next turn tries again.
        if (RazonSocialPorAlias.TryGetValue(alias, out (string Nombre, DateTime Hasta) hit)
            && DateTime.UtcNow - hit.Hasta < VigenciaRazonSocial)
        {
            return hit.Nombre;
        }
        try
        {
            // A context is opened on the session's alias, not on a default database, so the name
            // belongs to the data being worked on.
            await using SabioDbContext.SabioDbContext db = _factory.CreateDbContext(alias);
            // The first company by Numero is taken as the company of the data. If the table has no
            // rows, the name is empty, and GetAsync then leaves the name line out.
            string nombre = (await db.Empresas.AsNoTracking()
                .OrderBy(e => e.Numero)
                .Select(e => e.Nombre)
                .FirstOrDefaultAsync(ct).ConfigureAwait(false)) ?? string.Empty;
            nombre = nombre.Trim();
            RazonSocialPorAlias[alias] = (nombre, DateTime.UtcNow);
            return nombre;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            MyLogger.logger.Warning(ex, "EmpresaContextoTurno: no se pudo leer la razón social de {Alias}", alias);
            return string.Empty;
        }
    }
}
