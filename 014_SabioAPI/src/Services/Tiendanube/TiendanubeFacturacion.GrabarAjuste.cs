/*
 * Records in the ERP an adjustment voucher for an order that has already been invoiced. It first
 * resolves the voucher configuration and the talonario, numbers the lines and derives an
 * idempotency key. It then builds the sale request. Except for the "factura" type, it spreads the
 * computed total across the order's open balances. It saves the voucher, retrying once without
 * applications if the ERP rejects it with nothing recorded. On success it appends the adjustment
 * to the order record and persists it through _pedidos; otherwise it returns a message to show.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;

namespace SabioAPI.Services.Tiendanube;

public sealed partial class TiendanubeFacturacion
{
    /// <summary>
    /// Graba en el ERP el comprobante de ajuste de un pedido ya facturado, lo aplica a los saldos abiertos
    /// del pedido y lo agrega al registro. Devuelve el ajuste grabado o el error para mostrar.
    /// </summary>
    private async Task<(TiendanubeAjusteErp? Ajuste, string? Error)> GrabarAjusteAsync(string alias, SabioDbContext.SabioDbContext db,
        TiendanubePedidoErp registro, MovcontablesModel factura, string comprobante, string tipo, string motivo,
        List<GrabarVenComLineaDTO> lineas, long pedidoId, CancellationToken ct)
    {
        ComprobanteConfigDTO config = await _config.GetConfigComprobanteContableAsync(alias, comprobante);
        (short talonario, string talonarioLetra, string? resultado) = await TalonarioAsync(db, comprobante, config, factura.Ctacte, ct);

        // A non-null result means no usable talonario was found; that text is returned as the
        // error and nothing is sent.
        if (resultado != null)
        {
            return (null, resultado);
        }

        // Numbers the caller's line DTOs 1, 2, 3… in list order, overwriting any existing Orden.
        for (int i = 0; i < lineas.Count; i++)
        {
            lineas[i].Orden = (short)(i + 1);
        }

        // With no matching non-accounting movement this yields 0, and the header then falls back
        // to seller 1.
        short vendedor = await db.Movnocontables.AsNoTracking().Where(m => m.Numint == registro.Numint).Select(m => m.Vended).FirstOrDefaultAsync(ct);

        // La clave identifica el intento: la arman los detalles, con el precio y la cantidad, y la
        // cantidad de ajustes que ya tiene el pedido.
        string encabezado = string.Join('|', lineas.Select(l => FormattableString.Invariant($"{l.Codart}:{l.Cantid}:{l.Preuni}")));
        // Keeps the first 16 hex characters (64 bits) of the SHA-256. Because the existing
        // adjustment count is hashed in, repeating the same lines before a save reuses the key,
        // while the same lines after a recorded adjustment get a new one.
        string clave = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{encabezado}|{registro.Ajustes.Count}")))[..16];
        string idempotencia = $"tiendanube-ajuste-{pedidoId}-{clave}";

        GrabarVenComRequest request = new()
        {
            CodigoComprobante = comprobante,
            IdempotencyKey = idempotencia,
            Cabecera = new GrabarVenComCabeceraDTO
            {
                Cuenta = factura.Ctacte,
                Fecha = DateTime.Today,
                Moneda = 1,
                Tasa = decimal.One,
                Lispre = factura.Lispre > 0 ? factura.Lispre : (short)1,
                Vendedor = vendedor > 0 ? vendedor : (short)1,
                Deposito = config.DepositoXDef > 0 ? (short)config.DepositoXDef : (short)1,
                DepositoAsiento = config.DepositoXDef > 0
                    ? (short)config.DepositoXDef
                    : await db.Asientos.AsNoTracking().Where(a => a.Numero == registro.FacturaAsiento).Select(a => a.Deposi).FirstOrDefaultAsync(ct),
                Forpag = 2,
                Obsolmedorn = $"Pedido de Tiendanube #{registro.Numero}: {motivo} después de facturar ({registro.Factura})",
                Talonario = talonario,
                TalonarioLetra = talonarioLetra,
                Pordes = tipo == "reembolso" ? decimal.Zero : factura.Pordes.GetValueOrDefault(),
                Strdes = tipo == "reembolso" ? null : factura.Strdes,
                NombreConsumidorFinal = string.IsNullOrWhiteSpace(factura.Titula) ? null : factura.Titula.Trim()
            },
            Lineas = lineas
        };

        // Salvo en una factura, el total del ajuste se reparte entre los saldos abiertos: primero la
        // factura del pedido si no está cobrada y después las facturas de ajuste, en ese orden.
        Dictionary<int, decimal> aplicaciones = [];
        // A "factura" adjustment gets no total, so no applications are made and it is recorded
        // with Aplicado 0.
        decimal? total = tipo != "factura" ? await _ventas.CalcularTotalVentaAsync(request) : null;
        if (total.HasValue)
        {
            List<TiendanubeAjusteErp> notas = registro.Ajustes.Where(a => a.Tipo != "factura").ToList();

            // Sums what earlier non-invoice adjustments already applied to the given entry, using
            // their AplicadoA maps.
            decimal Aplicado(int asiento) => notas.Sum(n => n.AplicadoA != null && n.AplicadoA.TryGetValue(asiento, out decimal monto) ? monto : decimal.Zero);

            List<(int Asiento, decimal Saldo)> abiertas = [];
            if (!Cobrada(registro))
            {
                // The order's invoice is open only while it is not collected; its balance is its
                // total minus prior applications.
                abiertas.Add((registro.FacturaAsiento, factura.Total - Aplicado(registro.FacturaAsiento)));
            }
            abiertas.AddRange(registro.Ajustes.Where(a => a.Tipo == "factura").Select(a => (a.Asiento, a.Importe - Aplicado(a.Asiento))));

            decimal resta = total.Value;
            // Example: total 150, invoice balance 100, invoice-type adjustment balance 80 → 100
            // then 50 applied, leaving 0. Balances below 0.01 are skipped, and any remainder stays
            // unapplied.
            foreach ((int Asiento, decimal Saldo) abierta in abiertas.Where(d => d.Saldo >= 0.01m))
            {
                // Rounded to cents so the stored amounts match what the ERP receives.
                decimal aplicar = Math.Round(Math.Min(resta, abierta.Saldo), 2);
                if (aplicar < 0.01m)
                {
                    break;
                }
                aplicaciones[abierta.Asiento] = aplicar;
                resta -= aplicar;
            }

            if (aplicaciones.Count > 0)
            {
                request.Aplicaciones = aplicaciones.Select(a => new VenComAplicacionDTO { AsientoDestino = a.Key, Monto = a.Value }).ToList();
            }
        }

        // Total actually applied; it is stored as Aplicado on the new adjustment.
        decimal aCuenta = aplicaciones.Values.Sum();

        GrabarVenComResponse response = await _ventas.GrabarComprobanteVentaAsync(request);
        // Retries only when applications were sent and the response rules out an authorized CAE or
        // an uncertain outcome.
        if (!((ResponseModelDTO)response).Success && aCuenta > decimal.Zero && !response.CaeAutorizadoSinGrabar && !response.ResultadoIncierto)
        {
            // Si el ERP rechazó la aplicación sin dejar nada grabado, se reintenta como comprobante a
            // cuenta, sin aplicaciones y con otra clave.
            aCuenta = decimal.Zero;
            aplicaciones.Clear();
            request.Aplicaciones = null;
            // A distinct key keeps the second attempt from being matched to the rejected one.
            request.IdempotencyKey += "-a-cuenta";
            response = await _ventas.GrabarComprobanteVentaAsync(request);
        }
        // A zero or negative entry number is treated as failure even if Success is set.
        if (!((ResponseModelDTO)response).Success || response.NumeroAsiento <= 0)
        {
            // Picks the CAE case first, then the uncertain outcome, then the ERP detail, the first
            // validation error, the first field error, or a generic text.
            string? error = response.CaeAutorizadoSinGrabar ? "ARCA autorizó el CAE pero el ajuste no se pudo grabar: no lo hagas a mano todavía, avisá a soporte." : response.ResultadoIncierto ? "Se cortó la conexión al grabar el ajuste y no se sabe si quedó: fijate en la consulta de comprobantes antes de repetir." : ((ResponseModelDTO)response).Error?.Detail ?? response.ErroresValidacion.FirstOrDefault() ?? response.ErroresCampos.FirstOrDefault()?.Mensaje ?? "El ERP no aceptó el ajuste.";
            return (null, error);
        }
        // AplicadoA holds the same dictionary that was sent, which is empty after the retry.
        TiendanubeAjusteErp ajuste = new()
        {
            Asiento = response.NumeroAsiento,
            Tipo = tipo,
            Motivo = motivo,
            Importe = response.Total,
            Aplicado = aCuenta,
            AplicadoA = aplicaciones,
            Fecha = DateTime.Now,
            Comprobante = $"{comprobante} {talonarioLetra} {TiendanubeVistaErp.Nrocom(response.Nrocom)}".Replace("  ", " ").Trim()
        };
        // Adding the adjustment raises Ajustes.Count, so the next attempt with the same lines gets
        // a different idempotency key.
        registro.Ajustes.Add(ajuste);
        await _pedidos.GuardarAsync(alias, registro, ct);
        return (ajuste, null);
    }
}
