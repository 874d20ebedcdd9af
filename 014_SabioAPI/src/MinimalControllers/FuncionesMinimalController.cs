using Comunes.Constants;
using SabioAPI.Extensions;
using SabioAPI.Services;
using SabioAPI.Services.Agenda;
using SabioAPI.Services.Configuration;
using SabioAPI.Services.Docs;
using SabioAPI.Services.Playground;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Funciones;
using Microsoft.AspNetCore.Authorization;
using System.Text.RegularExpressions;
using SabioAPI.RalbeTia.Consumo;
using SabioAPI.SabioIA.Services.Empresas;
using SabioAPI.Services.Implementaciones;

namespace SabioAPI.MinimalControllers;

/// <summary>
/// Funciones habilitadas para el usuario actual y marca de la empresa para el frontend.
/// </summary>
public static class FuncionesMinimalController
{
    public static void Map(WebApplication app)
    {
        // Unlike the brand endpoint, this route also requires the internal role.
        app.MapGet("funciones/habilitadas", [Authorize(AuthenticationSchemes = JwtAuthenticationDefaults.Scheme, Roles = IRoles.Interno)] async (HttpContext ctx, IConfiguration configuracion, AnthropicAdminApi anthropic, ISistemaConfigService sistema, IaEmpresaConfig ia) =>
        {
            // Each flag is computed independently per request from configuration and the user's
            // claims, so nothing is cached between calls.
            var alias = ctx.User.GetAlias();
            return Results.Ok(new FuncionesHabilitadasDTO
            {
                Success = true,
                Agenda = AgendaService.Habilitada(configuracion, alias),
                ConsolaSql = FuncionesEmpresaHelper.Habilitada(configuracion, "ConsolaSql", alias),
                Tableros = FuncionesEmpresaHelper.Habilitada(configuracion, "Tableros", alias),
                Playground = PlaygroundAcceso.Habilitado(configuracion, alias),
                Implementaciones = await ImplementacionesAcceso.PuedeAsync(ctx, sistema),
                Docs = DocsAcceso.Habilitado(alias),
                // Consumo de clientes: solo si la API de administración está configurada y el
                // usuario puede verlo.
                ConsumoIa = anthropic.Configurada && ConsumoClientesMinimalController.Puede(ctx.User),
                IaEmpresa = await IaEmpresaMinimalController.PuedeAsync(ctx, configuracion, sistema, ia),
                WhatsAppIAEquipo = MinimalControllers.WhatsAppIA.WhatsAppIAMinimalController.EsEquipo(ctx.User),
                // Solo si no está apagada temporalmente la funcionalidad.
                ConfiguracionServidor = !ConfiguracionViva.Apagada && ConfiguracionServidorService.Puede(ctx.User)
            });
        })
            .WithTags("Funciones");

        // Marca de la empresa para el frontend. Lectura SIEMPRE
        // del appsettings de la instancia — NUNCA del body de un cliente: un tenant no puede elegir
        // la marca que recibe su navegador. Solo un color "#RRGGBB" válido pasa como "Color".
        app.MapGet("empresa/marca", [Authorize(AuthenticationSchemes = JwtAuthenticationDefaults.Scheme)] (HttpContext ctx, IConfiguration configuracion) =>
        {
            // A null alias interpolates as an empty segment, producing keys like
            // "Settings:Empresas::ColorMarca".
            var alias = ctx.User.GetAlias()?.Trim().ToLowerInvariant();
            var color = (configuracion[$"Settings:Empresas:{alias}:ColorMarca"] ?? "").Trim();
            // Only an exact "#" plus six hex digits counts as valid; an empty or missing setting
            // fails the check.
            var colorValido = Regex.IsMatch(color, @"^#[0-9a-fA-F]{6}$");
            // El nombre de instancia lleva un prefijo de prueba ("Demo · SabioAPI..."): se
            // recorta antes de mostrarlo.
            var nombre = (configuracion[$"Settings:Empresas:{alias}:Nombre"] ?? "").Trim();
            const string prefijoDemo = "Demo · ";
            // The match is ordinal and case-sensitive, and only one leading prefix is removed.
            if (nombre.StartsWith(prefijoDemo, StringComparison.Ordinal)) nombre = nombre[prefijoDemo.Length..];
            // The name is returned only when the colour is also valid, so a bad or missing colour
            // hides the name too. For example, with ColorMarca "#1a2b3c" and Nombre "Demo · Acme",
            // the response is Color "#1A2B3C" and Nombre "Acme".
            return Results.Ok(new MarcaEmpresaDTO { Success = true, Color = colorValido ? color.ToUpperInvariant() : null, Nombre = colorValido && nombre.Length > 0 ? nombre : null });
        })
            .WithTags("Funciones");
    }
}
