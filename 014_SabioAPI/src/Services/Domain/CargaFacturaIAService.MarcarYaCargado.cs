/*
 * Decides whether a document read as a remito can be loaded, and whether it already was. It parses
 * the REGLACOMPR parameter into origin->destination voucher rules and keeps the destinations whose
 * origin matches the read code or a code from CargaFacturaIAComprobantesIgnorados. It then picks
 * the first such destination, in rule order, that is a type 2 voucher on the COMPRAS table. With
 * none, the reading is flagged out of scope. Otherwise the reading is rewritten to that voucher,
 * and a non-voided entry with the same voucher, account and number prefix sets YaCargado.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.Services.Domain;

public sealed partial class CargaFacturaIAService : ServiceErrorBase, ICargaFacturaIAService
{
    public async Task MarcarYaCargadoAsync(CargaFacturaLecturaDTO lectura, SabioDbContext.SabioDbContext db, CancellationToken ct)
    {
        var reglaCompra = await db.Parametros.AsNoTracking().Where(p => p.Codigo == "REGLACOMPR").Select(p => p.Texto1).FirstOrDefaultAsync(ct).ConfigureAwait(false) ?? string.Empty;

        // Entries without exactly one "->" or with an empty side are dropped; both sides are
        // trimmed and uppercased, so "oco -> rco" becomes (OCO, RCO).
        var pares = reglaCompra.Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(r => r.Split("->", StringSplitOptions.TrimEntries))
            .Where(r => r.Length == 2 && r[0].Length > 0 && r[1].Length > 0)
            .Select(r => (Origen: r[0].ToUpperInvariant(), Destino: r[1].ToUpperInvariant()))
            .ToList();

        var codigosOc = await CargaFacturaIAComprobantesIgnorados(db, string.Empty, ct).ConfigureAwait(false);

        // The read code is compared as is, without uppercasing.
        var candidatos = pares.Where(r => r.Origen == lectura.CodigoComprobante || codigosOc.Contains(r.Origen)).Select(r => r.Destino).Distinct().ToList();

        var destinos = await db.Comprobantes.AsNoTracking()
            .Where(c => candidatos.Contains(c.Codigo) && c.Tipo == 2)
            .Select(c => new { c.Codigo, c.Tabla })
            .ToListAsync(ct).ConfigureAwait(false);
        // Candidate order breaks ties, so the earliest matching rule wins.
        var destino = candidatos.FirstOrDefault(cod => destinos.Any(d => d.Codigo == cod && string.Equals(d.Tabla, "COMPRAS", StringComparison.OrdinalIgnoreCase)));

        if (destino is null)
        {
            lectura.FueraDeAlcance = true;
            lectura.MotivoAlcance = "Es un remito, pero la empresa no tiene un remito de compra que reciba la orden de compra (REGLACOMPR, por ejemplo OCO->RCO): se carga a mano.";
            return;
        }

        lectura.CodigoComprobante = destino;
        lectura.TipoDetectado = "remito";
        // Example: PuntoVenta 3 and Numero 1234 give "0003-00001234" here and "000300001234"
        // below.
        lectura.NroComprobanteManual = $"{lectura.PuntoVenta:0000}-{lectura.Numero:00000000}";
        lectura.NrocomNormalizado = $"{lectura.PuntoVenta:0000}{lectura.Numero:00000000}";

        // Without a number or supplier account the lookup is skipped and YaCargado is left
        // unchanged.
        if (lectura.Numero <= 0 || lectura.CuentaProveedor <= 0)
            return;

        // Busca el asiento de un cargue completo anterior. El numero es el nrocom con el
        // que se guardo la compra, o un sufijo "-nn" cuando hubo remitos parciales.
        var prefijo = lectura.NrocomNormalizado!;
        var asiento = await db.Movnocontables.AsNoTracking()
            .Where(m => m.Compro == destino && m.Ctacte == lectura.CuentaProveedor
                && m.Fecanu == null && m.Nrocom != null && m.Nrocom.StartsWith(prefijo))
            .Select(m => m.Numint)
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);

        // No match yields the default 0, so only a positive entry number counts.
        if (asiento > 0)
        {
            lectura.YaCargado = true;
            lectura.AsientoExistente = asiento;
        }
    }
}
