// SaldosCtaCte.DeCuentaAsync, moved here from SaldosCtaCte.cs so the rest of the class builds: it reads tables no model or SQL shows (see the Compile Remove line).
using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services.Domain;

public static partial class SaldosCtaCte
{
    public static async Task<List<SaldoComprobanteCuenta>> DeCuentaAsync(SabioDbContext.SabioDbContext db, int cuenta, CancellationToken cancellationToken = default)
    {
        List<SaldoComprobanteCuenta> response = [];

        // Header rows of the account are those where Asient equals ctvas, ESTADO is not "N",
        // Coachi is 3 or 5, and Copaso is neither 33 nor 26.
        var comprobantes = await db.ATRAS_TR_ASIENTOS.AsNoTracking()
            .Where(A => A.ctacte == cuenta && A.Asient == A.ctvas && A.ESTADO !="N")
            .Where(A => ((A.Coachi == 3 && A.Copaso != 33 && A.Copaso != 26) || (A.Coachi == 5 && A.Copaso != 33 && A.Copaso != 26)))
            .Select(A => new
                {
                    A.Asient,
                    A.Total,
                    A.Forpag,
                    A.Fecha,
                    A.Fecven,
                    A.Signo
            })
            .ToListAsync(cancellationToken);

        List<AplicacionUnidadAtras> aplicaciones = await db.ATRAS_TR_ASIENTOS_rel.AsNoTracking()
            .Where(a => a.ctacte == cuenta)
            .Where(a => a.pagocpto == "P")
            .Select(a => new AplicacionUnidadAtras
            {
                Codigo = a.codigo,
                Tpaxfpc = a.Tpaxfpc,
                Asipag = a.asipag,
                Imporig = a.imporig,
                ImporigRecibido = a.ImporigRecibido,
                Signo = a.signo
            })
            .ToListAsync(cancellationToken);

        Dictionary<int, decimal> aplicadoAtras = SaldosAplicacion.AplicadoPorComprobanteAtras(aplicaciones);

        response = comprobantes
            .Select(m => {

                int registro = m.Asient;
                decimal saldoCarga = m.Total;
                short forpag = m.Forpag;
                DateTime fecha = m.Fecha;
                DateTime? fecven = m.Fecven;
                string signo = m.Signo;

                // When Forpag is 1, the whole Total counts as applied, so the balance comes out 0.
                // When there is no entry in aplicadoAtras, the applied amount reads as 0.
                decimal aplicado = m.Forpag == 1 ? saldoCarga : aplicadoAtras.GetValueOrDefault(m.Asient);

                // With nothing applied, the balance is the full Total. Otherwise only a positive
                // applied amount is used: Total 100 and applied 30 give 70, and Total -100 and
                // applied 30 give -70. Any other case gives null, for example a negative applied
                // amount.
                decimal? saldo = aplicado != 0
                    ? saldoCarga > 0 && aplicado > 0 ? saldoCarga - aplicado : saldoCarga < 0 && aplicado > 0 ? saldoCarga + aplicado : (decimal?)null
                    : saldoCarga;
                // A non-null balance that lies beyond Total, away from zero, falls back to Total.
                // A balance that crosses zero is kept: Total 100 and applied 150 give -50.
                saldo = saldo.HasValue && ((saldo.Value > saldoCarga && saldoCarga > 0)
                                          || (saldo.Value < saldoCarga && saldoCarga < 0))
                    ? saldoCarga
                    : saldo;

                // Total itself is not returned, only the resulting Saldo.
                return new SaldoComprobanteCuenta
                {
                    Asient = registro,
                    Fecha = fecha,
                    Fecven = fecven,
                    Forpag = forpag,
                    Signo = signo,
                    Saldo = saldo,
                };
            })
            .ToList();

        return response;
    }
}
