/*
 * Private helpers of the liquidaciones service that open a settlement. They resolve and validate
 * its use case, resolve the voucher numbering point and build the tax preview text. Each helper
 * reads through the passed SabioDbContext without tracking and returns problems as an error value
 * instead of throwing. The LiquiCasoDeUso from the use-case lookup is the input the tax preview
 * needs, so that lookup must succeed first.
 */
using SabioAPI.Services.Domain;
using QuataTia.DTOs.Liquidaciones.Interfaces;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Afip;
using QuataTia.DTOs;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Liquidaciones;
using SabioDbContext;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace SabioAPI.Services.Liquidaciones;

public partial class LiquidacionesService : ServiceErrorBase, ILiquidacionesService
{
    // ── V2: Task → Read ────────────────────────────────────────────────

    /// <summary>
    /// Resuelve el caso de uso de liquidaciones (consignadas o no) y valida
    /// que efectivamente lo sea consultando USECASE.
    /// Devuelve (caso, error) — si error != null, la liquidación no puede abrirse.
    /// </summary>
    private async Task<(LiquiCasoDeUso? caso, ErrorModelDTO? error)> GetCasoDeUsoLiquidacionAsync(
        SabioDbContext.SabioDbContext db, string useCase, string? formEsperado)
    {
        var cod = ApiUseCaseAuthorization.NormalizeCodigoUseCase10(useCase);
        // A read-only query that projects only code, form and parameters. An unknown code yields
        // null and a not-found error.
        var row = await db.Usecase.AsNoTracking()
            .Where(u => u.Codigo == cod)
            .Select(u => new { u.Codigo, u.Formul, u.Parame })
            .FirstOrDefaultAsync();

        // No existe el caso de uso.
        if (row == null)
            return (null, ServiceErrorBase.CreateNotFoundError($"No existe el caso de uso {cod}."));

        // Debe ser una consig ("frmLiquiConsig") o una no consig ("frmLiquiNoConsig"),
        // y coincidir con el formulario esperado cuando se indica.
        string form = row.Formul?.Trim() ?? string.Empty;
        // Both checks use the trimmed form and ignore case. A null form becomes empty, matches
        // neither check and is rejected.
        bool esConsig = string.Equals(form, "frmLiquiConsig", StringComparison.OrdinalIgnoreCase);
        bool esNoConsig = string.Equals(form, "frmLiquiNoConsig", StringComparison.OrdinalIgnoreCase);
        // Example: form frmLiquiNoConsig with formEsperado frmLiquiConsig passes the first test
        // but fails the match, which gives the consignados wording.
        if ((!esConsig && !esNoConsig)
            || (formEsperado != null && !string.Equals(form, formEsperado, StringComparison.OrdinalIgnoreCase)))
        {
            // This comparison is ordinal and case-sensitive, so an expected form written in any
            // other casing produces the no-consignados wording.
            var tipo = formEsperado == null ? "" : formEsperado == "frmLiquiConsig" ? " de consignados" : " de no consignados";
            return (null, ServiceErrorBase.CreateParameterError(
                $"El caso de uso {cod} no es una liquidación{tipo}."));
        }

        // The code is trimmed, while Parame is passed on as read.
        return (LiquiCasoDeUso.Desde(row.Codigo.Trim(), form, row.Parame), null);
    }


    /// <summary>
    /// Returns either the configuration with its talonario and boca, or a null configuration with
    /// zeros and a message.
    /// </summary>
    private async Task<(ComprobanteConfigDTO? Config, short Talonario, short Boca, string? ErrNumeracion)> ResolverNumeracionPuntoVentaAsync(
        string alias, string compro, SabioDbContext.SabioDbContext db, bool exigeGenerado, bool conCae)
    {
        var config = await _sistemaConfigService.GetConfigComprobanteContableAsync(alias, compro);
        var tlo = await ComprobanteLetraTalonarioHelper.ResolverTalonarioAsync(db, compro, "A", 0, 0);

        if (config.EsGenerado)
        {
            if (tlo == null)
                return (null, 0, 0, $"No hay talonario correlativo definido para el comprobante {compro}");
            return (config, tlo.Value.Talonario, tlo.Value.Boca, null);
        }
        // exigeGenerado is checked before conCae, so when both are set a non-generated voucher
        // gets the correlative-talonario message.
        if (exigeGenerado)
            return (null, 0, 0, $"No hay talonario correlativo definido para el comprobante {compro}");
        if(conCae)
            return (null, 0, 0, $"Debe tener un talonario correlativo definido para el comprobantes electronico {compro}");

        // Otherwise a missing talonario is accepted and reported as talonario 0, boca 0.
        return (config, tlo?.Talonario ?? 0, tlo?.Boca ?? 0, null);
    }

    private async Task<(string Preview, string? ErrImpuestos)> ConstruirImpuestosPreviewAsync(
        LiquiCasoDeUso caso, SabioDbContext.SabioDbContext db)
    {
        // Posiciones de impuesto en PARAME: provinciales y municipales (1/2/3-based).
        var posiciones = caso.EsConsig
            ? new[] { (Numero: caso.ConPerIBr, Tipo: (short)2), (Numero: caso.ConPerIBr2, Tipo: (short)2), (Numero: caso.ConPerMun, Tipo: (short)3) }
            : new[] { (Numero: caso.ConPerIBr, Tipo: (short)2), (Numero: caso.ConPerMun, Tipo: (short)3) };
        // Zero marks an unused position. If every position is zero, the preview is empty, no error
        // is returned and no query runs.
        var numeros = posiciones.Where(p => p.Numero != 0).Select(p => p.Numero).ToList();
        if (numeros.Count == 0)
            return (string.Empty, null);

        // Traer los impuestos del caso (por número) y verificar nombre + tipo.
        var impuestos = await db.Impuestos.AsNoTracking()
            .Where(i => numeros.Contains(i.Numero))
            .Select(i => new { i.Numero, i.Nombre, i.Tipo })
            .ToListAsync();

        string preview = string.Empty;
        var errores = new List<string>();
        // Positions are walked in array order, so names appear in the preview in that order. A
        // number set in two positions is appended twice.
        foreach (var p in posiciones.Where(p => p.Numero != 0))
        {
            var pers = impuestos.FirstOrDefault(i => i.Numero == p.Numero);
            // The tax must exist, and its Tipo must equal the position type, 2 or 3. A null Tipo
            // fails. Example: position 5 of type 2 matching a type-2 tax named " Name " appends "
            // (Name)".
            if (pers != null && (int?)pers.Tipo == p.Tipo)
                preview += $" ({pers.Nombre?.Trim()})";
            else if (caso.EsConsig)
                errores.Add($"El impuesto {p.Numero} no existe o no es {(p.Tipo == 2 ? "provincial" : "municipal")}.");
            else
                errores.Add($"Debe configurar el impuesto {(p.Tipo == 2 ? "provincial" : "municipal")} a informar.");
        }
        // Consig cases put a prefix before the joined messages. Non-consig messages are joined on
        // their own.
        var errImpuestos = errores.Count == 0
            ? null
            : (caso.EsConsig ? "Debe configurar los impuestos a informar: " : "")
              + string.Join(" ", errores);
        // The preview keeps the names that did validate, even when an error is returned with it.
        return (preview, errImpuestos);
    }
}
