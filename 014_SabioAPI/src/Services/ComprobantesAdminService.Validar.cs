/*
 * Runs a set of consistency checks on one voucher (comprobante) definition and returns the
 * findings, each with a level, a title, a message and a scope. The tenant database is chosen by
 * the alias taken from the JWT, and no database is opened when that alias is missing. The voucher
 * row is loaded once. Each later check reads its fields and runs its own no-tracking query against
 * related tables: types, print styles, account types, use cases, linked talonarios, CAE settings
 * and the autoasiento templates with their chart of accounts. Findings from ValidarCompor are
 * appended last, and the whole list is sorted before it is returned.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Configuration;
using SabioDbContext;

namespace SabioAPI.Services;

public sealed partial class ComprobantesAdminService : ServiceErrorBase, IComprobantesAdminService
{
    /// <inheritdoc />
    public async Task<List<ComprobanteValidacionDTO>> ValidarAsync(
        string? codigo,
        CancellationToken cancellationToken = default)
    {
        // A null code becomes an empty string, so the later trimming, uppercasing and queries
        // never see null.
        var codigoTrim = (codigo ?? "").Trim();
        var resultados = new List<ComprobanteValidacionDTO>();

        // Alias siempre desde el JWT (aislación multi-tenant).
        var alias = TryGetAliasFromJwt();
        if (string.IsNullOrEmpty(alias))
            return resultados;
        // Uppercasing happens only after the alias check. From here on the uppercased code is used
        // for the voucher lookup and for the Comproxtal and Autoasiento filters.
        codigoTrim = codigoTrim.ToUpperInvariant();

        await using var db = _sabioDbContextFactory.CreateDbContext(alias);
        // When no voucher matches the code, the empty list is returned, so the caller sees "not
        // found" and "no problems" the same way.
        var com = await db.Comprobantes.AsNoTracking().FirstOrDefaultAsync(c => c.Codigo == codigoTrim, cancellationToken);
        if (com is null)
            return resultados;

        if (string.IsNullOrWhiteSpace(com.Descri))
        {
            Anadir(resultados, ComprobanteValidacionNivel.Error, "Sin descripción", "El comprobante no tiene descripción; aparece vacío en listas y reportes.", "General");
        }

        // The enum-typed Tipo is cast to int so that it can be compared with the numeric key of
        // Tipocom.
        var tipoExiste = await db.Tipocom.AsNoTracking().AnyAsync(t => t.Numero == (int)com.Tipo, cancellationToken);
        if (!tipoExiste)
        {
            Anadir(resultados, ComprobanteValidacionNivel.Error, "Tipo de comprobante inexistente", $"El tipo {com.Tipo} no existe en TIPOCOM. Afecta el libro IVA y la factura electrónica.", "General");
        }

        // Contra is checked as stored, without trimming or uppercasing. This check is skipped
        // entirely when Contra is blank.
        if (!string.IsNullOrWhiteSpace(com.Contra))
        {
            var contraExiste = await db.Comprobantes.AsNoTracking()
                .AnyAsync(c => c.Codigo == com.Contra, cancellationToken);
            if (!contraExiste)
            {
                Anadir(resultados, ComprobanteValidacionNivel.Error, "Contracomprobante inexistente", $"El contracomprobante «{com.Contra}» no existe.", "General");
            }
        }

        // The property pattern skips both null and non-positive styles. For example, Estilo 0 or
        // null means no lookup, while 7 is looked up.
        if (com.Estilo is > 0)
        {
            var estiloOk = await db.Estiloimpresion.AsNoTracking()
                .AnyAsync(e => (int?)e.Numero == com.Estilo, cancellationToken);
            if (!estiloOk)
            {
                Anadir(resultados, ComprobanteValidacionNivel.Advertencia, "Estilo de impresión inexistente", $"El estilo {com.Estilo} no existe; la impresión usará el formato por defecto.", "General");
            }
        }

        // This is a lifted comparison: a null Tipcue makes the condition false, so only positive
        // values are looked up.
        if (com.Tipcue > 0)
        {
            var tipcueOk = await db.Tipocuenta.AsNoTracking()
                .AnyAsync(t => (int?)t.Numero == com.Tipcue, cancellationToken);
            if (!tipcueOk)
            {
                Anadir(resultados, ComprobanteValidacionNivel.Advertencia, "Tipo de cuenta inexistente", $"El tipo de cuenta {com.Tipcue} no existe; ninguna cuenta va a poder elegirse.", "General");
            }
        }

        // Any of the three stock flags triggers the check, and a null Cprstk counts as 0. The
        // message describes Detall 3 as «Sin detalle».
        if ((com.Afestk || com.Aferea == true || com.Cprstk.GetValueOrDefault() != 0) && com.Detall == 3)
        {
            Anadir(resultados, ComprobanteValidacionNivel.Error, "Afecta stock pero no lleva detalle", "El comprobante mueve stock y está configurado «Sin detalle»: no hay renglones de artículos que mover.", "General");
        }

        if (!com.Afesal && com.Forpag == 2)
        {
            Anadir(resultados, ComprobanteValidacionNivel.Advertencia, "Cuenta corriente sin afectar saldo", "La forma de pago es Cuenta corriente pero el comprobante no afecta el saldo de la cuenta.", "General");
        }

        // The check only fires when Descpr is explicitly true; a null Descpr is treated like
        // false.
        if (com.Descpr == true && com.Cprstk.GetValueOrDefault() != 0)
        {
            Anadir(resultados, ComprobanteValidacionNivel.Advertencia, "Compromete y descompromete a la vez", "Está marcado «Descompromete stock» y además compromete stock; revise cuál corresponde.", "General");
        }

        // The table name is matched without regard to case. Libiva 3 is the one value that passes
        // for non-accounting vouchers.
        if (string.Equals(com.Tabla, "MOVNOCONTABLES", StringComparison.OrdinalIgnoreCase) && com.Libiva != 3)
        {
            Anadir(resultados, ComprobanteValidacionNivel.Advertencia, "No contable con libro IVA", "Un comprobante no contable normalmente no debe liquidar en el libro IVA.", "General");
        }

        // Caso de uso del menú: sin el registro no se puede abrir el comprobante.
        var usecaseCodigo = UsecaseCodigoForTabla(com.Tabla, codigoTrim);
        var usecaseExiste = await db.Usecase.AsNoTracking()
            .AnyAsync(u => u.Codigo == usecaseCodigo, cancellationToken);
        if (!usecaseExiste)
        {
            Anadir(resultados, ComprobanteValidacionNivel.Error, "Sin caso de uso", $"No existe el caso de uso {usecaseCodigo}: el comprobante no se puede abrir desde el menú.", "General");
        }

        var talonariosVinculados = await db.Comproxtal.AsNoTracking()
            .Where(x => x.Compro == codigoTrim)
            .ToListAsync(cancellationToken);

        // Only links that carry a non-blank Letra count as assigned talonarios. Links without a
        // letter are loaded but take part in no later check.
        var asignados = talonariosVinculados
            .Where(v => !string.IsNullOrWhiteSpace(v.Letra))
            .ToList();

        // This is an Error only when Tipnum is 2 and no assigned talonario exists. With one or
        // more assigned, the talonario checks below run instead.
        if (com.Tipnum == 2 && asignados.Count == 0)
        {
            Anadir(resultados, ComprobanteValidacionNivel.Error, "Numerador automático sin talonario", "El número se genera automáticamente pero no hay ningún talonario activo con letra.", "Talonarios");
        }

        if (asignados.Count > 0)
        {
            var numerosVinculados = asignados.Select(v => v.Talona).ToList();
            var talonariosExistentes = await db.Talonarios.AsNoTracking()
                .Where(t => numerosVinculados.Contains(t.Numero))
                .ToListAsync(cancellationToken);

            // Each linked number is looked for among the rows found. Duplicates are kept, so links
            // to 5, 7 and 7 where only 5 exists report "7, 7".
            var faltantes = numerosVinculados
                .Where(n => talonariosExistentes.All(t => t.Numero != n))
                .ToList();
            if (faltantes.Count > 0)
            {
                Anadir(resultados, ComprobanteValidacionNivel.Error, "Talonario vinculado inexistente", $"El comprobante apunta a talonario(s) que ya no existen: {string.Join(", ", faltantes)}.", "Talonarios");
            }

            var conCae = talonariosExistentes.Where(t => t.Concae == true).ToList();
            if (conCae.Count > 0)
            {
                // The certificate is only looked up when at least one existing linked talonario
                // has Concae true.
                var caeCert = await ObtenerCaeCertAsync(cancellationToken);
                if (!caeCert.Success || !caeCert.TieneCertificado)
                {
                    Anadir(resultados, ComprobanteValidacionNivel.Error, "Factura electrónica sin certificado", $"{conCae.Count} talonario(s) piden CAE pero no hay certificado AFIP cargado.", "Talonarios");
                }
                else if (caeCert.Vencimiento is { } venc && venc.Date <= DateTime.Today)
                {
                    Anadir(resultados, ComprobanteValidacionNivel.Error, "Certificado AFIP vencido", $"El certificado venció el {venc:dd/MM/yyyy}.", "Talonarios");
                }
                else if (caeCert.Vencimiento is { } venc2 && venc2.Date <= DateTime.Today.AddDays(30))
                {
                    Anadir(resultados, ComprobanteValidacionNivel.Advertencia, "Certificado AFIP por vencer", $"El certificado vence el {venc2:dd/MM/yyyy}.", "Talonarios");
                }

                // Bocas are de-duplicated, so two CAE talonarios on the same boca are checked and
                // reported once.
                var bocas = conCae.Select(t => t.Boca).Distinct().ToList();
                IReadOnlyDictionary<short, string> tiposCae = await CargarTiposCaePorBocaAsync(db, bocas, cancellationToken);
                var sinTipo = bocas.Where(b => !TieneTipoCaeConfigurado(tiposCae, b)).ToList();
                if (sinTipo.Count > 0)
                {
                    Anadir(resultados, ComprobanteValidacionNivel.Error, "Punto de venta sin tipo de CAE", $"Falta el parámetro GENCAE de la(s) boca(s) {string.Join(", ", sinTipo)}.", "Talonarios");
                }
            }

            // Letters are grouped after uppercasing, so "a" and "A" count as the same letter. The
            // repeated letter is reported in uppercase.
            var letrasRepetidas = asignados
                .GroupBy(v => (v.Letra ?? "").ToUpperInvariant())
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToList();
            if (letrasRepetidas.Count > 0)
            {
                Anadir(resultados, ComprobanteValidacionNivel.Advertencia, "Letra repetida", $"Hay más de un talonario activo con la letra {string.Join(", ", letrasRepetidas)}.", "Talonarios");
            }
        }

        if (string.Equals(com.Tabla, "MOVCONTABLES", StringComparison.OrdinalIgnoreCase))
        {
            var autoasientos = await db.Autoasiento.AsNoTracking()
                .Where(a => a.Compro == codigoTrim)
                .ToListAsync(cancellationToken);
            if (autoasientos.Count == 0)
            {
                Anadir(resultados, ComprobanteValidacionNivel.Advertencia, "Sin autoasiento", "Es un comprobante contable y no tiene plantilla de autoasiento definida.", "Autoasiento");
            }
            else
            {
                // Templates are checked separately for each business unit, so one unit's lines
                // never balance another's.
                foreach (var porUnidad in autoasientos.GroupBy(l => l.Unineg))
                {
                    // Every line whose Tipo is not "H" in any case, including a null Tipo, counts
                    // as debe. A unit with two "D" lines and no "H" line reports 2 and 0.
                    var debe = porUnidad.Count(l => !string.Equals(l.Tipo, "H", StringComparison.OrdinalIgnoreCase));
                    var haber = porUnidad.Count(l => string.Equals(l.Tipo, "H", StringComparison.OrdinalIgnoreCase));
                    if (debe == 0 || haber == 0)
                    {
                        Anadir(resultados, ComprobanteValidacionNivel.Error, $"Autoasiento desbalanceado (U.N. {porUnidad.Key})", $"La plantilla tiene {debe} línea(s) al debe y {haber} al haber: el asiento no cierra.", "Autoasiento");
                    }

                    var cuentasPlantilla = porUnidad.Select(l => l.Cuenta).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().ToList();
                    // This runs one query per business unit. Blank accounts were dropped and
                    // duplicates removed before the query.
                    var cuentasExistentes = await db.Plancuentas.AsNoTracking()
                        .Where(p => p.Unineg == porUnidad.Key && cuentasPlantilla.Contains(p.Cuenta))
                        .Select(p => p.Cuenta)
                        .ToListAsync(cancellationToken);
                    // Except compares without regard to case, so an account stored as "1.1.01a"
                    // satisfies a template line written "1.1.01A".
                    var cuentasFaltantes = cuentasPlantilla.Except(cuentasExistentes, StringComparer.OrdinalIgnoreCase).ToList();
                    if (cuentasFaltantes.Count > 0)
                    {
                        Anadir(resultados, ComprobanteValidacionNivel.Error, $"Cuentas inexistentes (U.N. {porUnidad.Key})", $"El autoasiento apunta a cuentas que no están en el plan: {string.Join(", ", cuentasFaltantes)}.", "Autoasiento");
                    }
                }
            }
        }

        // These items are added directly, not through Anadir, and are included in the sort below
        // like all the others.
        foreach (var item in ValidarCompor(com.Compor))
        {
            resultados.Add(item);
        }

        // Nivel is sorted descending by its underlying value, then Ambito alphabetically ignoring
        // case. The sort is stable, so findings with the same level and scope keep the order in
        // which they were added.
        return resultados
            .OrderByDescending(x => x.Nivel)
            .ThenBy(x => x.Ambito, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
