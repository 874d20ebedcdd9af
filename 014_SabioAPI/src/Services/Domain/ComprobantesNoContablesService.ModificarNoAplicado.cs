using System.Linq;
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Comprobantes;
using QuataTia.DTOs.Comprobantes;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.Configuration;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

/// <summary>
/// CU14.4-c · modificar un comprobante no contable ya grabado y todavía no aplicado. Reescribe
/// la cabecera y reconcilia las líneas (movnocontables + detmovnoconart): las que traen su
/// numint original se actualizan, las nuevas se agregan y las que ya no vinieron se borran
/// junto con sus vínculos de origen en detconxnoconxart. Los anulados, los aplicados y los
/// que tienen CAE quedan bloqueados.
/// </summary>
public partial class ComprobantesNoContablesService
{
    /// <summary>Modifica un no contable pendiente. Devuelve <see cref="GrabarNoConResponse"/>.</summary>
    private async Task<GrabarNoConResponse> ModificarNoAplicadoAsync(GrabarNoConRequest request, string codigoComprobante,
        ComprobanteNoContableConfigDTO config, string alias, GrabarNoConResponse response,
        List<GrabarNoConLineaDTO> lineasReq, short? estadoPorLimiteCredito)
    {
        var cabReq = request.Cabecera;
        var numint = cabReq.Numint;

        // Alcanza con el permiso general de cambiar datos (CAMBIDATOS) o con el del
        // comprobante (CAMDAT-{COMPRO}). El server es la fuente de verdad.
        if (!await _sistemaConfigService.TienePermisoAsync(alias, "CAMBIDATOS")
            && !await _sistemaConfigService.TienePermisoAsync(alias, $"CAMDAT-{codigoComprobante}"))
        { response.Error = "No tenés permiso para modificar este comprobante."; return response; }

        try
        {
            await using var ctx = _sabioDbContextFactory.CreateDbContext(alias);

            // 1. Cabecera existente del comprobante (Numint = clave del DTO → Nocont en movnocontables).
            var cab = await ctx.Movnocontables.FirstOrDefaultAsync(m => m.Numint == numint);
            // The Numint must belong to this voucher code. A match under another code is treated
            // as not found.
            if (cab is null || !string.Equals(cab.Compro, codigoComprobante, StringComparison.OrdinalIgnoreCase))
            {
                response.Error = "No encontramos el comprobante a modificar.";
                return response;
            }
            if (cab.Fecanu is not null)
            { response.Error = "No se puede modificar un comprobante anulado."; return response; }
            var aplicadoInfo = await ctx.V_Comprobantes_Base.AsNoTracking().Where(v => v.Asient == numint)
                .Select(v => new { v.Tabla, v.Aplica, v.Nrocae }).ToListAsync();
            // The view can return rows from several tables for the same Asient. Only the
            // MOVNOCONTABLES row decides the applied and CAE checks.
            var noCon = aplicadoInfo.FirstOrDefault(v => string.Equals(v.Tabla, "MOVNOCONTABLES", StringComparison.OrdinalIgnoreCase));
            if (noCon?.Aplica == 1)
            {
                response.Error = "Este comprobante ya está aplicado. Solo se pueden cambiar datos de cabecera desde la consulta.";
                return response;
            }

            // Política activa (misma condición que el alta): se vuelven a congelar los dtos de
            // cada línea en dtos_x_nocon.
            var parametros = await _sistemaConfigService.GetParametrosAsync(alias);
            // The policy applies only with a current account (Ctacte > 0) and when the config type
            // is not 2.
            var politicaActiva = PoliticaPreciosDtosHelper.EstaActiva(parametros)
                && config.Tipo != 2 && cabReq.Ctacte > 0;
            // Discount ids are keyed by the trimmed article code, ignoring case, matching the
            // lookup inside the loop.
            var idsPorArticulo = politicaActiva
                ? await PoliticaPreciosDtosHelper.ResolverIdsPorArticuloAsync(ctx, _preciosService, cabReq.Ctacte,
                    lineasReq.Select(l => (l.Codart.Trim(), l.Cantid)).ToList())
                : new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);

            // 1b. Detalles que ya figuran en detconxnoconxart como aplicación (oricon = 1): el comprobante se considera aplicado.
            var detIds = await ctx.Detmovnoconart.AsNoTracking().Where(d => d.Numero == numint)
                .Select(d => d.Numint).ToListAsync();
            // A detail row that already appears in detconxnoconxart as an application (Oricon 1)
            // blocks the change, even when the view's Aplica flag is not 1.
            if (detIds.Count > 0 && await ctx.Detconxnoconxart.AsNoTracking()
                    .AnyAsync(x => detIds.Contains(x.Numint) && (x.Oricon ?? 0) == 1))
            {
                response.Error = "Este comprobante ya está aplicado. Solo se pueden cambiar datos de cabecera desde la consulta.";
                return response;
            }

            // Con CAE asignado tampoco se modifican las líneas.
            if (!string.IsNullOrWhiteSpace(noCon?.Nrocae))
            {
                response.Error = "Este comprobante tiene CAE. Solo se pueden cambiar datos de cabecera desde la consulta.";
                return response;
            }

            // 2. Vendedor y estado: si no vienen, el vendedor de la cuenta y el primer estado que
            //    muestra el comprobante; si tampoco hay, los que ya tenía. Cambiar el estado exige
            //    permiso, salvo que sea el que impone el límite de crédito.
            var vendDefault = cabReq.Vended == 0 && config.MuestraVendedor
                && cabReq.Ctacte > 0
                ? await ctx.Cuentas.AsNoTracking().Where(c => c.Numint == cabReq.Ctacte).Select(c => c.Vended).FirstOrDefaultAsync()
                : cabReq.Vended;
            // With no state in the request, the first entry of MuestraEstados is used. For
            // example, "3,5" gives 3. An empty or non-numeric first entry gives 0, which then
            // falls back to the stored state.
            var estadoDefault = cabReq.Estado != 0 ? cabReq.Estado
                : (config.MuestraEstados is { Length: > 0 } me && short.TryParse(me.Split(',')[0].Trim(), out var est0) ? est0 : (short)0);
            // The stored values are used only when neither the request nor the defaults produced a
            // nonzero value.
            if (vendDefault == 0) vendDefault = cab.Vended;
            if (estadoDefault == 0) estadoDefault = cab.Estado;
            if (estadoDefault != cab.Estado && !config.PermiteCambiarEstado)
            {
                // estadoPorLimiteCredito may be null. In that case the comparison is always false,
                // so without the permission any state change is rejected.
                if (estadoDefault != estadoPorLimiteCredito)
                {
                    response.Error = $"No tenés permiso para cambiar el estado de este comprobante (CAMBESTADO o CAMEST-{codigoComprobante}). Dejalo como estaba o pedile el permiso al administrador.";
                    response.ErroresCampos = [new GrabarNoConErrorCampoDTO { Campo = "estado", Mensaje = response.Error, Tab = "general" }];
                    return response;
                }
            }

            // 3. Defaults de cabecera (la pantalla trae lo que viene del CU4).
            var deposi = cabReq.Deposi > 0 ? cabReq.Deposi : cab.Deposi;
            // If the stored currency is also null, currency 1 is used.
            var moneda = cabReq.Moneda > 0 ? cabReq.Moneda : (cab.Moneda ?? (short)1);
            var fecha = cabReq.Fecha != default ? cabReq.Fecha : (cab.Fecha ?? DateTime.Now);
            var fecven = cabReq.Fecven ?? cab.Fecven;
            var forpag = cabReq.Forpag > 0 ? cabReq.Forpag : cab.Forpag;
            // Without a general cost center, the header gets 1 and each line uses its own cost
            // center further down.
            var cencos = config.CenCosGral && cabReq.Cencos > 0 ? cabReq.Cencos : (short)1;
            var vended = vendDefault;
            var estado = estadoDefault;
            // Currency 1 always has rate 1. Other currencies use the request rate, or 1 when it is
            // zero or negative. For example, currency 2 with rate 0 gives 1, and with rate 350.5
            // gives 350.5.
            var tasa = moneda == 1 || cabReq.Tasa <= 0 ? 1m : cabReq.Tasa;
            var cob = new CobValues { moneda = moneda, tasa = tasa };
            decimal AjustarImporte(decimal v, int dec) => ConvertirAMonedaLocal(v, dec, ref cob);

            cab.Fecha = fecha; cab.Fecven = fecven; cab.Ctacte = cabReq.Ctacte;
            cab.Moneda = moneda; cab.Tasa = tasa;
            cab.Neto1 = AjustarImporte(cabReq.Neto1, 4); cab.Neto2 = AjustarImporte(cabReq.Neto2, 4);
            cab.Nograb = AjustarImporte(cabReq.Nograb, 4); cab.Iva1 = AjustarImporte(cabReq.Iva1, 4); cab.Iva2 = AjustarImporte(cabReq.Iva2, 4);
            // Total: en moneda 1 el que trae la pantalla; si no, netos + no gravado + IVA a 2 decimales.
            cab.Total = moneda == 1 ? cabReq.Total : AjustarImporte(cabReq.Neto1 + cabReq.Neto2 + cabReq.Nograb + cabReq.Iva1 + cabReq.Iva2, 2);
            cab.Descue = AjustarImporte(cabReq.Descue, 4); cab.Pordes = cabReq.Pordes; cab.Strdes = cabReq.Strdes;
            cab.Impint = AjustarImporte(cabReq.Impint, 4); cab.Alicu1 = cabReq.Alicu1; cab.Alicu2 = cabReq.Alicu2;
            cab.Forpag = forpag; cab.Lispre = cabReq.Lispre > 0 ? cabReq.Lispre : cab.Lispre;
            cab.Deposi = deposi; cab.Vended = vended; cab.Estado = estado;
            cab.Texto1 = string.IsNullOrWhiteSpace(cabReq.Texto1) ? null : cabReq.Texto1.Trim();
            cab.Texto2 = string.IsNullOrWhiteSpace(cabReq.Texto2) ? null : cabReq.Texto2.Trim();
            cab.Canti1 = cabReq.Canti1; cab.Canti2 = cabReq.Canti2;
            cab.Observ = string.IsNullOrWhiteSpace(cabReq.Observ) ? null : cabReq.Observ;
            cab.Titula = await ResolverTitulaNoConAsync(ctx, cab.Ctacte, cabReq.Titula);
            cab.Atenci = string.IsNullOrWhiteSpace(cabReq.Atenci) ? null : cabReq.Atenci;
            cab.Nrodes = string.IsNullOrWhiteSpace(cabReq.NroDespacho) ? null : cabReq.NroDespacho.Trim();

            // 4. Reconciliar líneas y composición (padres del registro guardado, no es-hijo).
            var existentes = await ctx.Detmovnoconart.Where(d => d.Numero == numint).ToListAsync();
            // Eshijo null counts as a parent. Only parents are matched against the request's
            // Numint values.
            var padres = existentes.Where(d => !(d.Eshijo ?? false)).ToList();
            // Todo renglón que el request trae con Numint tiene que seguir existiendo: si se borró
            // entre la apertura y este grabado, el cliente lo reviviría.
            var siguen = lineasReq.Where(l => l.Numint > 0).Select(l => l.Numint).ToHashSet();
            // A request line that carries a Numint must match a stored parent row. If it doesn't,
            // that row was deleted after the screen opened it, so the whole save is refused
            // instead of re-creating a row that no longer exists.
            var sigueronIds = siguen.Where(lineaNumint => padres.All(d => d.Numint != lineaNumint)).ToList();
            if (sigueronIds.Count > 0)
            {
                response.Error = "El comprobante cambió mientras lo modificabas (hay renglones que ya no existen). Cerralo y volvé a abrirlo para modificarlo sobre lo último grabado.";
                return response;
            }
            // A stored parent that the request no longer mentions is a removal.
            var quitados = padres.Where(d => !siguen.Contains(d.Numint)).Select(d => d.Numint).ToHashSet();
            if (quitados.Count > 0)
            {
                // No se quita en silencio un renglón con números de serie asignados (movserialesnocon).
                var idsQuitados = quitados.ToList();
                // Only the first article code with assigned serials is reported. Any match blocks
                // the whole modification.
                var conSerie = await ctx.Movserialesnocon.AsNoTracking().Where(ms => idsQuitados.Contains(ms.Nocont))
                    .Join(ctx.Detmovnoconart.AsNoTracking(), ms => ms.Nocont, d => d.Numint, (ms, d) => new { ms, d })
                    .Select(h => h.d.Codart).FirstOrDefaultAsync();
                if (conSerie != null)
                {
                    response.Error = $"El renglón de {conSerie.Trim()} tiene números de serie asignados: no se puede quitar al modificar. Dejalo como está o anulá el comprobante y hacelo de nuevo.";
                    return response;
                }
            }
            // Cada hijo de composición se asigna a su padre; los hijos de un renglón quitado se
            // borran con él.
            var padreDeHijo = ComposicionComprobantesHelper.AsignarHijos(
                existentes.OrderBy(d => d.Numint).Select(d => (d.Numint, d.Eshijo ?? false, d.Numpad ?? 0)));
            // A row is deleted if it is a removed parent, or a child whose parent (as resolved by
            // AsignarHijos) was removed.
            var detAEliminar = existentes.Where(d => quitados.Contains(d.Numint)
                || (padreDeHijo.TryGetValue(d.Numint, out var padre) && quitados.Contains(padre))).ToList();
            // Kept lines (Numint > 0) lose their frozen discounts too, because they are
            // regenerated below from the current policy. New lines have no discounts yet, so they
            // are not in this list.
            var idsConDtos = detAEliminar.Select(d => d.Numint).Concat(siguen).ToList();
            if (idsConDtos.Count > 0)
            {
                // Los dtos congelados de los renglones que se borran o se regraban se eliminan
                // (se vuelven a generar más abajo).
                var dtosViejos = await ctx.Dtos_X_Nocon.Where(d => idsConDtos.Contains(d.Nocont)).ToListAsync();
                if (dtosViejos.Count > 0)
                    ctx.Dtos_X_Nocon.RemoveRange(dtosViejos);
            }
            if (detAEliminar.Count > 0)
            {
                var idsBorrar = detAEliminar.Select(d => d.Numint).ToList();
                // Con el renglón se borran sus vínculos de detconxnoconxart que no son aplicaciones (oricon <> 1).
                var detXNoconAEliminar = await ctx.Detconxnoconxart
                    .Where(x => idsBorrar.Contains(x.Numint) && (x.Oricon ?? 0) != 1)
                    .ToListAsync();
                if (detXNoconAEliminar.Count > 0)
                    ctx.Detconxnoconxart.RemoveRange(detXNoconAEliminar);
                ctx.Detmovnoconart.RemoveRange(detAEliminar);
            }

            var (hijosPorLinea, errorComposicion) = await ComposicionComprobantesHelper.PrepararPorLineaAsync(ctx, config.SolapaHijos, lineasReq, l => l.Codart, l => l.Hijos);
            if (errorComposicion != null)
            {
                response.Error = errorComposicion;
                response.ErroresCampos = [new GrabarNoConErrorCampoDTO { Campo = "lineas", Mensaje = errorComposicion, Tab = "lineas" }];
                return response;
            }
            // Numpad de las composiciones nuevas: sigue al mayor ya grabado en el comprobante.
            var numpadComposicion = existentes.Count > 0 ? existentes.Max(d => d.Numpad ?? 0) : 0;
            // Commissions are computed only for new lines. Existing lines keep their stored
            // Comisi.
            var comisiones = await ResolverComisionesAsync(ctx, lineasReq.Where(l => l.Numint <= 0).ToList());
            // Imp. Int. del renglón: % por código de origen de la línea × impuesto interno unitario
            // × cantidad. Ver ImpIntRenglon.
            var porcentajePorCodigo = await PorcentajesImpIntAsync(ctx, lineasReq);
            var vinculosOrigen = new List<DetconxnoconxartModel>();
            short orden = 1;

            foreach (var linea in lineasReq)
            {
                // The effective header cost center is used when general cost centers are on.
                // Otherwise the line's own value is used, defaulting to 1.
                var cenCosLinea = config.CenCosGral
                    ? (cencos > 0 ? cencos : (short)1)
                    : (linea.Cencos > 0 ? linea.Cencos : (short)1);
                // First cannot throw here: every Numint > 0 in the request was already checked
                // against the stored parents above.
                var existente = linea.Numint > 0 ? padres.First(d => d.Numint == linea.Numint) : null;
                int numintLinea;
                if (existente is not null)
                {
                    // The counter advances once per request line, so a line with no explicit order
                    // gets its position in the request, starting at 1.
                    existente.Orden = linea.Orden > 0 ? linea.Orden : orden;
                    existente.Cantid = linea.Cantid;
                    existente.Codart = linea.Codart.Trim();
                    existente.Descri = linea.Descri;
                    existente.Preuni = AjustarImporte(linea.Preuni, 4);
                    existente.Iva = linea.Iva;
                    existente.Descue = linea.Descue;
                    existente.Strdes = linea.Strdes;
                    existente.Cencos = cenCosLinea;
                    if (linea.Lispre > 0)
                        existente.Lispre = linea.Lispre;
                    existente.Cosrep = linea.Cosrep;
                    existente.Presen = linea.Presen;
                    // Noimpr is rewritten only for rows outside a composition (Numpad 0). For
                    // composition parents it keeps the value set by the NOImprimePadres rule.
                    if ((existente.Numpad ?? 0) == 0)
                        existente.Noimpr = (short)(linea.NoImprime ? 1 : 0);
                    existente.Impint = ImpIntRenglon(porcentajePorCodigo, linea);
                    existente.Deposi = deposi;
                    numintLinea = existente.Numint;

                    var hijosExistentes = existentes
                        .Where(d => padreDeHijo.TryGetValue(d.Numint, out var padre) && padre == existente.Numint)
                        .OrderBy(d => d.Numint).ToList();
                    if (config.SolapaHijos)
                    {
                        await RegrabarHijosComposicionAsync(ctx, existente, hijosPorLinea.GetValueOrDefault(linea),
                            hijosExistentes, config, () => ++numpadComposicion);
                    }
                    else
                    {
                        // Without the children tab the children are not rewritten. They only
                        // follow the parent's new order.
                        foreach (var hijo in hijosExistentes)
                            hijo.Orden = existente.Orden;
                    }
                }
                else
                {
                    numintLinea = await _pkSequenceService.GetNextAsync<DetmovnoconartModel>(ctx);
                    // Ctrcom defaults to the row's own Numint. Stock fields take the header
                    // warehouse and date, and Cprstk is -1.
                    var nueva = new DetmovnoconartModel
                    {
                        Numint = numintLinea,
                        Numero = numint,
                        Orden = linea.Orden > 0 ? linea.Orden : orden,
                        Cantid = linea.Cantid,
                        Codart = linea.Codart.Trim(),
                        Descri = linea.Descri,
                        Preuni = AjustarImporte(linea.Preuni, 4),
                        Iva = linea.Iva,
                        Descue = linea.Descue,
                        Strdes = linea.Strdes,
                        Cencos = cenCosLinea,
                        Lispre = linea.Lispre > 0 ? linea.Lispre : (short)1,
                        Cosrep = linea.Cosrep,
                        Presen = linea.Presen,
                        Peso = linea.Peso,
                        Impint = ImpIntRenglon(porcentajePorCodigo, linea),
                        Ctrcom = linea.Ctrcom > 0 ? linea.Ctrcom : numintLinea,
                        Ubicar = linea.Ubicar > 0 ? linea.Ubicar : 1,
                        Nrodes = linea.Nrodes,
                        Fecent = linea.Fecent,
                        Tara = config.PideTara ? linea.Tara : 0m,
                        Eshijo = false,
                        Gtacom = 0,
                        Gtavta = 0,
                        Tranid = 0,
                        Comisi = comisiones.GetValueOrDefault(linea),
                        Prepar = 0m,
                        Priori = 0,
                        Ajuste = 0m,
                        Valadi = 0m,
                        Noimpr = (short)(linea.NoImprime ? 1 : 0),
                        Numpad = 0,
                        Estado = 0,
                        Usuari = 0,
                        Canhis = 0m,
                        Deposi = deposi, Fecstk = fecha, Cprstk = -1,
                    };
                    ctx.Detmovnoconart.Add(nueva);
                    if (hijosPorLinea.TryGetValue(linea, out var composicion))
                    {
                        // Each new line with children opens its own composition number.
                        nueva.Numpad = ++numpadComposicion;
                        if (config.NOImprimePadres)
                            nueva.Noimpr = 1;
                        foreach (var hijo in composicion)
                        {
                            var hijoPk = await _pkSequenceService.GetNextAsync<DetmovnoconartModel>(ctx);
                            ctx.Detmovnoconart.Add(ComposicionComprobantesHelper.HijoNoContable(nueva, hijo, hijoPk, config.NOImprimeHijos, config.SignoHijosOpuesto));
                        }
                    }
                    // A link is recorded only when both origin Asient and Reglon are positive.
                    // Lines that already existed never get new links here.
                    if (linea.OrigenAsient > 0 && linea.OrigenReglon > 0)
                    {
                        vinculosOrigen.Add(new DetconxnoconxartModel
                        {
                            Asient = linea.OrigenAsient,
                            Reglon = linea.OrigenReglon,
                            Numint = numintLinea,
                            Oricon = 0,
                        });
                    }
                }

                // Discounts are frozen for both kept and new lines, under the Numint each row has
                // after this loop.
                if (politicaActiva && idsPorArticulo.TryGetValue(linea.Codart.Trim(), out var dtosLinea))
                {
                    PoliticaPreciosDtosHelper.AgregarDtosXNocon(ctx, numintLinea, dtosLinea);
                }
                orden++;
            }

            if (config.CargaPrecioXBulto)
                await UnidadesPorBultoArticuloHelper.ActualizarAsync(ctx, lineasReq.Select(l => (l.Codart, l.Unipre)));

            if (vinculosOrigen.Count > 0)
            {
                // The new detail rows are written before the origin links are added, so every link
                // is inserted after the row whose Numint it carries.
                await ctx.SaveChangesAsync();
                ctx.Detconxnoconxart.AddRange(vinculosOrigen);
                await ctx.SaveChangesAsync();
            }

            // 5. Transporte ya asociado: si la pantalla eligió otro (o quitó / cambió) el
            //    transporte, se reemplaza la asociación.
            var transAnteriores = await ctx.Movtransporte.Where(t => t.Nummov == numint).ToListAsync();
            // The previous transport is always removed. A new one is added only when transports
            // are enabled and one is chosen, so clearing the field leaves none.
            if (transAnteriores.Count > 0)
                ctx.Movtransporte.RemoveRange(transAnteriores);
            if (config.ConTransportes && cabReq.Transporte > 0)
            {
                var transId = await _pkSequenceService.GetNextAsync<MovtransporteModel>(ctx);
                ctx.Movtransporte.Add(new MovtransporteModel
                {
                    Numint = transId,
                    Numtra = cabReq.Transporte!.Value,
                    Nummov = numint,
                    Numcho = cabReq.Chofer ?? 0,
                    Numveh = cabReq.Vehiculo ?? 0,
                    Horcar = DateTime.Now.TimeOfDay,
                });
            }

            // 6. Domicilio de la cuenta: ídem (un solo Movnocon_Domicilios por movimiento).
            var domAnteriores = await ctx.Movnocon_Domicilios.Where(d => d.Nocon == numint).ToListAsync();
            // The same pattern applies here: at most one address row is written per movement.
            if (domAnteriores.Count > 0)
                ctx.Movnocon_Domicilios.RemoveRange(domAnteriores);
            if (config.PideDomicilioCuenta && cabReq.DomicilioCuenta is > 0)
            {
                ctx.Movnocon_Domicilios.Add(new Movnocon_DomiciliosModel
                {
                    Nocon = numint,
                    Domici = cabReq.DomicilioCuenta!.Value,
                });
            }

            // 7. Obra: se regraba según lo que trae la cabecera.
            await _obrasNoConService.GrabarMovObraAsync(ctx, config, numint, cabReq.Obra);

            // Everything from the header rewrite onward is written in this save, apart from what
            // the origin-link block already saved.
            await ctx.SaveChangesAsync();
            response.Success = true;
            response.Numint = numint;
            // Item1 is the print choice and Item2 says whether to ask. With no configuration,
            // nothing is set and the answer is no question.
            var impresion = await ImpresionTrasGrabarHelper.ResolverPorNrocomAsync(ctx, codigoComprobante, cab.Nrocom);
            response.SeImprime = impresion?.Item1;
            response.PreguntaSiImprime = impresion?.Item2 ?? false;
            return response;
        }
        catch (Exception ex)
        {
            // Any failure returns an error response instead of throwing. FirebirdErrorHelper's
            // user message wins, and the generic database description is the fallback.
            MyLogger.logger.Error(ex, "Error en ModificarNoAplicadoAsync: {Codigo} numint {Numint}. {DetalleDb}",
                codigoComprobante, numint, SabioAPI.Helpers.FirebirdErrorHelper.Describir(ex));
            response.Error = SabioAPI.Helpers.FirebirdErrorHelper.MensajeParaUsuario(ex) ?? $"No se pudo modificar el comprobante: {ErrorBaseDatos.Describir(ex)}";
            return response;
        }
    }
}
