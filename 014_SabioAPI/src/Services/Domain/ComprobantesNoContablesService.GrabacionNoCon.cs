/*
 * Saves one non-accounting voucher (a Movnocon) together with its line rows, composition children,
 * origin references, serials, transport, address, work, images and audit log, all inside one
 * database transaction. The caller fills the fields first and then calls GrabarAsync, which
 * validates the lines, takes a voucher number and an internal number, saves the header, adds the
 * rows and their dependants, saves, writes the log and commits. The result is the internal number,
 * or 0 with a message left in one of the three error fields. After the call the caller can read
 * talonarioUsado and depositoMovido, which are set at different stages.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Comprobantes;
using QuataTia.DTOs;
using QuataTia.DTOs.CobrosPagos;
using QuataTia.DTOs.Comprobantes;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.Configuration;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    public partial class ComprobantesNoContablesService : ServiceErrorBase, IComprobantesNoContablesService
    {
        private sealed partial class GrabacionNoCon
        {
            // Lo que GrabarNoConAsync le pasa a la grabación y lo que ésta le devuelve.
            internal ComprobantesNoContablesService servicio;
            /// <summary>
            /// Every query, insert and SaveChanges in GrabarAsync goes through this context, so all
            /// of them share the transaction opened on it.
            /// </summary>
            internal SabioDbContext.SabioDbContext db;
            internal ComprobanteNoContableConfigDTO config;
            internal GrabarNoConRequest request;
            internal GrabarNoConCabeceraDTO cabReq;
            internal List<GrabarNoConLineaDTO> lineasReq;
            internal string codigoComprobante;
            internal short respon;
            internal bool poliPreciActiva;
            internal Dictionary<string, List<int>> idsDtosPorArt;
            /// <summary>
            /// Looked up with the request line object itself, so the lines in lineasReq must be the
            /// same objects used to build this dictionary.
            /// </summary>
            internal Dictionary<GrabarNoConLineaDTO, List<ComposicionComprobantesHelper.HijoAGrabar>> hijosPorLinea;
            /// <summary>
            /// errorSaldoRegla carries the message of whichever of the three line validations fails
            /// first, not only the rule-balance check; errorNumeracion and errorGrabacion are set
            /// only by numbering and by the catch block.
            /// </summary>
            internal string? errorSaldoRegla, errorNumeracion, errorGrabacion;
            /// <summary>
            /// Turns true just before the commit, so the error log in the catch shows whether the
            /// failure happened during the commit itself.
            /// </summary>
            internal bool confirmando;
            /// <summary>
            /// talonarioUsado is set as soon as numbering succeeds, even if the save later fails;
            /// depositoMovido is set only after a successful commit.
            /// </summary>
            internal short depositoMovido, talonarioUsado;

            /// <summary>
            /// Graba el comprobante no contable dentro de una transacción. Devuelve el número
            /// interno de la Movnocon, o 0 si no se grabó (el motivo queda en
            /// <c>errorSaldoRegla</c>, <c>errorNumeracion</c> o <c>errorGrabacion</c>).
            /// </summary>
            internal async Task<int> GrabarAsync()
            {
                // The early returns of 0 leave this transaction uncommitted, and disposing it
                // through await using discards it.
                await using var tx = await db.Database.BeginTransactionAsync();
                try
                {
                    // ===== 1) Validaciones de los renglones. =====
                    if (config.SoloCantidadesMenorIgualPorRegla)
                    {
                        // Runs only when the configuration limits quantities by rule; a null
                        // result means the lines passed.
                        errorSaldoRegla = await ValidarSaldoOrigenesReglaAsync(db, codigoComprobante, lineasReq);
                        if (errorSaldoRegla != null)
                            return 0;
                    }
                    // This check always runs and reuses the same error field as the other
                    // validations.
                    errorSaldoRegla = await ValidarReferenciasNoConAsync(db, config, cabReq, lineasReq);
                    if (errorSaldoRegla != null)
                        return 0;
                    if (config.ConNrosSerie)
                    {
                        // Runs before numbering, so a rejected serial set returns before any
                        // voucher number or sequence value is requested.
                        errorSaldoRegla = await SerialesComprobanteHelper.ValidarAntesDeNumerarAsync(db,
                            SerialesContexto.Desde(config, cabReq.Deposi, cabReq.Ctacte),
                            lineasReq.Select(l => (l.Codart, l.Cantid, l.Ctrcom, (IReadOnlyList<QuataTia.DTOs.Comprobantes.SerialLineaDTO>)l.Seriales)),
                            true);
                        if (errorSaldoRegla != null)
                            return 0;
                    }

                    // ===== 2) Numeración del comprobante y número interno de la Movnocon. =====
                    var numeracion = await servicio.GenerarNumeracionNoConAsync(db, cabReq, respon, codigoComprobante, config);
                    // Numbering failures go to their own field, so the caller can tell them apart
                    // from line validation errors.
                    if (numeracion.Error != null)
                    {
                        errorNumeracion = numeracion.Error;
                        return 0;
                    }
                    var nrocom = numeracion.Nrocom;
                    talonarioUsado = numeracion.Talonario;
                    var numint = await servicio._pkSequenceService.GetNextAsync<MovnocontablesModel>(db);

                    // ===== 3) Armado de la cabecera. =====
                    // Vendedor: el del formulario; si no viene, el de la cuenta.
                    short vended = cabReq.Vended;
                    if (vended == 0 && config.MuestraVendedor && cabReq.Ctacte > 0)
                        vended = await db.Cuentas.AsNoTracking()
                            .Where(c => c.Numint == cabReq.Ctacte).Select(c => c.Vended)
                            .FirstOrDefaultAsync();

                    short estado = cabReq.Estado;
                    if (estado == 0 && !string.IsNullOrEmpty(config.MuestraEstados))
                        short.TryParse(config.MuestraEstados.Split(',')[0].Trim(), out estado);

                    short depositoUsu = config.DepositoUsuario > 0 ? config.DepositoUsuario : (short)1;
                    // El depósito del comprobante lo manda el form; si no manda ninguno, el
                    // depósito por defecto de la configuración y, si tampoco, el del usuario.
                    short depositoMov = cabReq.Deposi > 0 ? cabReq.Deposi : (short)(config.DepositoXDef > 0 ? config.DepositoXDef : depositoUsu);
                    short unidadNegocioUsu = config.UnidadNegocioUsuario > 0 ? config.UnidadNegocioUsuario : (short)1;
                    short moneda = cabReq.Moneda > 0 ? cabReq.Moneda : (config.MonedaXDefecto > 0 ? config.MonedaXDefecto : (short)1);
                    // Currency 1 always uses rate 1, whatever the form sends; any other currency
                    // uses the form's rate, or 1 when it is not positive.
                    decimal tasa = moneda == 1 ? 1m : (cabReq.Tasa > 0 ? cabReq.Tasa : 1m);
                    var cob = new CobValues { moneda = moneda, tasa = tasa };
                    // Every amount conversion below shares the same cob through ref, with the
                    // number of decimals chosen at each call.
                    decimal AFU(decimal v, int dec) => ConvertirAMonedaLocal(v, dec, ref cob);
                    // DateTime.MinValue stands for "no date sent" and is replaced by the current
                    // time.
                    var fecha = cabReq.Fecha == DateTime.MinValue ? DateTime.Now : cabReq.Fecha;
                    // With no due date and DiasVence 30, the due date is fecha plus 30 days; with
                    // DiasVence 0 it equals fecha.
                    var fecven = cabReq.Fecven ?? (config.DiasVence > 0 ? fecha.AddDays(config.DiasVence) : fecha);
                    // Payment form falls back to the configured default and then to 2.
                    short forpag = (short)(cabReq.Forpag > 0 ? cabReq.Forpag : (config.ForPagXDef > 0 ? config.ForPagXDef : 2));
                    if (vended == 0) vended = 1;
                    if (estado == 0) estado = 1;
                    // The form's cost centre is used only when the configuration uses one general
                    // cost centre; otherwise the header gets 1.
                    short cencos = config.CenCosGral && cabReq.Cencos > 0 ? cabReq.Cencos : (short)1;

                    // In currency 1 Total keeps the form's total as sent; in any other currency it
                    // is recomputed as the converted sum of nets, exempt and taxes with 2
                    // decimals. The price-list factor is queried only when the form sends none.
                    var mov = new MovnocontablesModel
                    {
                        Numint = numint, Compro = codigoComprobante, Nrocom = nrocom, Fecha = fecha, Fecven = fecven,
                        Ctacte = cabReq.Ctacte, Moneda = moneda, Tasa = tasa,
                        Neto1 = AFU(cabReq.Neto1, 4), Neto2 = AFU(cabReq.Neto2, 4), Nograb = AFU(cabReq.Nograb, 4),
                        Iva1 = AFU(cabReq.Iva1, 4), Iva2 = AFU(cabReq.Iva2, 4),
                        Total = moneda == 1 ? cabReq.Total : AFU(cabReq.Neto1 + cabReq.Neto2 + cabReq.Nograb + cabReq.Iva1 + cabReq.Iva2, 2),
                        Descue = AFU(cabReq.Descue, 4), Pordes = cabReq.Pordes, Strdes = cabReq.Strdes,
                        Impint = AFU(cabReq.Impint, 4), Alicu1 = cabReq.Alicu1, Alicu2 = cabReq.Alicu2, Forpag = forpag,
                        Lispre = cabReq.Lispre > 0 ? cabReq.Lispre : (short)1,
                        Unineg = unidadNegocioUsu, Deposi = depositoMov, Depori = depositoUsu, Vended = vended,
                        Respon = respon, Estado = estado, Numori = 0,
                        // El factor del form; si no viene, el de la lista de precios.
                        Factor = cabReq.Factor
                                 ?? await FactorDeListaAsync(db, config, cabReq.Lispre > 0 ? cabReq.Lispre : (short)1)
                    };
                    // Blank texts are stored as null and the others trimmed; Observ and Atenci
                    // below become null when blank but are not trimmed.
                    mov.Texto1 = string.IsNullOrWhiteSpace(cabReq.Texto1) ? null : cabReq.Texto1.Trim();
                    mov.Texto2 = string.IsNullOrWhiteSpace(cabReq.Texto2) ? null : cabReq.Texto2.Trim();
                    mov.Canti1 = cabReq.Canti1;
                    mov.Canti2 = cabReq.Canti2;
                    mov.Hora = DateTime.Now.TimeOfDay;
                    mov.Observ = string.IsNullOrWhiteSpace(cabReq.Observ) ? null : cabReq.Observ;
                    mov.Titula = await ResolverTitulaNoConAsync(db, cabReq.Ctacte, cabReq.Titula);
                    mov.Atenci = string.IsNullOrWhiteSpace(cabReq.Atenci) ? null : cabReq.Atenci;
                    mov.Nrodes = string.IsNullOrWhiteSpace(cabReq.NroDespacho) ? null : cabReq.NroDespacho.Trim();
                    mov.Fecing = fecha;
                    // The header is saved before the rows, and each row refers to it through
                    // Numero = numint.
                    db.Movnocontables.Add(mov);
                    await db.SaveChangesAsync();

                    // Commission and internal-tax percentages are read once for all lines, before
                    // the loop.
                    var comisiones = await ResolverComisionesAsync(db, lineasReq);
                    // Porcentaje de impuesto interno por artículo, para el Impint del renglón.
                    var internoPorArt = await PorcentajesImpIntAsync(db, lineasReq);
                    // Keeps each parent row's internal number so serials can be written for parent
                    // rows only after the loop.
                    var filasPadre = new List<(GrabarNoConLineaDTO linea, int numint)>();
                    int numpad = 0;                                  // numérico del padre para los hijos
                    var referenciasOrigen = new List<DetconxnoconxartModel>();
                    // Counts positions from 1 and advances on every line, so a third line with
                    // Orden 0 gets 3 even if earlier lines sent their own order.
                    short ordenDefecto = 1;
                    foreach (var l in lineasReq)
                    {
                        var numintRenglon = await servicio._pkSequenceService.GetNextAsync<DetmovnoconartModel>(db);
                        filasPadre.Add((l, numintRenglon));
                        // Ctrcom defaults to the row's own internal number; Tara is zeroed unless
                        // the configuration asks for it; with a general cost centre every row
                        // takes the header's cost centre.
                        var renglon = new DetmovnoconartModel
                        {
                            Numint = numintRenglon, Numero = numint, Orden = l.Orden > 0 ? l.Orden : ordenDefecto,
                            Cantid = l.Cantid, Codart = l.Codart.Trim(), Descri = l.Descri, Preuni = AFU(l.Preuni, 4),
                            Iva = l.Iva,
                            Descue = l.Descue, Strdes = l.Strdes,
                            Cencos = config.CenCosGral ? (cencos > 0 ? cencos : (short)1) : (l.Cencos > 0 ? l.Cencos : (short)1),
                            Lispre = l.Lispre > 0 ? l.Lispre : (short)1, Cosrep = l.Cosrep, Presen = l.Presen, Peso = l.Peso,
                            Impint = ImpIntRenglon(internoPorArt, l),
                            Ctrcom = l.Ctrcom > 0 ? l.Ctrcom : numintRenglon, Ubicar = l.Ubicar > 0 ? l.Ubicar : (short)1,
                            Nrodes = l.Nrodes, Fecent = l.Fecent,
                            Tara = config.PideTara ? l.Tara : 0m,
                            Eshijo = false, Gtacom = 0, Gtavta = 0, Tranid = 0,
                            Comisi = comisiones.GetValueOrDefault(l), Prepar = 0m, Priori = 0, Ajuste = 0m, Valadi = 0m,
                            Noimpr = (short)(l.NoImprime ? 1 : 0), Numpad = 0, Estado = 0, Usuari = 0, Canhis = 0m,
                            Deposi = depositoMov, Fecstk = fecha, Cprstk = -1
                        };
                        db.Detmovnoconart.Add(renglon);

                        // Hijos (composición) del renglón.
                        if (hijosPorLinea.TryGetValue(l, out var renglonHijos))
                        {
                            // Only parents with children get a Numpad: the first such parent gets
                            // 1, the next 2, and lines without children keep 0.
                            renglon.Numpad = ++numpad;               // relación padre→hijo por Numpad
                            if (config.NOImprimePadres) renglon.Noimpr = 1;   // el artículo padre no se imprime
                            foreach (var hl in renglonHijos)
                            {
                                var numintHijo = await servicio._pkSequenceService.GetNextAsync<DetmovnoconartModel>(db);
                                // Each child takes its own sequence number and is built from the
                                // parent row and the configuration's flags on printing and sign.
                                db.Detmovnoconart.Add(ComposicionComprobantesHelper.HijoNoContable(renglon, hl, numintHijo, config.NOImprimeHijos, config.SignoHijosOpuesto));
                            }
                        }

                        // An origin reference is recorded only when both the source entry and its
                        // line are positive.
                        if (l.OrigenAsient > 0 && l.OrigenReglon > 0)
                        {
                            referenciasOrigen.Add(new DetconxnoconxartModel
                            {
                                Asient = l.OrigenAsient, Reglon = l.OrigenReglon, Numint = numintRenglon,
                                Oricon = 0
                            });
                        }

                        // Discount rows are added only while the price policy is active and the
                        // article has discount ids.
                        if (poliPreciActiva && idsDtosPorArt.TryGetValue(l.Codart.Trim(), out var dtosArt))
                            PoliticaPreciosDtosHelper.AgregarDtosXNocon(db, numintRenglon, dtosArt);

                        ordenDefecto++;
                    }

                    // Updates units per bulk from each line's Unipre when prices are loaded per
                    // bulk.
                    if (config.CargaPrecioXBulto)
                        await SabioAPI.Services.UnidadesPorBultoArticuloHelper.ActualizarAsync(
                            db, lineasReq.Select(l => (l.Codart, l.Unipre)));

                    // Las referencias al origen se graban con los renglones ya guardados.
                    if (referenciasOrigen.Count > 0)
                    {
                        // Two separate saves: the rows are inserted first, and only then the
                        // reference rows that point to them.
                        await db.SaveChangesAsync();
                        db.Detconxnoconxart.AddRange(referenciasOrigen);
                        await db.SaveChangesAsync();
                    }

                    // Moving zeroed lines to history needs both configuration flags.
                    if (config.PasaCeroPorRegla && config.Pasar_a_Historico)
                        await PasarLineasEnCeroAHistoricoAsync(db, codigoComprobante, lineasReq);

                    // Líneas con número de serie.
                    if (config.ConNrosSerie)
                    {
                        await db.SaveChangesAsync();                     // renglones con sus Numint
                        var serSerie = SerialesContexto.Desde(config, depositoMov, cabReq.Ctacte);
                        // Only rows in filasPadre get serials, so composition children never do.
                        foreach (var (l, numintRenglon) in filasPadre)
                            await SabioAPI.Services.Comprobantes.SerialesComprobanteHelper.GrabarRenglonNoConAsync(
                                db, servicio._pkSequenceService, serSerie,
                                numintRenglon, l.Codart, l.Cantid, l.Ctrcom, l.Seriales, true);
                    }

                    // Transporte: el del form o, según la configuración, el de la cuenta.
                    if (config.ConTransportes && cabReq.Ctacte > 0)
                    {
                        int numtra = 0;
                        if (cabReq.Transporte > 0)
                            numtra = cabReq.Transporte.Value;
                        else if (config.CampoDelTransporte > 0)
                        {
                            var numeros = await db.Cuentas.AsNoTracking()
                                .Where(c => c.Numint == cabReq.Ctacte).Select(c => new { c.Numer1, c.Numer2 })
                                .FirstOrDefaultAsync();
                            // CampoDelTransporte 1 reads the account's Numer1; any other positive
                            // value reads Numer2. A missing account gives 0, and then no transport
                            // row is written.
                            numtra = config.CampoDelTransporte != 1
                                ? (numeros?.Numer2).GetValueOrDefault()
                                : (numeros?.Numer1).GetValueOrDefault();
                        }
                        if (numtra > 0)
                        {
                            // Without a driver or vehicle in the form, the first one linked to the
                            // transport is used, or 0 if none is.
                            short numcho = cabReq.Chofer
                                ?? await db.Choxtra.AsNoTracking().Where(ch => ch.Numtra == numtra).Select(ch => ch.Numcho).FirstOrDefaultAsync();
                            short numveh = cabReq.Vehiculo
                                ?? await db.Vehxtra.AsNoTracking().Where(v => v.Numtra == numtra).Select(v => v.Numveh).FirstOrDefaultAsync();
                            var numintTransporte = await servicio._pkSequenceService.GetNextAsync<MovtransporteModel>(db);
                            db.Movtransporte.Add(new MovtransporteModel
                            {
                                Numint = numintTransporte, Numtra = numtra, Nummov = numint, Numcho = numcho, Numveh = numveh,
                                Horcar = DateTime.Now.TimeOfDay
                            });
                        }
                    }

                    // The delivery address row is written only when the configuration asks for it
                    // and the form sends one.
                    if (config.PideDomicilioCuenta && cabReq.DomicilioCuenta > 0)
                        db.Movnocon_Domicilios.Add(new Movnocon_DomiciliosModel { Nocon = numint, Domici = cabReq.DomicilioCuenta.Value });

                    await servicio._obrasNoConService.GrabarMovObraAsync(db, config, numint, cabReq.Obra);

                    // Imágenes adjuntas del comprobante, en base64 en el request.
                    if (request.Imagenes != null && request.Imagenes.Count > 0)
                    {
                        foreach (var imagen in request.Imagenes)
                        {
                            // Images that decode to no bytes are skipped before a sequence number
                            // is spent on them.
                            var bytes = DecodificarBase64Adjunto(imagen.Base64);
                            if (bytes.Length == 0)
                                continue;
                            var numeroImagen = await servicio._pkSequenceService.GetNextAsync<ImagenesModel>(db);
                            var nombreArchivo = imagen.NombreArchivo?.Trim();
                            // With no file name the image is named after its number, so number 57
                            // becomes foto_57.jpg.
                            if (string.IsNullOrEmpty(nombreArchivo))
                                nombreArchivo = $"foto_{numeroImagen}.jpg";
                            var nombreImagen = ConstruirNombreImagenMovnocon(numint, numeroImagen, nombreArchivo);
                            db.Imagenes.Add(new ImagenesModel
                            {
                                Numero = numeroImagen, Tipo = 3, Nombre = nombreImagen, Patori = string.Empty,
                                Imagen = bytes, Wooid = 0, Orden = 0
                            });
                            // Links the stored image to this voucher through its internal number.
                            db.Img_Movnoconta.Add(new Img_MovnocontaModel { Nconta = numint, Imagen = numeroImagen });
                        }
                    }

                    // Saves everything still pending: children, discounts, transport, address,
                    // images and whatever the helpers added.
                    await db.SaveChangesAsync();

                    var cuenta = await db.Cuentas.AsNoTracking().Where(c => c.Numint == cabReq.Ctacte).Select(c => c.Nombre).FirstOrDefaultAsync();
                    var descripcion = await db.Comprobantes.AsNoTracking().Where(c => c.Codigo == codigoComprobante).Select(c => c.Label).FirstOrDefaultAsync();
                    // The log uses the voucher label when it is not blank and the configured
                    // description otherwise, and a null total is logged as 0.
                    await servicio.GrabarLogAltaNoConAsync(db, respon, codigoComprobante, string.IsNullOrWhiteSpace(descripcion) ? config.Descripcion : descripcion, nrocom, cuenta, mov.Observ, mov.Total ?? 0m, numint);

                    confirmando = true;

                    // If this commit throws, the catch still runs with confirmando already true.
                    await tx.CommitAsync();
                    depositoMovido = depositoMov;
                    return numint;
                }
                catch (Exception ex)
                {
                    // The rollback has its own try, so a failed rollback is only logged as a
                    // warning and the original error is still handled.
                    try { await tx.RollbackAsync(); }
                    catch (Exception exRb) { Comunes.MyLogger.logger.Warning(exRb, "NoCon: falló el rollback de {Codigo} cuenta {Cuenta}.", codigoComprobante, cabReq.Ctacte); }
                    Comunes.MyLogger.logger.Error(ex, "Error en GrabarComprobanteNoContableAsync: {Codigo} cuenta {Cuenta}, {Lineas} renglones, confirmando {Confirmando}. {DetalleDb}",
                        codigoComprobante, cabReq.Ctacte, lineasReq.Count, confirmando, SabioAPI.Helpers.FirebirdErrorHelper.Describir(ex));
                    // The user message comes from the Firebird helper when it gives one, otherwise
                    // a generic text plus the database error description.
                    errorGrabacion = SabioAPI.Helpers.FirebirdErrorHelper.MensajeParaUsuario(ex) ?? ("No se pudo grabar el comprobante: " + ErrorBaseDatos.Describir(ex));
                    return 0;
                }
            }
        }
    }
}
