using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using RalbeTia.Sdk.Permissions;
using SabioAPI.SabioIA.Services.Empresas;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services;
using SabioAPI.Services.Agenda;
using SabioAPI.Services.Configuration;
using SabioAPI.Services.Docs;
using SabioAPI.Services.Playground;
using QuataTia.DTOs.CRM;

namespace SabioAPI.RalbeTia;

/// <summary>
/// <paramref name="paseDeLaCentral"/>: con un pase vigente se abren las
/// capacidades que la empresa no tiene encendidas (la función «Selrovik», la IA,
/// «ConsolaSql» y «Tableros»).
/// </summary>
public sealed class SabioUseCaseCapabilityPolicy(
    IHttpContextAccessor contextAccessor,
    ISistemaConfigService sistemaConfig,
    IConfiguration configuration,
    ICrmPlannerAccesoService planner,
    IaEmpresaConfig iaEmpresas,
    PaseDeLaCentral paseDeLaCentral) : IAgentCapabilityPolicy
{
    /// <summary>Las únicas capacidades que se conceden a un usuario que no es
    /// interno (TipoUsuario distinto de 0).</summary>
    private static readonly HashSet<string> CapacidadesDelExterno = new(StringComparer.Ordinal)
    {
        "agent.usar", "agent.doc.leer", "agent.codigo.leer",
    };

    public async Task<IReadOnlySet<string>> ResolveGrantedAsync(
        IReadOnlyCollection<string> capabilities,
        CancellationToken cancellationToken)
    {
        var granted = new HashSet<string>(StringComparer.Ordinal);
        // With no company alias in the claims, nothing is granted: the empty set means deny all.
        var alias = ApiUseCaseAuthorization.GetAliasFromClaims(contextAccessor.HttpContext);
        if (string.IsNullOrEmpty(alias))
            return granted;

        // Dos llaves por separado: la empresa debe tener encendida la función
        // "Selrovik" y además tener IA configurada. Con un pase vigente no se
        // exige ninguna de las dos.
        var conPase = paseDeLaCentral.VigenteEn(contextAccessor.HttpContext);
        // Both keys are needed: the "Selrovik" function and IA configured. A valid pass skips both
        // checks.
        if (!conPase && (!FuncionesEmpresaHelper.Habilitada(configuration, "Selrovik", alias)
                         || !iaEmpresas.TieneIa(alias)))
            return granted;

        var interno = EsInterno();
        var root = EsRoot();
        foreach (var capability in capabilities)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Non-internal users are limited to the fixed allowlist before any other check runs.
            if (!interno && !CapacidadesDelExterno.Contains(capability)) continue;
            if (RalbeTiaCapabilityCodes.EsSoloEquipoSabio(capability)
                && !RalbeTiaCapabilityCodes.AdministracionPermitida(configuration, alias, root))
                continue;

            // La agenda solo se concede si AgendaService la tiene habilitada para la empresa.
            if (capability == "agent.agenda"
                && !AgendaService.Habilitada(configuration, alias)) continue;

            // Por empresa y desde BD, en vivo: los permisos del planner se leen en
            // cada resolución, no desde el JWT.
            if (capability == "agent.planner")
            {
                // Read from the database on every call, so planner changes apply without a new
                // token.
                CrmPlannerPermisosDTO permisos = await planner.PermisosAsync(alias, cancellationToken);
                if (permisos.Usar) granted.Add(capability);
                continue;
            }

            // Por el usuario del token, según ConfiguracionServidorService.
            if (capability == "agent.servidores")
            {
                ClaimsPrincipal? usuario = contextAccessor.HttpContext?.User;
                if (usuario is not null && ConfiguracionServidorService.Puede(usuario)) granted.Add(capability);
                continue;
            }

            // La consola SQL: además de su permiso, la función «ConsolaSql» de la
            // empresa, salvo con pase.
            if (capability == "agent.consola.sql" && !conPase
                && !FuncionesEmpresaHelper.Habilitada(configuration, "ConsolaSql", alias)) continue;

            // Los tableros: además de su permiso, la función «Tableros» de la
            // empresa, salvo con pase.
            if (capability == "agent.tableros" && !conPase
                && !FuncionesEmpresaHelper.Habilitada(configuration, "Tableros", alias)) continue;

            // El playground: solo si PlaygroundAcceso lo habilita para la empresa; el pase no lo salta.
            if (capability == "agent.playground" && !PlaygroundAcceso.Habilitado(configuration, alias)) continue;

            // Documentación del producto: solo si DocsAcceso la habilita para la empresa.
            if (capability == "agent.docs"
                && !DocsAcceso.Habilitado(alias)) continue;

            // Capabilities with no known code are never granted, even for root.
            RalbeTiaCapabilityCodes.CodigoCapacidad? codigo = RalbeTiaCapabilityCodes.Resolver(capability);
            if (codigo is null) continue;

            // Makes sure the use case exists in the catalogue so it can be assigned; this runs
            // even when the user will not receive it.
            await sistemaConfig.EnsureApiPermisoUsecaseExistsAsync(
                alias, codigo.Codigo, codigo.Descripcion);

            // El root pasa sin consultar el catálogo: su acceso vive en el rol del
            // token (InternoRoot).
            if (root || await sistemaConfig.TienePermisoAsync(alias, codigo.Codigo))
                granted.Add(capability);
        }
        return granted;
    }

    private bool EsRoot() => contextAccessor.HttpContext?.User?.IsInRole("InternoRoot") ?? false;

    private bool EsInterno()
    {
        var raw = contextAccessor.HttpContext?.User?.Claims
            .FirstOrDefault(c => c.Type == "TipoUsuario")?.Value;
        // A missing or non-numeric TipoUsuario counts as external; only exactly 0 is internal.
        return int.TryParse(raw, out var tipo) && tipo == 0;
    }
}
