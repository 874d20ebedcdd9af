/*
 * Issues the sales vouchers for a fortnight's billing. The lines are re-evaluated and only those
 * with a positive applicable quantity are kept. The customer, voucher letter and matching
 * talonario for the given boca are then resolved. The selected lines are split into blocks of at
 * most LimiteLineas, and each block is sent to GrabarComprobanteVentaAsync as its own voucher,
 * sharing one header. The first failed block stops the loop, and the numbers of the blocks already
 * issued go into the message.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.FacturacionQuincena;
using QuataTia.DTOs.Productos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SabioAPI.Services.Domain
{
    public partial class FacturacionQuincenaService : ServiceErrorBase, IFacturacionQuincenaService
    {
        private async Task<FacturacionQuincenaResultadoDTO> EmitirAsync(FacturacionQuincenaFacturarDTO pedido, string compro, short boca, ComprobanteConfigDTO config, List<Linea> todas, SabioDbContext.SabioDbContext db, short? libiva, int turno)
        {
            Evaluar(todas, false, null);                             // por si cambiaste algo y no re-evaluaste
            // The 0.0001 threshold drops rounding leftovers, so lines with zero, negative or
            // near-zero Aplicable never reach the voucher.
            var sel = todas.Where(l => l.Aplicable > 0.0001m).ToList();
            if (sel.Count == 0) return Bloqueado(todas, MotivoSinAplicar(todas));

            // The account and the header data below come from the first selected line only, so
            // every line is treated as belonging to that one account.
            int cuenta = sel[0].Cuenta;
            var cli = await db.Cuentas.AsNoTracking().Where(c => c.Numint == cuenta).Select(c => new { c.Nombre, c.Vended, c.Regiva }).FirstOrDefaultAsync();
            if (cli == null) return Resultado(todas, false, "No existe la cuenta del cliente.");
            var letra = (await ComprobanteLetraTalonarioHelper.ResolverLetraAsync(db, compro, config.Tipo, cuenta)).Trim();

            var t = await (from x in db.Talonarios.AsNoTracking()
                           join c in db.Comproxtal.AsNoTracking() on x.Numero equals c.Talona
                           where c.Compro == compro && x.Boca == boca select new { x.Numero, c.Letra }).ToListAsync();
            // Letters are compared trimmed and case-insensitively. If no talonario of this voucher
            // type in this boca has the resolved letter, nothing is emitted.
            var talonario = t.FirstOrDefault(z => SonLetraIgual(z.Letra, letra));
            if (talonario == null) return Resultado(todas, false, $"No hay talonario letra {letra} de {compro} en la boca {boca}.");

            // The Regiva table is only queried when Regiva is not 1 and libiva is not 3. When
            // disiva is true, every line goes out with IVA and perception rates of zero.
            var disiva = cli.Regiva == 1 || libiva == 3
                || await db.Regiva.AsNoTracking().Where(r => r.Numero == cli.Regiva).Select(r => r.Disiva).FirstOrDefaultAsync() == true;

            var primera = sel[0];                                                     // todas las líneas de una cuenta (cabecera única)
            string obsolmedorn = Truncar(string.Join(" / ", sel.Select(l => l.Comproasoc).Distinct()), 5000);
            string texto1 = Truncar($"Período {pedido.Desde:dd/MM/yyyy} a {pedido.Hasta:dd/MM/yyyy}", 250);
            // The line's cost centre is used only when CenCosGral is on and the value is non-zero;
            // otherwise 1.
            short cencos = config.CenCosGral && primera.Cencos != 0 ? primera.Cencos : (short)1;
            short vendedor = primera.Vendedor > 0 ? primera.Vendedor : cli.Vended;

            // With 25 lines and a limit of 10, the loop builds blocks of 10, 10 and 5, giving
            // three vouchers. A limit of zero or less puts all lines in one voucher.
            int limite = config.LimiteLineas <= 0 ? sel.Count : config.LimiteLineas;
            var fecha = (pedido.FechaFactura ?? DateTime.Today).Date;                 // sin hora

            var numeros = new List<string>();
            int asiento = 0;
            for (int i = 0; i < sel.Count; i += limite)
            {
                var bloque = sel.Skip(i).Take(limite).ToList();
                var req = new GrabarVenComRequest
                {
                    CodigoComprobante = compro,
                    Cabecera = new GrabarVenComCabeceraDTO
                    {
                        Cuenta = cuenta, Fecha = fecha, Fecven = fecha, Moneda = 1, Tasa = 1m,
                        Lispre = primera.Lispre <= 0 ? (short)1 : primera.Lispre,   // siempre un valor
                        Vendedor = vendedor,
                        Deposito = primera.Deposito <= 0 ? (short)1 : primera.Deposito, Cencos = cencos, Forpag = 2,
                        Obsolmedorn = obsolmedorn, Talonario = talonario.Numero, TalonarioLetra = letra, TurnoCaja = turno, Texto1 = texto1,
                    },
                    Lineas = bloque.Select((l, j) => new GrabarVenComLineaDTO
                    {
                        Orden = (short)(j + 1), Tipo = "Articulo", Codart = l.Articulo, Cantid = l.Aplicable, Preuni = l.Precio,
                        TotalLinea = l.Importe, Iva = disiva ? 0 : l.Iva, AlicuotaPer = disiva ? 0 : l.Ivaper, TipoDinora = l.Tipodino,
                        Comproasoc = l.Comproasoc, SitioAso = l.Sitioaso, Controlaso = l.Control, PrecioOriginal = l.Precio,
                    }).ToList(),
                };

                var respuesta = await _comprobantesContablesService.GrabarComprobanteVentaAsync(req);
                if (!respuesta.Success)
                {
                    // Si ya quedó alguno (aunque éste no), lo digo.
                    var msg = respuesta.Error?.Detail ?? (respuesta.ErroresValidacion.Count > 0 ? string.Join(" ", respuesta.ErroresValidacion) : "No se pudo generar el comprobante.");
                    // Vouchers saved in earlier iterations are not undone here, so the message
                    // names them to show what was already issued.
                    if (numeros.Count > 0)
                        msg = $"Quedó emitido {string.Join(", ", numeros)}. El resto no: {msg}";
                    return Resultado(todas, false, msg);
                }
                // After the loop only the last block's asiento remains in asiento.
                asiento = respuesta.NumeroAsiento;
                // When no Nrocom comes back, the asiento number is shown instead.
                numeros.Add(string.IsNullOrWhiteSpace(respuesta.Nrocom) ? respuesta.NumeroAsiento.ToString() : NroMostrar(respuesta.Nrocom));
            }

            var r = Resultado(todas, true, "");
            r.Asiento = asiento;
            r.Nrocom = string.Join(", ", numeros);
            // Completar receives the total applied quantity across all blocks.
            Completar(r, todas, sel.Sum(l => l.Aplicable));
            return r;
        }

        /// <summary>Letra del talonario contra la del comprobante: sin espacios ni mayúsculas/minúsculas.</summary>
        private static bool SonLetraIgual(string a, string b)
        {
            // A null is treated as empty, so " a" and "A" match.
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
