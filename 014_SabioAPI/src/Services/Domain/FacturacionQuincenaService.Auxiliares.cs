/*
 * Helpers for the fortnightly billing service. ArmarVista builds an invoice preview from
 * delivery-note lines, and PonerNombresDeListaAsync then swaps its price-list numbers for names.
 * AplicarAcopioAsync applies lines against an FCP balance inside a retried transaction, splitting
 * remito lines where only part is covered. EnviarPdfAsync prints and emails the resulting voucher,
 * counting successes and failures on the shared response. The remaining members build result DTOs
 * and warnings, publish batch progress across threads, and normalize codes, CUITs and text.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration;
using SabioAPI.Interfaces;
using SabioAPI.Services.Mail;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.FacturacionQuincena;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    public partial class FacturacionQuincenaService : ServiceErrorBase, IFacturacionQuincenaService
    {
        /// <summary>
        /// Builds one preview invoice from a non-empty list whose first line supplies the header.
        /// For acopio the FCE flag is forced off and Boca to 0. Every line is listed, but only
        /// lines with Aplicable above 0.0001 add to the header totals.
        /// </summary>
        static FacturacionQuincenaVistaFacturaDTO ArmarVista(List<Linea> lineas, int orden, bool esAcopio, string destino, bool puede, string aviso, bool esFce = false, short boca = 0)
        {
            Linea cabeza = lineas[0];

            var factura = new FacturacionQuincenaVistaFacturaDTO()
            {
                Clave = orden.ToString(), Cliente = cabeza.Cliente, Obra = cabeza.Obra > 0 ? cabeza.ObraNombre : "Sin obra", Cantera = cabeza.CanteraNombre,
                EsAcopio = esAcopio, EsFce = esFce && !esAcopio, Boca = esAcopio ? (short)0 : boca, Destino = destino, Puede = puede, Aviso = aviso,
            };

            // Sorting by date, then remito number, then article keeps the preview order stable no
            // matter how the lines arrived.
            foreach (Linea linea in lineas.OrderBy(l => l.Fecha).ThenBy(l => l.NroRemito).ThenBy(l => l.CodArt))
            {
                bool aplicado = linea.Aplicable > 0.0001m;
                // Lines that will not be applied still show their full Cantidad, so the user sees
                // what stays pending.
                decimal cantidad = aplicado ? linea.Aplicable : linea.Cantidad;

                // Subtotal is computed from the raw quantity, not the rounded tons. For example,
                // 12345 with price 2.5 gives 12.345 tons and a subtotal of 30862.5.
                decimal toneladas = Math.Round(cantidad / 1000m, 3);
                decimal subtotal = Math.Round(cantidad * linea.Precio, 2);

                factura.Lineas.Add(new FacturacionQuincenaVistaLineaDTO
                {
                    NroRemito = linea.NroRemito, Fecha = linea.Fecha, CodArt = linea.CodArt, Descripcion = linea.Descripcion,
                    Lista = linea.Lispre.ToString(), Toneladas = toneladas, Precio = linea.Precio, Subtotal = subtotal,
                });

                if (aplicado)
                {
                    factura.Toneladas += toneladas;
                    factura.Subtotal += subtotal;
                }
            }

            return factura;
        }

        static async Task PonerNombresDeListaAsync(SabioDbContext.SabioDbContext db, List<FacturacionQuincenaVistaFacturaDTO> facturas)
        {
            // Lista must still be numeric here, or int.Parse throws. Calling this a second time on
            // the same invoices would therefore fail, because the names are already written in.
            List<int> listas = facturas.SelectMany(f => f.Lineas.Select(l => int.Parse(l.Lista))).Where(i => i > 0).Distinct().ToList();
            // Skips the query when no positive list numbers exist. Descriptions are trimmed and
            // null becomes empty, so blank names fall through to the fallback below.
            Dictionary<int, string> nombres = listas.Count == 0 ? new() : await db.Listaprecios.AsNoTracking().Where(l => listas.Contains(l.Numero))
                .Select(l => new { l.Numero, l.Descri }).ToDictionaryAsync(l => (int)l.Numero, l => (l.Descri ?? "").Trim());

            foreach (FacturacionQuincenaVistaLineaDTO linea in facturas.SelectMany(f => f.Lineas))
            {
                int.TryParse(linea.Lista, out int numero);
                nombres.TryGetValue(numero, out string? nombre);

                // A known, non-blank name wins. Otherwise 0 shows "Sin lista" and any other number
                // shows, for example, "Lista 7".
                linea.Lista = nombre is { Length: > 0 } ? nombre : (numero == 0 ? "Sin lista" : $"Lista {numero}");
            }
        }

        static string AvisoAfuera(List<Linea> todas, List<Linea> entran)
        {
            // For example, 5 lines with 3 entering gives "2 líneas no entran…". Equal counts give
            // an empty notice.
            int afuera = todas.Count - entran.Count;
            if (afuera <= 0) return "";

            return afuera == 1 ? "1 línea no entra y queda pendiente." : $"{afuera} líneas no entran y quedan pendientes.";
        }

        async Task<FacturacionQuincenaResultadoDTO> AplicarAcopioAsync(SabioDbContext.SabioDbContext db, List<Linea> lineas, string occ, int asientoElegido)
        {
            int obra = lineas[0].Obra;

            var saldos = await SaldosAcopioAsync(db, [obra], occ);
            // A positive asientoElegido means the user picked a specific FCP. If that FCP no
            // longer comes back, the operation is blocked instead of silently switching to another
            // one.
            Fcp? fcp = ElegirFcp(saldos.GetValueOrDefault(obra), asientoElegido, true);
            if (asientoElegido > 0 && fcp == null)
                return Bloqueado(lineas, "La FCP elegida ya no tiene saldo. Volvé a consultar y elegí otra.");

            Evaluar(lineas, true, fcp);
            // Only lines that Evaluar left with a positive Aplicable are written. If there are
            // none, nothing touches the database.
            List<Linea> aplicables = lineas.Where(l => l.Aplicable > 0.0001m).ToList();
            if (aplicables.Count == 0)
                return Bloqueado(lineas, fcp == null
                    ? "La obra no tiene una FCP con saldo. Los remitos quedan pendientes hasta que se emita."
                    : MotivoSinAplicar(lineas));

            // The execution strategy may rerun the whole lambda on transient failures, so the
            // transaction and every write must stay inside it.
            IExecutionStrategy estrategia = db.Database.CreateExecutionStrategy();
            await estrategia.ExecuteAsync(async () =>
            {
                // Un reintento arranca sobre un contexto limpio.
                db.ChangeTracker.Clear();

                await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync();

                var enlaces = new List<DetconxnoconxartModel>();
                foreach (Linea linea in aplicables)
                    foreach (Pieza pieza in linea.Piezas)
                    {
                        // Each piece gets the remito line that exactly covers its quantity,
                        // splitting the original line when needed, and the link points at that
                        // line's Numint.
                        int linea2 = await LineaDelSaldoAsync(db, linea.Det, pieza.Cantidad, linea.NroRemito);
                        enlaces.Add(new DetconxnoconxartModel
                        {
                            Asient = pieza.Asient,
                            Reglon = pieza.Reglon,
                            Numint = linea2,
                            Oricon = (short)0,
                        });
                    }

                // Writes the split lines and the reduced originals before the link rows that
                // reference them are added.
                await db.SaveChangesAsync();

                db.Detconxnoconxart.AddRange(enlaces);
                await db.SaveChangesAsync();

                await tx.CommitAsync();
            });

            FacturacionQuincenaResultadoDTO resultado = Resultado(lineas, true, "");
            resultado.AplicadoAcopio = true;
            resultado.Asiento = fcp.Asiento;
            resultado.Nrocom = fcp.Texto;

            // The applied amount is the sum of Aplicable over the applied lines. Completar derives
            // the pending quantity from it.
            Completar(resultado, lineas, aplicada: aplicables.Sum(l => l.Aplicable));
            return resultado;
        }

        // Devuelve la línea del remito que cubre la cantidad: si no alcanza para toda la línea,
        // la parte y agrega una nueva con el resto del peso proporcional.
        async Task<int> LineaDelSaldoAsync(SabioDbContext.SabioDbContext db, int det, decimal cantidad, string nroRemito)
        {
            // Loads the tracked line so the changes to Cantid and Peso are saved by the caller's
            // SaveChangesAsync. This method does not save anything itself.
            DetmovnoconartModel? origen = await db.Detmovnoconart.FirstOrDefaultAsync(d => d.Numint == det);
            if (origen == null)
                throw new InvalidOperationException($"No existe la línea del remito {nroRemito}.");

            decimal total = origen.Cantid ?? 0m;
            decimal saldo = cantidad;

            // When the requested quantity covers the whole line (within 0.0001), the original line
            // is reused unchanged.
            if (saldo + 0.0001m >= total)
                return origen.Numint;

            // The new key comes from the PK sequence service and is also used as Ctrcom on the new
            // line.
            int nueva = await _pkSequenceService.GetNextAsync<DetmovnoconartModel>(db, default);

            decimal? peso = null;
            if (origen.Peso is decimal pesoOrigen && total > 0)
            {
                peso = Math.Round(pesoOrigen * saldo / total, 4);
                origen.Peso = pesoOrigen - peso;
            }

            // The original keeps the remainder (18000 in the example), and the new line carries
            // exactly the requested quantity.
            origen.Cantid = total - saldo;

            db.Detmovnoconart.Add(new DetmovnoconartModel
            {
                Numint = nueva,
                Numero = origen.Numero,
                Orden = (short)(origen.Orden.GetValueOrDefault() + 1),
                Cantid = saldo,
                Codart = origen.Codart,
                Descri = origen.Descri,
                Preuni = origen.Preuni,
                Fecent = origen.Fecent,
                Ctrcom = nueva,
                Cencos = origen.Cencos,
                Iva = origen.Iva,
                Descue = origen.Descue,
                Tara = origen.Tara,
                Strdes = origen.Strdes,
                Eshijo = false,
                Gtacom = origen.Gtacom,
                Gtavta = origen.Gtavta,
                Nrodes = origen.Nrodes,
                Cosrep = origen.Cosrep,
                Presen = origen.Presen,
                Impint = origen.Impint,
                Tranid = origen.Tranid,
                Comisi = origen.Comisi,
                Prepar = origen.Prepar,
                Priori = origen.Priori,
                Lispre = origen.Lispre,
                Ajuste = origen.Ajuste,
                Valadi = origen.Valadi,
                Noimpr = origen.Noimpr,
                Numpad = origen.Numpad,
                Peso = peso,
                Ubicar = origen.Ubicar,
                Estado = origen.Estado,
                Usuari = origen.Usuari,
                Afestk = origen.Afestk,
                Deposi = origen.Deposi,
                Fecstk = origen.Fecstk,
                Cprstk = origen.Cprstk,
                Descpr = origen.Descpr,
                Canhis = origen.Canhis,
            });

            return nueva;
        }

        async Task EnviarPdfAsync(bool esPruebas, FenriTecParametrosHelper? helper, FacturacionQuincenaResultadoDTO generado, string mailCuenta, FacturacionQuincenaFacturarResponse response, string compro)
        {
            // Each failure path records MailError on the generated result, increments
            // MailsConError and returns without throwing, so one bad mail does not stop the batch.
            if (helper == null)
            {
                generado.MailError = "Sabio Mail no tiene dirección de respuesta configurada.";
                response.MailsConError++;
                return;
            }

            string destino = (mailCuenta ?? "").Trim();
            // In test mode the reported destination is the redirect address when one is set.
            // Otherwise it is the account's mail.
            generado.MailDestino = esPruebas && !string.IsNullOrWhiteSpace(response.MailRedirigidoA) ? response.MailRedirigidoA! : destino;

            // Test mode skips the address check, since the recipient is resolved by
            // FenriTecPruebasHelper.Resolver.
            if (!destino.Contains('@') && !esPruebas)
            {
                generado.MailError = "La cuenta no tiene correo cargado.";
                response.MailsConError++;
                return;
            }

            if (generado.Asiento <= 0)
            {
                generado.MailError = "El comprobante no tiene asiento para imprimir.";
                response.MailsConError++;
                return;
            }

            try
            {
                byte[]? pdf = await _reportesService.ImprimirComprobante(Alias, generado.Asiento, true);
                if (pdf == null || pdf.Length == 0)
                {
                    generado.MailError = "El comprobante no tiene diseño de impresión.";
                    response.MailsConError++;
                    return;
                }

                // Uses the voucher number when present, otherwise the asiento number, in both the
                // subject header and the body.
                string codigo = !string.IsNullOrWhiteSpace(generado.Nrocom) ? generado.Nrocom! : generado.Asiento.ToString();
                string encabezado = $"{compro} {codigo}";

                string texto = $"Atención: {generado.Cliente} se adjunta comprobante {codigo}{Environment.NewLine}Saludos cordiales.";

                (string para, string asunto, string cuerpo) = FenriTecPruebasHelper.Resolver(esPruebas, destino, encabezado, texto);
                // The reply-to copy is only added outside test mode.
                string copia = esPruebas ? "" : CopiaRemitente(helper.MEMO2_, para);

                using var pdfStream = new MemoryStream(pdf);
                // SendFenriTec returns its result synchronously, so it runs through Task.Run. The
                // attachment name replaces '/' with '-' so the voucher code can form a file name.
                string resultado = await Task.Run(() => FuncionesComunes.SendFenriTec(helper, para, "", copia, asunto, cuerpo, "", pdfStream, encabezado.Replace('/', '-') + ".pdf"));

                // Only an "OK" reply, in any case, counts as sent. Any other text becomes the
                // error with leading dashes removed, and a blank reply gets a generic message.
                if (string.Equals(resultado, "OK", StringComparison.OrdinalIgnoreCase))
                {
                    generado.MailEnviado = true;
                    response.MailsEnviados++;
                }
                else
                {
                    generado.MailError = string.IsNullOrWhiteSpace(resultado) ? "No se pudo enviar el mail." : resultado.TrimStart('-');
                    response.MailsConError++;
                }
            }
            catch (Exception ex)
            {
                // Logs the full exception but shows the user only a generic message.
                MyLogger.logger.Error(ex, "FacturacionQuincena: no se pudo enviar el mail del asiento {Asiento}", generado.Asiento);

                generado.MailError = "No se pudo enviar el mail del comprobante.";
                response.MailsConError++;
            }
        }

        static async Task<string> MailCuentaAsync(SabioDbContext.SabioDbContext db, int cuenta)
        {
            // FirstOrDefaultAsync yields null when the account does not exist, and callers handle
            // that with a null-coalescing Trim.
            return await db.Cuentas.AsNoTracking().Where(c => c.Numint == cuenta).Select(c => c.Mail).FirstOrDefaultAsync();
        }

        static string CopiaRemitente(string? replyTo, string para)
        {
            string mail = (replyTo ?? "").Trim();
            if (!mail.Contains('@')) return "";
            // Skips the copy when the reply-to address has no '@' or matches the recipient, which
            // avoids sending the same person two copies.
            if (string.Equals(mail, (para ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return "";
            return mail;
        }

        static void Publicar(ProgresoLote p, FacturacionQuincenaFacturarResponse r)
        {
            // Procesados is incremented atomically. The other counters are overwritten with the
            // response's running totals through volatile writes, so a thread polling the progress
            // sees current values.
            Interlocked.Increment(ref p.Procesados);
            Volatile.Write(ref p.Ok, r.Ok);
            Volatile.Write(ref p.Error, r.ConError);
            Volatile.Write(ref p.MailsEnviados, r.MailsEnviados);
        }

        static FacturacionQuincenaResultadoDTO Resultado(List<Linea> lineas, bool ok, string error)
        {
            // Requires a non-empty list. Client, site and quarry come from the first line only.
            Linea cabeza = lineas[0];
            return new FacturacionQuincenaResultadoDTO
            {
                Cliente = cabeza.Cliente,
                Obra = cabeza.Obra > 0 ? cabeza.ObraNombre : "Sin obra",
                Cantera = cabeza.CanteraNombre,
                Success = ok,
                Estado = ok ? "ok" : "error",
                Error = error,
            };
        }

        static FacturacionQuincenaResultadoDTO Bloqueado(List<Linea> lineas, string motivo)
        {
            FacturacionQuincenaResultadoDTO resultado = Resultado(lineas, false, motivo);
            resultado.Estado = "bloqueado";
            // A blocked result leaves the full quantity of every line pending.
            resultado.CantidadPendiente = lineas.Sum(l => l.Cantidad);
            resultado.Advertencias = Advertir(lineas);
            return resultado;
        }

        static void Completar(FacturacionQuincenaResultadoDTO r, List<Linea> lineas, decimal aplicada)
        {
            r.CantidadAplicada = aplicada;
            // For example, 30000 in total with 18000 applied leaves 12000 pending. Anything above
            // 0.0001 turns the state into "parcial".
            r.CantidadPendiente = lineas.Sum(l => l.Cantidad) - aplicada;
            r.Advertencias = Advertir(lineas);

            // Blocked lines are reported once per remito through Advertir. Partial and no-balance
            // lines are reported individually, with their article code.
            foreach (Linea linea in lineas.Where(l => l.Estado is "parcial" or "sin-saldo"))
                r.Advertencias.Add($"Remito {linea.NroRemito} · {linea.CodArt.Trim()}: {linea.Motivo}");

            if (r.CantidadPendiente > 0.0001m)
                r.Estado = "parcial";
        }

        static List<string> Advertir(List<Linea> lineas)
        {
            // Groups blocked lines by Remito so each delivery note produces one warning, using the
            // reason of its first line.
            return lineas
                .Where(l => l.Estado == "bloqueado")
                .GroupBy(l => l.Remito)
                .Select(g => $"Remito {g.First().NroRemito}: {g.First().Motivo}")
                .ToList();
        }

        static string MotivoSinAplicar(List<Linea> lineas)
        {
            Linea? bloqueada = lineas.FirstOrDefault(l => l.Estado == "bloqueado");
            if (bloqueada != null)
            {
                // "No quedó nada" is used when several remitos are involved and only some are
                // blocked. In every other case, "Ningún remito" is used.
                bool hayVarios = lineas.Select(l => l.Remito).Distinct().Count() > 1;
                bool todasBloqueadas = lineas.All(l => l.Estado == "bloqueado");
                return hayVarios && !todasBloqueadas
                    ? $"No quedó nada para aplicar. {bloqueada.Motivo}"
                    : $"Ningún remito se pudo aplicar. {bloqueada.Motivo}";
            }

            // Without blocked lines, the first non-empty reason is used, or a generic message if
            // there is none.
            return lineas.FirstOrDefault(l => l.Motivo != "")?.Motivo ?? "No hay nada para aplicar.";
        }

        static string CodigoCompro(string codigo)
        {
            // Keeps the first three letters or digits in upper case, so " n/c 1" becomes "NC1". An
            // empty result falls back to "FAC".
            string letras = new((codigo ?? "").Trim().ToUpperInvariant().Where(char.IsLetterOrDigit).Take(3).ToArray());
            return letras.Length > 0 ? letras : "FAC";
        }

        static string Truncar(string valor, int max)
        {
            string texto = valor ?? "";
            // A null value becomes empty. Longer text is cut to the first max characters.
            return texto.Length > max ? texto[..max] : texto;
        }

        static async Task<List<T>> EnLotesAsync<T>(List<int> ids, Func<List<int>, Task<List<T>>> leer)
        {
            var resultado = new List<T>();
            if (ids.Count == 0) return resultado;

            // Calls the reader once per slice of at most TopeIn ids and appends the results in
            // slice order. If TopeIn were 1000, 2500 ids would mean three calls: 1000, 1000 and
            // 500.
            for (int i = 0; i < ids.Count; i += TopeIn)
                resultado.AddRange(await leer([.. ids.Skip(i).Take(TopeIn)]));

            return resultado;
        }

        static string CodigoOcc(string codigo)
        {
            // Same normalization as CodigoCompro, but it falls back to "OCC".
            string letras = new((codigo ?? "").Trim().ToUpperInvariant().Where(char.IsLetterOrDigit).Take(3).ToArray());
            return letras.Length > 0 ? letras : "OCC";
        }

        static string Unir(string a, string b)
        {
            a = (a ?? "").Trim();
            b = (b ?? "").Trim();

            // Trimmed parts are joined with a single space. An empty side just yields the other
            // side.
            if (a.Length == 0) return b;
            if (b.Length == 0) return a;

            return $"{a} {b}";
        }

        static string CodigoOpcional(string codigo)
        {
            string letras = new((codigo ?? "").Trim().ToUpperInvariant().Where(char.IsLetterOrDigit).Take(3).ToArray());
            // Unlike the other code helpers, anything shorter than three characters gives an empty
            // string instead of a default.
            return letras.Length == 3 ? letras : "";
        }

        static string CodArt(string codigo)
        {
            // Trims the article code and limits it to 20 characters.
            return Truncar((codigo ?? "").Trim(), 20);
        }

        static long CuitNumero(string cuit)
        {
            // Keeps only digits, so "20-12345678-9" becomes 20123456789. Any digit count other
            // than 11 returns 0.
            string digitos = new((cuit ?? "").Where(char.IsDigit).ToArray());
            return digitos.Length == 11 && long.TryParse(digitos, out long valor) ? valor : 0;
        }
    }
}
