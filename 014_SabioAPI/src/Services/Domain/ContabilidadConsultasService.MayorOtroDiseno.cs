/*
 * Builds the ledger of one account between Fchas and Fhas and returns null when the account
 * doesn't exist. It refreshes the materialized view through the request, then reads the account
 * header joined with its currency and the CONTAGRUP grouping flag. Next it reads the account's
 * movements in the range, joined to their diary entries, and splits each amount into debit or
 * credit. It then carries a running balance down the rows, starting from the prior balance that
 * runSaldoAnterioreIvaBononificado derives from Ctasldos and Movimientos rows dated before Fchas.
 * The same helper supplies the reported SaldoAnterior and SaldoAnteriorPeriodos, so the first row
 * and the totals start from one figure.
 */
using Npgsql;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Contabilidad;
using SabioDbContext;
using System.Data;
using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services.Domain;

public partial class ContabilidadConsultasService : ServiceErrorBase, IContabilidadConsultasService
{
    /// <summary>
    /// Devuelve el libro mayor de una cuenta contable, con columna de período anterior e iváBonificado.
    /// Mapeado fiel a frmLibroMayor.cls del VB6.
    /// </summary>
    public async Task<MayorResponseDTO?> ObtenerMayorCuentaAsync(SabioDbContext.SabioDbContext db, MayorRequestDTO dto)
    {
        //ACTUALIZAR VISTA MATERIALIZADA FORMIDABLE : ctasldos

        // fhas por defecto a la fecha del día sin horas.

        if (dto.Fhas == null || dto.Fhas == default)
        {
            // DateTime.Today has no time part, so the movement query's upper bound m.Fecha <= Fhas
            // is midnight of the current day.
            dto.Fhas = DateTime.Today;
        }
            
        // ACTUALIZANDO LA VISTA MATERIALIZADA

        await dto.ActualizarVistaMat(db);

        //Control de fechas que llegan del frontend
        string fhasStr = dto.Fhas == default ? "" : dto.Fhas?.ToString("dd-MM-yyyy") ?? "";
        string fchasStr = dto.Fchas.ToString("dd-MM-yyyy") ?? "";

        string fchasInternaTexto = dto.Fchas.AddDays(-1).ToString("dd-MM-yyyy") ?? "";

        // === Datos de cabecera ===
        var cabeceraData = await (
            from c in Microsoft.EntityFrameworkCore
                .EntityFrameworkQueryableExtensions
                .AsNoTracking(db.Contaduria)
            where c.Cuenta == dto.Cuenta
            join mon in Microsoft.EntityFrameworkCore
                .EntityFrameworkQueryableExtensions
                .AsNoTracking(db.Monedas)
                on c.Moneda equals mon.Moneda into joinedMon
            from mon in joinedMon.DefaultIfEmpty()
            select new
            {
                c.Cuenta,
                c.Nombre,
                c.Tipodesaldo,
                c.Habilitado,
                c.CajaBanco,
                MonedaDesc = mon != null ? mon.Descrip : ""
            }
        ).FirstOrDefaultAsync();

        // An account number missing from Contaduria yields null rather than an empty ledger; the
        // left join to Monedas only blanks MonedaDesc when the currency is missing.
        if (cabeceraData == null) return null;

        // Fechas carries only the end date as dd-MM-yyyy, or an empty string when Fhas is default.
        var cabecera = new CabeceraDTO
        {
            Cuenta = cabeceraData.Cuenta,
            Nombre = cabeceraData.Nombre,
            Tipodesaldo = cabeceraData.Tipodesaldo,
            Habilitado = cabeceraData.Habilitado,
            MonedaDesc = cabeceraData.MonedaDesc,
            Fechas = fhasStr
        };

        // === Saldo anterior ===
        var saldoRaw = await db.Ctasldos
            .AsNoTracking()
            .Where(cs => cs.Cuenta == dto.Cuenta)
            .OrderByDescending(cs => cs.Fecha)
            .Select(cs => new { cs.Fecha, cs.Total })
            .FirstOrDefaultAsync();

        decimal saldoAnterior = saldoRaw?.Total ?? 0;

        // Leer parámetro CONTAGRUP (VARIADO)
        bool agruparCentroCostos = false;
        // CONTAGRUP turns grouping on only when Variado is "S" or "1"; a missing row or any other
        // value leaves it off. With grouping on, each row gets the account number as GrupoId and
        // the header name as GrupoNombre.
        var grupoParam = await db.Parametros
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.Codigo == "CONTAGRUP");
        if (grupoParam?.Variado == "S" || grupoParam?.Variado == "1")
            agruparCentroCostos = true;

        // === Movimientos contables ===
        var movimientos = await (
            from m in db.Movimientos
            where m.Fecha >= dto.Fchas && m.Fecha <= dto.Fhas && m.Cuenta == dto.Cuenta
            join d in db.Asientosdiario on m.Asiento equals d.NumAsiento into da
            from d in da.DefaultIfEmpty()
            orderby m.Asiento, m.Fecha, m.Movimiento
            select new
            {
                // The ordering by Asiento, Fecha and Movimiento is the order the running balance
                // is accumulated in. Leyenda joins Obsolmedorn and the diary text with a newline
                // only when both are non-empty. A Negativo movement puts Monto in Haber and leaves
                // Debe null, otherwise the reverse: Monto 150 with Negativo gives Haber 150, Debe
                // null.
                Movimientoid = m.Movimiento,
                m.Asiento,
                m.Fecha,
                Origen = d != null ? d.Origen : "",
                Numori = d != null ? d.Numori.ToString() : "",
                Leyenda = (m.Obsolmedorn ?? "") + ((m.Obsolmedorn ?? "") != "" && (!string.IsNullOrEmpty(d.Leyenda)) ? "\n" : "") + (!string.IsNullOrEmpty(d.Leyenda) ? d.Leyenda : ""),
                Haber = m.Negativo ? m.Monto : (decimal?)null,
                Debe = m.Negativo ? (decimal?)null : m.Monto,
                MCuenta = m.Cuenta
            }
        ).ToListAsync();

        // Columnas adicionales (PeriodoAnterior, IvaBonificado) se llenan después

        var movimientosDTO = movimientos.Select(m => new MayorMovimientoDTO
        {
            Movimientoid = m.Movimientoid,
            Asiento = m.Asiento,
            Fecha = m.Fecha.ToString("dd-MM-yyyy") ?? "",
            Origen = m.Origen,
            Numori = m.Numori,
            Leyenda = m.Leyenda,
            Haber = m.Haber,
            Debe = m.Debe,
            IvaBonificado = "",
            PeriodoAnterior = "",
            GrupoId = agruparCentroCostos ? m.MCuenta : (int?)null,
            GrupoNombre = agruparCentroCostos ? cabeceraData.Nombre : null
        }).ToList();

        // Calcular saldos y campo ivaBonificado igual que en PHP, con copia de fecha para evitar efectos colaterales
        var filas = Enumerable.Range(0, movimientosDTO.Count)
        .Select(i =>
        {
            // Each row's date is parsed back from its dd-MM-yyyy text and compared with the day
            // before Fchas: with Fchas on day 10, a row on day 9 is marked "Si" and one on day 10
            // "No".
            var mov = movimientosDTO[i];

            // convertir la fecha actual (string) a DateTime
            var fechaActual = DateTime.ParseExact(
                mov.Fecha,
                "dd-MM-yyyy",
                System.Globalization.CultureInfo.InvariantCulture
            );

            // construir la fecha de referencia: día anterior a Fchas a medianoche
            var fcompara = dto.Fchas.AddDays(-1).Date;

            // The row's own amount is Debe minus Haber with nulls as 0, so Debe 200 gives 200 and
            // Haber 150 gives -150; IvaBonificado is always empty.
            return new
            {
                Leyenda = mov.Leyenda?.Trim() ?? "",
                IvaBonificado = "",
                Saldo = (mov.Debe ?? 0) - (mov.Haber ?? 0),
                Fecha = fechaActual,
                PeriodoAnterior = fechaActual.Date <= fcompara  ? "Si" : "No",
                Mov = mov
            };
        })
        .ToList();

        // Calcular saldos acumulados según lógica PHP
        for (int i = 0; i < filas.Count; i++)
        {
            // The first row starts from the same prior balance that is reported for the start
            // date, not from the Ctasldos value read earlier.
            if (i == 0)
            {
                // Primer movimiento: sumar al saldoAnterior
                var previo = runSaldoAnterioreIvaBononificado(
                    db,
                    cabeceraData.CajaBanco,
                    cabeceraData.Cuenta,
                    dto.Fchas
                );
                // Cash/bank accounts start from the newest Ctasldos Total, other accounts from the
                // accumulated sum. Example: prior 1000, first row Haber 150 gives 850, a next row
                // Debe 200 gives 1050.
                filas[i].Mov.Saldo = (cabeceraData.CajaBanco ? previo.saldoAnterior : previo.sumSaldoAnterior)
                    + filas[i].Saldo;
            }
            else
            {
                // Siguientes movimientos
                if (filas[i].Mov.Asiento != filas[i-1].Mov.Asiento)
                {
                    // Nuevo asiento: arrastrar saldo del asiento anterior
                    filas[i].Mov.Saldo = filas[i-1].Mov.Saldo + filas[i].Saldo;
                }
                else
                {
                    // Mismo asiento: solo acumular el movimiento actual
                    filas[i].Mov.Saldo = filas[i-1].Mov.Saldo + filas[i].Saldo;
                }
            }

            // Mov refers to the element of movimientosDTO, so the Saldo written above and these
            // two fields land in the list that is returned.
            filas[i].Mov.PeriodoAnterior = filas[i].PeriodoAnterior;
            filas[i].Mov.IvaBonificado = filas[i].IvaBonificado;
        }

        // The reported prior balance uses the same choice as the first row, so SaldoAnterior plus
        // every row amount equals the last row's Saldo.
        saldoAnterior = cabeceraData.CajaBanco
            ? runSaldoAnterioreIvaBononificado(db, cabeceraData.CajaBanco, cabeceraData.Cuenta, dto.Fchas).saldoAnterior
            : runSaldoAnterioreIvaBononificado(db, cabeceraData.CajaBanco, cabeceraData.Cuenta, dto.Fchas).sumSaldoAnterior;

        int itemCount = movimientosDTO.Count();

        // With no movements in the range the final balance equals the prior balance.
        var saldoFinal = itemCount > 0 ? movimientosDTO.Last().Saldo : saldoAnterior;


        // SaldoAnteriorPeriodos is the accumulated sum only for cash/bank accounts and 0 for the
        // rest.
        var response = new MayorResponseDTO
        {
            Cabecera = cabecera,
            SaldoAnterior = saldoAnterior,
            SaldoFinal = saldoFinal,
            SaldoAnteriorPeriodos = cabeceraData.CajaBanco
                ? runSaldoAnterioreIvaBononificado(db, cabeceraData.CajaBanco, cabeceraData.Cuenta, dto.Fchas).sumSaldoAnterior
                : 0,
            Movimientos = movimientosDTO,
            AgruparCentroCostos = agruparCentroCostos,
        };

        return response;
    }

    // Busca el saldo de las cuentas de tipo caja / banco
        
    private (decimal saldoAnterior, decimal sumSaldoAnterior) runSaldoAnterioreIvaBononificado(SabioDbContext.SabioDbContext db, bool cajaBanco, int numCta, DateTime? fDesde = null)
    {
        decimal saldoAnterior = 0;

        decimal sumSaldoAnterior = 0;

        bool corrida = false;
        // A missing start date falls back to a fixed date, but that value is only used when fDesde
        // stays non-null.
        DateTime fDesdeFormatted = fDesde?.Date ?? new DateTime(2004, 1, 1);
        // A default date is treated like no date, which drops the date filters below and takes
        // every row of the account.
        if (fDesde == null || fDesde == default)
            fDesde = null;

        // Sums raw Monto of the account's movements before the start date with Nummes up to 12, or
        // of all its movements without a date; 0 when there are none.
        var saldoNumCta = db.Movimientos
            .AsNoTracking()
            .Where(m => m.Cuenta == numCta &&
                    (fDesde == null || (m.Fecha < fDesdeFormatted && m.Nummes <= 12)))
            .Select(m => (decimal?)m.Monto)
            .Sum() ?? 0m;

        // Balance rows before the start date, newest first, so the first loop pass reads the most
        // recent one.
        var cbsCtasdos = db.Ctasldos
            .AsNoTracking()
            .Where(t => t.Cuenta == numCta &&
                        (fDesde == null || t.Fecha < fDesdeFormatted))
            .OrderByDescending(t => t.Fecha)
            .Select(t => new { t.Ano, t.Fecha, t.Total, t.Anterior,t.IvaBonificado, t.AnteriorIvaBonificado })
            .ToList();

        int totRecs = cbsCtasdos.Count;

        // Without balance rows both results equal the movement sum.
        if (totRecs <= 0)
        {
        var saldoFinal = saldoNumCta;
            return (saldoNumCta, saldoFinal);
        }

        for (int i = 0; i < totRecs; i++)
        {
            var ctasdos = cbsCtasdos[i];

            if (corrida == false)
            {
                // Only the newest row sets saldoAnterior; sumSaldoAnterior starts as its Anterior
                // plus Total.
                saldoAnterior = ctasdos.Total;

                sumSaldoAnterior = ctasdos.Anterior + ctasdos.Total;

                corrida = true;
            }
            else
            {
                // Non-cash accounts without a date, or with a negative movement sum, keep adding
                // Total plus Anterior: rows (300, 700) then (100, 50) give 1000 then 1150.
                // Otherwise any second or later row replaces the sum with the movement sum; a
                // single row keeps Anterior plus Total.
                if ((fDesde == null || saldoNumCta < 0) && cajaBanco == false)
                {
                    sumSaldoAnterior += ctasdos.Total + ctasdos.Anterior;
                }
                else
                {
                    sumSaldoAnterior = saldoNumCta;
                }
            }

        }

        return (saldoAnterior, sumSaldoAnterior);
    }
}
