using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioDbContext;

namespace SabioAPI.Services.Comprobantes;

/// <summary>
/// Centraliza la regla de negocio de los comprobantes emitidos con CAEA (CAEA VENTA).
/// CAEA: código de autorización electrónico anticipado — en WSFEv1 (la misma API de
/// facturación electrónica) hay dos modos de emisión: CAE o CAEA (contingencia, si ARCA no
/// responde). Un CAEA cubre medio mes, con dos subperíodos: 1-15 y 16-fin de mes. Se piden a
/// ARCA por quincena desde la Consulta de CAEA del escritorio.
/// </summary>
public static class CaeaVentaHelper
{
    // Cultura fija para los textos al operador.
    private static readonly System.Globalization.CultureInfo CulturaAr = System.Globalization.CultureInfo.GetCultureInfo("es-AR");

    /// <summary>Período (YYYYMM) y quincena (1 o 2) de una fecha.</summary>
    public static (int Periodo, short Quincena) PeriodoDe(DateTime fecha)
        => (fecha.Year * 100 + fecha.Month, (short)(fecha.Day < 16 ? 1 : 2));

    /// <summary>Datos del CAEA vigente de una quincena: con qué CAEA hay que grabar.</summary>
    /// <param name="Aviso">Si la quincena ya tiene comprobantes informados a ARCA, este
    /// comprobante queda pendiente de informar: la grabación sigue, pero el aviso le dice al
    /// operador qué hacer desde la Consulta de CAEA.</param>
    public sealed record CaeaVigente(int Periodo, short Quincena, string Caea, DateTime Desde, DateTime Hasta, string? Aviso);

    /// <summary>
    /// Busca el CAEA de la quincena a la que pertenece la fecha. Si no hay uno cargado
    /// vigente, devuelve un mensaje explicativo en vez del dato.
    /// </summary>
    public static async Task<(CaeaVigente Caea, string? Error)> BuscarVigenteAsync(SabioDbContext.SabioDbContext db, DateTime fecha, CancellationToken ct = default)
    {
        // Days 1 to 15 fall in fortnight 1 and days 16 to the end in fortnight 2; for 20/03/2025,
        // periodo is 202503 and quincena 2.
        var (periodo, quincena) = PeriodoDe(fecha);
        var textoQuincena = TextoQuincena(fecha, quincena);

        var car = await db.Caea.AsNoTracking()
            .Where(c => c.Periodo == periodo && c.Orden == quincena)
            .Select(c => new { c.Caea, c.Fecdesde, c.Fechasta })
            .FirstOrDefaultAsync(ct);

        if (car is null)
        {
            // The CAEA slot of this tuple is null whenever Error is set; callers must check Error
            // or the record before using it.
            return (null!, $"No hay CAEA pedido a ARCA para la {textoQuincena} (período {periodo}, quincena {quincena}), que es la de la fecha "
                         + $"del comprobante ({fecha:dd/MM/yyyy}). Pedilo desde Consulta de CAEA en el escritorio y volvé a grabar.");
        }

        // A code that is null or only whitespace is treated as missing rather than stamped on the
        // invoice.
        var codigo = (car.Caea ?? string.Empty).Trim();
        if (codigo.Length == 0)
        {
            return (null!, $"El CAEA de la {textoQuincena} (período {periodo}, quincena {quincena}) está cargado sin código. "
                         + "Volvé a consultarlo a ARCA desde Consulta de CAEA en el escritorio y grabá de nuevo.");
        }

        // Integridad: la fecha del comprobante tiene que caer dentro de la vigencia del CAEA.
        var dia = fecha.Date;
        // A missing start or end date counts as out of range, which guarantees the .Value reads at
        // the return below never see null.
        if (car.Fecdesde is null || car.Fechasta is null || dia < car.Fecdesde.Value.Date || dia > car.Fechasta.Value.Date)
        {
            return (null!, $"La fecha del comprobante ({fecha:dd/MM/yyyy}) no está dentro de la vigencia del CAEA {codigo} "
                         + $"({car.Fecdesde:dd/MM/yyyy} al {car.Fechasta:dd/MM/yyyy}). Corregí la fecha o revisá el CAEA en Consulta de CAEA.");
        }

        // Si ya hay comprobantes de la quincena informados a ARCA, este queda pendiente de
        // informar. Sigue la grabación, pero que el operador sepa que tiene que informar.
        var hayinformados = await db.Caea_X_Movcontables.AsNoTracking()
            .AnyAsync(x => x.Periodo == periodo && x.Orden == quincena && x.Estado == 1, ct);
        // A non-null aviso does not block saving; callers get both the CAEA and the warning, with
        // Error still null.
        var aviso = hayinformados ? $"El CAEA {codigo} de la {textoQuincena} ya tiene comprobantes informados a ARCA. "
                                  + "Este queda pendiente de informar: acordate de informarlo desde Consulta de CAEA." : null;

        return (new CaeaVigente(periodo, quincena, codigo, car.Fecdesde.Value.Date, car.Fechasta.Value.Date, aviso), null);
    }

    /// <summary>
    /// Asigna un CAEA a un comprobante ya guardado y crea su fila en Caea_X_Movcontables.
    /// El código y la fecha de vencimiento salen de la vigencia del CAEA, no la elige el
    /// operador.
    /// </summary>
    /// <exception cref="InvalidOperationException">No hay CAEA vigente para la quincena de la fecha.</exception>
    public static async Task<CaeaVigente> AsignarAsync(SabioDbContext.SabioDbContext db, int asiento, DateTime fecha, CancellationToken ct = default)
    {
        var (car, error) = await BuscarVigenteAsync(db, fecha, ct);
        // BuscarVigenteAsync returns a null CAEA exactly when it returns an error, so error is the
        // operator message here.
        if (car is null)
        {
            throw new InvalidOperationException(error);
        }

        var cab = await db.Movcontables.FirstOrDefaultAsync(m => m.Asient == asiento, ct)
            ?? throw new InvalidOperationException($"No se encontró el comprobante (asiento {asiento}) para asignarle el CAEA.");

        // The CAEA code and its end date stand in for the CAE fields, so the invoice's expiry is
        // always the end of the fortnight, never the invoice date.
        cab.Nrocae = car.Caea;
        cab.Feccae = car.Hasta;
        // Only a null Cae_Id is set to 0; an existing value is kept.
        cab.Cae_Id ??= 0;

        // Estado 0 marks the link as not yet reported; BuscarVigenteAsync treats Estado 1 as
        // reported when deciding on the warning.
        db.Caea_X_Movcontables.Add(new Caea_X_MovcontablesModel
        {
            Periodo = car.Periodo,
            Orden = car.Quincena,
            Asient = asiento,
            Estado = 0,
            Observ = null
        });

        // One SaveChangesAsync writes the stamped invoice and the link row together.
        await db.SaveChangesAsync(ct);
        return car;
    }

    /// <summary>
    /// Devuelve <paramref name="numero"/> al generador, sólo si fue el último asignado, para
    /// evitar un hueco en la secuencia. Si no se puede, sólo queda una advertencia en el log.
    /// </summary>
    public static async Task VolverNumeradorAsync(IPkSequenceService pkSequenceService, SabioDbContext.SabioDbContext db, string generador, int numero)
    {
        try
        {
            // The number is returned only when the sequence's next value is numero + 1, meaning no
            // later number was taken; resetting to numero - 1 lets the next call hand out numero
            // again. Example: numero 500, peek 501, set 499.
            if (await pkSequenceService.PeekByNameAsync(db, generador) == numero + 1)
            {
                await pkSequenceService.SetByNameAsync(db, generador, numero - 1);
            }
        }
        catch (Exception ex)
        {
            // Failure here never stops the caller: the saved invoice stays valid and only a gap in
            // the numbering may remain.
            MyLogger.logger.Warning(ex, "CAEA: no se pudo devolver el número {Numero} al generador {Generador}; puede quedar un salto en la numeración a informar.", numero, generador);
        }
    }

    private static string TextoQuincena(DateTime fecha, short quincena)
        => $"{quincena}.ª quincena de {CulturaAr.DateTimeFormat.GetMonthName(fecha.Month)} de {fecha.Year}";
}
