/*
 * Decides, for a comprobante code, whether to print after saving, whether to ask first, and how
 * many repetitions, by combining the comprobante's Tipnum and Estilo with its talonario's
 * settings. ResolverPorNrocomAsync derives the talonario from a number string and then delegates
 * to ResolverAsync. Both methods return null when the lookup fails or throws, and log the
 * exception as a warning.
 */
using SabioAPI.Services.Domain;
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioDbContext;

namespace SabioAPI.Services.Comprobantes;

public static class ImpresionTrasGrabarHelper
{
    private const short TipnumGenerado = 2;

    public static async Task<(bool Imprime, bool Preguntar, int Repeticiones)?> ResolverAsync(
        SabioDbContext.SabioDbContext db,
        string codigoComprobante,
        int talonario)
    {
        try
        {
            var compro = await db.Comprobantes.AsNoTracking()
                .Where(c => c.Codigo == codigoComprobante)
                .Select(c => new { c.Tipnum, c.Estilo })
                .FirstOrDefaultAsync();
            if (compro == null)
            {
                return null;
            }

            // A talonario of zero or less skips the query, so Imprim and Pregun count as false and
            // the repetition count as 0.
            var tal = talonario > 0
                ? await db.Talonarios.AsNoTracking()
                    .Where(t => t.Numero == talonario)
                    .Select(t => new { t.Imprim, t.Pregun, t.Estilo, t.Nrorep })
                    .FirstOrDefaultAsync()
                : null;

            var generadoAutomatico = compro.Tipnum == TipnumGenerado;

            short estiloEfectivo = compro.Estilo.GetValueOrDefault();
            // Example: Tipnum is not 2 and Estilo is null, so the value is 0 and the talonario's
            // Estilo is used; if that is 5, forzarImprimir is true below.
            if (generadoAutomatico || estiloEfectivo == -1 || estiloEfectivo == 0)
            {
                estiloEfectivo = tal?.Estilo ?? 0;
            }

            // Automatically numbered comprobantes never force printing; they follow only the
            // talonario flags.
            var forzarImprimir = !generadoAutomatico && estiloEfectivo != 0;

            var imprim = tal?.Imprim == true || forzarImprimir;
            var pregun = tal?.Pregun == true || forzarImprimir;
            return (imprim, pregun, tal?.Nrorep ?? 0);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex,
                "No se pudo resolver la impresión de {Compro} talonario {Tal}",
                codigoComprobante, talonario);
            return null;
        }
    }

    public static async Task<(bool Imprime, bool Preguntar, int Repeticiones)?> ResolverPorNrocomAsync(
        SabioDbContext.SabioDbContext db,
        string codigoComprobante,
        string? nrocom)
    {
        try
        {
            var texto = (nrocom ?? string.Empty).Trim();
            // The first four characters become pv, or 0 if the text is shorter or non-numeric, as
            // with "12ab".
            short pv = texto.Length >= 4 && short.TryParse(texto.Substring(0, 4), out var pvLeido)
                ? pvLeido
                : (short)0;
            // The thirteenth character is the letter, or empty if the text is shorter.
            var letra = texto.Length >= 13 ? texto.Substring(12, 1) : string.Empty;
            var talon = await ComprobanteLetraTalonarioHelper.ResolverTalonarioAsync(
                db, codigoComprobante, letra, pv, 0);
            // With no talonario found, 0 is passed and ResolverAsync skips the talonario query.
            return await ResolverAsync(db, codigoComprobante, talon?.Talonario ?? 0);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex,
                "No se pudo resolver la impresión de {Compro} {Nrocom}",
                codigoComprobante, nrocom);
            return null;
        }
    }
}
