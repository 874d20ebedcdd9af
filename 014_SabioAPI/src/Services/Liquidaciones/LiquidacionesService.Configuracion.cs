/*
 * Builds the setup data for the sales settlement form from the use case resolved for the caller's
 * database alias. ObtenerConfiguracionAsync opens a context for that alias and loads the use case.
 * It then reads the business names, the current-account name and the PORIVA tax parameters, and
 * maps them with the use case flags into one DTO. The static helpers only read through the context
 * they are given. Errors come back as a DTO with Success false rather than as exceptions.
 */
using System.Collections.Concurrent;
using Comunes;
using Comunes.Interfaces;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Liquidaciones;
using QuataTia.DTOs.Reportes;
using SabioDbContext;
using System.Data;

namespace SabioAPI.Services.Liquidaciones;

public partial class LiquidacionesService : ServiceErrorBase, ILiquidacionesService
{
    /// <summary>
    /// Datos para abrir el formulario de liquidación de ventas: título, negocio y selectores.
    /// </summary>
    public async Task<LiquiConfiguracionDTO> ObtenerConfiguracionAsync(string useCase)
    {
        try
        {
            var alias = ObtenerAlias();
            // Without an alias no database can be chosen, so the call ends as unauthorized before
            // any query runs.
            if (string.IsNullOrEmpty(alias))
                return new LiquiConfiguracionDTO { Success = false, Error = CreateUnauthorizedError() };

            // The context is disposed when the method returns, so every query below must complete
            // inside this method.
            using var db = _sabioDbContextFactory.CreateDbContext(alias);

            var (caso, error) = await GetCasoDeUsoLiquidacionAsync(db, useCase, null);
            if (caso == null)
                return new LiquiConfiguracionDTO { Success = false, Error = error! };

            var nombreNegocio = await NombresNegociosAsync(db, caso);

            var nombreCtaCte = await db.Cuentas.AsNoTracking()
                .Where(c => c.Numint == caso.CtaCte)
                .Select(c => c.Nombre)
                .FirstOrDefaultAsync();

            // All PORIVA rows are read once and serve both the fixed-rate lookup and the Alicuotas
            // list.
            var impuestos = await db.Parametros.AsNoTracking()
                .Where(p => p.Codigo.StartsWith("PORIVA"))
                .OrderBy(p => p.Codigo)
                .Select(p => new { p.Codigo, p.Numer1 })
                .ToListAsync();

            // PorIva 0 means no fixed rate, so the value is null. Otherwise the code is padded to
            // four digits: PorIva 21 looks up PORIVA0021. A missing row or a null Numer1 gives 0,
            // not null.
            decimal? ivaFijo = caso.PorIva == 0
                ? null
                : impuestos.FirstOrDefault(a => a.Codigo == $"PORIVA{caso.PorIva:0000}")?.Numer1 ?? 0;

            var (impuesto, errorConfiguracion) = await ConstruirImpuestosPreviewAsync(caso, db);

            var hoy = DateTime.Today;
            // Consignment-only settings (IvaCero, PuedeExcluir, ConPerIBr2) are zeroed or ignored
            // when EsConsig is false. The default window runs from 30 days ago to
            // UltimoSabado(today), and delivery notes are searched from 60 days back.
            return new LiquiConfiguracionDTO
            {
                UseCase = caso.UseCase,
                Formulario = caso.Formulario,
                Titulo = Titulo(caso) + impuesto,
                NombresNegocios = nombreNegocio!,
                ConCae = caso.ConCae,
                IvaFijo = ivaFijo,
                Alicuotas = impuestos.Select(a => a.Numer1 ?? 0).Distinct().ToList(),
                IvaCero = caso.EsConsig ? caso.IvaCero : 0,
                Compro1 = caso.Compro1,
                Compro2 = caso.Compro2,
                Compro3 = string.Join(";", caso.Compro3),
                CtaCte = caso.CtaCte,
                NombreCtaCte = nombreCtaCte?.Trim() ?? string.Empty,
                Boca = caso.Boca,
                Letra = caso.Letra,
                ComisionDefault = caso.MinComisi,
                PuedeExcluir = caso.EsConsig && caso.PuedeExcluir,
                InformaPercepciones = caso.InformaPercepciones,
                InformaPercepIibb = caso.ConPerIBr != 0 || (caso.EsConsig && caso.ConPerIBr2 != 0),
                InformaPercepMunicipal = caso.ConPerMun != 0,
                ErrorConfiguracion = errorConfiguracion,
                Asiento = caso.Asiento,
                Desde = hoy.AddDays(-30),
                Hasta = UltimoSabado(hoy),
                RemitosDesde = hoy.AddDays(-60),
            };
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Liquidaciones: configuración del caso de uso {UseCase}", useCase);
            return new LiquiConfiguracionDTO
            {
                Success = false,
                Error = CreateGenericError("No se pudo leer la configuración de la liquidación.", ex),
            };
        }
    }
    /// <summary>
    /// Applies the same fixed-rate rule as a single-code query. It returns null when PorIva is 0,
    /// and 0 when no row matches, because FirstOrDefaultAsync yields the decimal default.
    /// </summary>
    private static async Task<decimal?> IvaFijoAsync(SabioDbContext.SabioDbContext db, LiquiCasoDeUso caso)
    {
        if (caso.PorIva == 0)
            return null;

        var codigo = $"PORIVA{caso.PorIva:0000}";
        return await db.Parametros.AsNoTracking()
            .Where(p => p.Codigo == codigo)
            .Select(p => p.Numer1 ?? 0)
            .FirstOrDefaultAsync();
    }
    private static async Task<string> NombresNegociosAsync(SabioDbContext.SabioDbContext db, LiquiCasoDeUso caso)
    {
        // Business numbers map to Modelo numbers offset by 10000, so negocio 5 reads row 10005.
        var rubros = caso.Negocios.Select(n => n + 10000).ToList();
        var nombres = await db.Modelo.AsNoTracking()
            .Where(m => rubros.Contains(m.Numero))
            .Select(m => new { m.Numero, m.Nombre })
            .ToListAsync();

        var porNumero = nombres
            .GroupBy(m => m.Numero)
            .ToDictionary(g => g.Key, g => g.First().Nombre?.Trim());

        // Names follow the order of caso.Negocios. Numbers without a Modelo row are skipped, a
        // repeated number repeats its name, and no businesses gives an empty string.
        return string.Join(", ", rubros.Where(porNumero.ContainsKey).Select(n => porNumero[n]));
    }
}
