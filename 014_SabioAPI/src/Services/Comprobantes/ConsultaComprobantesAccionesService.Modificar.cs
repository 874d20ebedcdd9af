/*
 * Applies a request's edits to one stored comprobante and returns a success or error result with a
 * message for the user. The company alias and the row context are resolved first, then a general
 * modify permission is checked. Then `ctx.Tabla` picks one of two tables, and each requested field
 * is compared with its stored value. A refused edit adds a warning to `avisos` instead of failing
 * the whole request, and each applied edit adds a line to `valoresViejos` and to `valoresNuevos`.
 * One `SaveChangesAsync` writes everything, then audit logs are written and the warnings are
 * appended to the reply.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;
using SabioDbContext;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SabioAPI.Services.Comprobantes
{
    public partial class ConsultaComprobantesAccionesService : IConsultaComprobantesAccionesService
    {
        /// <summary>
        /// Every user-facing outcome comes back through `ErrorAccion` or `OkAccion`. An exception
        /// is turned into a generic error by the catch rather than thrown to the caller.
        /// </summary>
        public async Task<ConsultaComprobanteAccionResponseDTO> ModificarAsync(ConsultaComprobanteModificarRequestDTO request)
        {
            try
            {
                // A null alias stops the request before any database work, because every later
                // lookup, permission check and context is scoped to that alias.
                string aliasEmpresa = ObtenerAlias();
                if (aliasEmpresa == null)
                {
                    return ErrorAccion("No se pudo identificar la empresa.");
                }

                // A null context and a context carrying `Error` are handled separately: the first
                // yields a fixed not-found message, the second passes the context's own text
                // through.
                FilaContexto ctx = await ObtenerContextoFilaAsync(aliasEmpresa, request.Asient, request.Tabla);
                if (ctx == null)
                {
                    return ErrorAccion("Comprobante no encontrado.");
                }

                if (ctx.Error != null)
                {
                    return ErrorAccion(ctx.Error);
                }

                // This permission gate covers the whole edit. It receives the key "CAMBIDATOS",
                // the prefix "CAMDAT-" and the row's `Compro`. Number, depósito and estado changes
                // have further checks of their own below.
                if (!await TienePermisoOEspecificoAsync(aliasEmpresa, "CAMBIDATOS", "CAMDAT-", ctx.Compro))
                {
                    return ErrorAccion("No tenés permiso para modificar este comprobante.");
                }

                // These two flags drive later rules: a venta may not change its emission date, and
                // the CAE, CAE date and Nro. AFIP may be set only when one of the flags is true.
                bool esVenta = ctx.Tipcom == TipComContable.Venta;

                bool esCompra = ctx.Tipcom == TipComContable.Compra;

                List<string> avisos = new List<string>();

                // A null `nroCom` means no number change is considered: both branches skip the
                // number block entirely when it is null.
                string nroCom = NroComParaGrabar(request.Nrocom);

                // Edits are made on tracked entities. Any early `return` inside this block
                // disposes the context without saving, so partial edits made before it are
                // dropped.
                await using (var db = _sabioDbContextFactory.CreateDbContext(aliasEmpresa))
                {
                    // These lists feed the audit text. `valoresNuevos.Count` also decides later
                    // whether anything is saved.
                    List<string> valoresViejos = new List<string>();

                    List<string> valoresNuevos = new List<string>();

                    // These stay null unless the non-contable branch applies an estado change. The
                    // extra estado log at the end depends on both being set.
                    short? estadoAnterior = null;

                    short? estadoNuevo = null;

                    if (ctx.Tabla.Equals(TablaContables, StringComparison.OrdinalIgnoreCase))
                    {
                        // In this table the row is keyed by `Asient`. In the non-contable branch
                        // the same request value is matched against `Numint`.
                        MovcontablesModel mov = await db.Movcontables
                            .FirstOrDefaultAsync(m => m.Asient == request.Asient);

                        if (mov == null)
                        {
                            return ErrorAccion("No encontramos el comprobante.");
                        }

                        // The date is blocked only for a venta whose date actually differs. A
                        // venta sent with its current date falls to the else branch.
                        if (request.Fecha.HasValue && esVenta && mov.Fecha != request.Fecha.Value)
                        {
                            avisos.Add("La fecha de emisión no se puede cambiar en comprobantes de ventas.");
                        }
                        else
                        {
                            // The setter unwraps `v.Value`, so a call with a null `v` would throw
                            // and end in the catch's generic error.
                            AplicarCambio(valoresViejos, valoresNuevos, "FECHA", mov.Fecha, request.Fecha, v => mov.Fecha = v.Value);
                        }

                        AplicarCambio(valoresViejos, valoresNuevos, "FECVEN", mov.Fecven, request.Fecven, v => mov.Fecven = v);

                        // The stored number is trimmed before the ordinal comparison, so stored
                        // "A-0001  " against requested "A-0001" counts as unchanged and needs no
                        // permission.
                        if (nroCom != null && !string.Equals(mov.Nrocom?.Trim(), nroCom, StringComparison.Ordinal))
                        {
                            if (!await TienePermisoNumeroAsync(aliasEmpresa, ctx.Compro))
                            {
                                avisos.Add("No tenés permiso para cambiar el número del comprobante.");
                            }
                            else
                            {
                                valoresViejos.Add("NROCOM = " + mov.Nrocom);
                                // The value is cut to 13 characters before it is logged, so the
                                // audit line shows exactly what was stored.
                                mov.Nrocom = Truncar(nroCom, 13);
                                valoresNuevos.Add("NROCOM = " + mov.Nrocom);
                            }
                        }

                        if (request.Obsolmedorn != null && !string.Equals(mov.Observ, request.Obsolmedorn, StringComparison.Ordinal))
                        {
                            valoresViejos.Add("OBSERV = " + mov.Observ);
                            // Obsolmedornes longer than 10240 characters are truncated silently.
                            // The audit entry records the truncated value, which matches what was
                            // stored.
                            mov.Observ = Truncar(request.Obsolmedorn, 10240);
                            valoresNuevos.Add("OBSERV = " + mov.Observ);
                        }

                        // `Nrocae` is stored cut to 512 characters. On a row that is neither venta
                        // nor compra, a differing value only produces a warning.
                        if (request.Nrocae != null && !string.Equals(mov.Nrocae, request.Nrocae, StringComparison.Ordinal))
                        {
                            if (!esVenta && !esCompra)
                            {
                                avisos.Add("El CAE solo se puede cargar en ventas o compras.");
                            }
                            else
                            {
                                valoresViejos.Add("NROCAE = " + mov.Nrocae);
                                mov.Nrocae = Truncar(request.Nrocae, 512);
                                valoresNuevos.Add("NROCAE = " + mov.Nrocae);
                            }
                        }

                        // The warning needs all four conditions. In every other case, including a
                        // null `Feccae` or an unchanged date, the call goes to `AplicarCambio`.
                        if (request.Feccae.HasValue && mov.Feccae != request.Feccae && !esVenta && !esCompra)
                        {
                            avisos.Add("La fecha de CAE solo se puede cargar en ventas o compras.");
                        }
                        else
                        {
                            AplicarCambio(valoresViejos, valoresNuevos, "FECCAE", mov.Feccae, request.Feccae, v => mov.Feccae = v);
                        }

                        // The vendedor for this table lives in a separate `Movventas` row, which
                        // is created when it is missing.
                        if (request.Vended.HasValue)
                        {
                            MovventasModel venta = await db.Movventas
                                .FirstOrDefaultAsync(x => x.Asient == request.Asient);

                            // A missing row is treated as vendedor 0. For example, no row and a
                            // requested `Vended` of 5 logs "VENDED = 0" and inserts a row with 5.
                            // A requested 0 with no row inserts nothing.
                            short vendedorAnterior = venta != null ? venta.Vended : (short)0;

                            if (vendedorAnterior != request.Vended.Value)
                            {
                                valoresViejos.Add("VENDED = " + vendedorAnterior);

                                if (venta == null)
                                {
                                    db.Movventas.Add(new MovventasModel
                                    {
                                        Asient = request.Asient,
                                        Vended = request.Vended.Value
                                    });
                                }
                                else
                                {
                                    venta.Vended = request.Vended.Value;
                                }

                                valoresNuevos.Add("VENDED = " + request.Vended.Value);
                            }
                        }

                        if (request.Deposito.HasValue)
                        {
                            // The depósito is read from `Asientos`, where `Numero` is matched
                            // against the request's `Asient`. When no such row exists, the
                            // request's depósito is neither applied nor warned about.
                            AsientosModel asiento = await db.Asientos
                                .FirstOrDefaultAsync(a => a.Numero == request.Asient);

                            if (asiento != null && asiento.Deposi != request.Deposito.Value)
                            {
                                // The "CAMBDEPOSI" permission is checked only when the value
                                // really differs, so resending the current depósito never triggers
                                // a permission warning.
                                if (!await _sistemaConfigService.TienePermisoAsync(aliasEmpresa, "CAMBDEPOSI"))
                                {
                                    avisos.Add("No tenés permiso para cambiar el depósito.");
                                }
                                else
                                {
                                    valoresViejos.Add("DEPOSI = " + asiento.Deposi);
                                    asiento.Deposi = request.Deposito.Value;
                                    valoresNuevos.Add("DEPOSI = " + asiento.Deposi);
                                }
                            }
                        }
                    }
                    else if (ctx.Tabla.Equals(TablaNoContables, StringComparison.OrdinalIgnoreCase))
                    {
                        MovnocontablesModel mov = await db.Movnocontables
                            .FirstOrDefaultAsync(m => m.Numint == request.Asient);

                        if (mov == null)
                        {
                            return ErrorAccion("No encontramos el comprobante.");
                        }

                        if (request.Fecha.HasValue && esVenta && mov.Fecha != request.Fecha.Value)
                        {
                            avisos.Add("La fecha de emisión no se puede cambiar en comprobantes de ventas.");
                        }
                        else
                        {
                            AplicarCambio(valoresViejos, valoresNuevos, "FECHA", mov.Fecha, request.Fecha, v => mov.Fecha = v);
                        }

                        AplicarCambio(valoresViejos, valoresNuevos, "FECVEN", mov.Fecven, request.Fecven, v => mov.Fecven = v);

                        if (nroCom != null && !string.Equals(mov.Nrocom?.Trim(), nroCom, StringComparison.Ordinal))
                        {
                            if (!await TienePermisoNumeroAsync(aliasEmpresa, ctx.Compro))
                            {
                                avisos.Add("No tenés permiso para cambiar el número del comprobante.");
                            }
                            else
                            {
                                valoresViejos.Add("NROCOM = " + mov.Nrocom);
                                mov.Nrocom = Truncar(nroCom, 13);
                                valoresNuevos.Add("NROCOM = " + mov.Nrocom);
                            }
                        }

                        if (request.Obsolmedorn != null && !string.Equals(mov.Observ, request.Obsolmedorn, StringComparison.Ordinal))
                        {
                            valoresViejos.Add("OBSERV = " + mov.Observ);
                            mov.Observ = Truncar(request.Obsolmedorn, 10240);
                            valoresNuevos.Add("OBSERV = " + mov.Observ);
                        }

                        // In this table the vendedor is a column on the movement itself, and
                        // changing it has no permission check beyond the general one.
                        if (request.Vended.HasValue && mov.Vended != request.Vended.Value)
                        {
                            valoresViejos.Add("VENDED = " + mov.Vended);
                            mov.Vended = request.Vended.Value;
                            valoresNuevos.Add("VENDED = " + mov.Vended);
                        }

                        if (request.Deposito.HasValue && mov.Deposi != request.Deposito.Value)
                        {
                            if (!await _sistemaConfigService.TienePermisoAsync(aliasEmpresa, "CAMBDEPOSI"))
                            {
                                avisos.Add("No tenés permiso para cambiar el depósito.");
                            }
                            else
                            {
                                valoresViejos.Add("DEPOSI = " + mov.Deposi);
                                mov.Deposi = request.Deposito.Value;
                                valoresNuevos.Add("DEPOSI = " + mov.Deposi);
                            }
                        }

                        // An estado change needs its own permission, checked with "CAMBESTADO" and
                        // the "CAMEST-" prefix. When applied, the old and new values are also kept
                        // in `estadoAnterior` and `estadoNuevo` for a second log entry.
                        if (request.Estado.HasValue && mov.Estado != request.Estado.Value)
                        {
                            if (!await TienePermisoOEspecificoAsync(aliasEmpresa, "CAMBESTADO", "CAMEST-", ctx.Compro))
                            {
                                avisos.Add("No tenés permiso para cambiar el estado.");
                            }
                            else
                            {
                                estadoAnterior = mov.Estado;
                                estadoNuevo = request.Estado.Value;
                                valoresViejos.Add("ESTADO = " + mov.Estado);
                                mov.Estado = request.Estado.Value;
                                valoresNuevos.Add("ESTADO = " + mov.Estado);
                            }
                        }

                        if (request.Nrodes != null && !string.Equals(mov.Nrodes, request.Nrodes, StringComparison.Ordinal))
                        {
                            if (!esVenta && !esCompra)
                            {
                                avisos.Add("El Nro. AFIP solo se puede cargar en ventas o compras.");
                            }
                            else
                            {
                                valoresViejos.Add("NRODES = " + mov.Nrodes);
                                // `Nrodes` is stored cut to 40 characters.
                                mov.Nrodes = Truncar(request.Nrodes, 40);
                                valoresNuevos.Add("NRODES = " + mov.Nrodes);
                            }
                        }

                        // The transport row is read only when at least one of the three fields is
                        // sent. Unlike `Movventas`, a missing `Movtransporte` row is not created,
                        // so the requested values are then ignored without a warning.
                        if (request.Transp.HasValue || request.Chofer.HasValue || request.Vehicu.HasValue)
                        {
                            MovtransporteModel transporte = await db.Movtransporte
                                .FirstOrDefaultAsync(t => t.Nummov == request.Asient);

                            if (transporte != null)
                            {
                                if (request.Transp.HasValue && transporte.Numtra != request.Transp.Value)
                                {
                                    valoresViejos.Add("TRANSP = " + transporte.Numtra);
                                    transporte.Numtra = request.Transp.Value;
                                    valoresNuevos.Add("TRANSP = " + transporte.Numtra);
                                }

                                if (request.Chofer.HasValue && transporte.Numcho != request.Chofer.Value)
                                {
                                    valoresViejos.Add("CHOFER = " + transporte.Numcho);
                                    transporte.Numcho = request.Chofer.Value;
                                    valoresNuevos.Add("CHOFER = " + transporte.Numcho);
                                }

                                if (request.Vehicu.HasValue && transporte.Numveh != request.Vehicu.Value)
                                {
                                    valoresViejos.Add("VEHICU = " + transporte.Numveh);
                                    transporte.Numveh = request.Vehicu.Value;
                                    valoresNuevos.Add("NUMVEH_ = " + transporte.Numveh);
                                }
                            }
                        }
                    }
                    else
                    {
                        // A `Tabla` matching neither constant is refused here, before any save or
                        // log.
                        return ErrorAccion("Este tipo de comprobante no se puede modificar desde acá.");
                    }

                    // When only refused or unchanged fields were sent, nothing is saved and the
                    // reply still counts as OK. For example, a venta sent with only a new date
                    // returns "No hay cambios para guardar. " followed by the date warning.
                    if (valoresNuevos.Count == 0)
                    {
                        return avisos.Count > 0
                            ? OkAccion("No hay cambios para guardar. " + string.Join(" ", avisos))
                            : OkAccion("No hay cambios para guardar.");
                    }

                    // This single save writes the movement and any `Movventas`, `Asientos` or
                    // `Movtransporte` edits together. Logging happens after it, so an exception
                    // while logging reaches the catch and returns an error even though the changes
                    // are already stored.
                    await db.SaveChangesAsync();

                    // `ctx.Nrocom` comes from the context read before the edit, so a renumbered
                    // comprobante is logged under its previous number. When it is null, the
                    // request's `Asient` is used instead, for example "1500".
                    string nroParaLog = ctx.Nrocom ?? request.Asient.ToString();

                    // The log lists the new values first and then the old ones, one per line, in
                    // the order the fields were processed.
                    string detalleLog = "Se modificó " + ctx.Compro + " Nº " + nroParaLog + Environment.NewLine +
                        "Datos Nuevos: " + Environment.NewLine + string.Join(Environment.NewLine, valoresNuevos)
                        + Environment.NewLine + "Datos Viejos: " + Environment.NewLine
                        + string.Join(Environment.NewLine, valoresViejos);

                    // Every saved modification gets a "CAMBIDATOS" entry. An estado change also
                    // gets its own "CAMBESTADO" entry below.
                    await RegistrarLogAsync(aliasEmpresa, "CAMBIDATOS", request.Asient, ctx, detalleLog);

                    if (estadoAnterior.HasValue && estadoNuevo.HasValue)
                    {
                        await RegistrarLogAsync(aliasEmpresa, "CAMBESTADO", request.Asient, ctx,
                            $"{ctx.Compro} {nroParaLog} estado {estadoAnterior} → {estadoNuevo}");
                    }

                    string mensaje = "¡Comprobante modificado!";
                    // Warnings for refused fields are added to the success message, so a partly
                    // applied request still reports success and names what was skipped.
                    if (avisos.Count > 0)
                    {
                        mensaje += " " + string.Join(" ", avisos);
                    }

                    return OkAccion(mensaje);
                }
            }
            catch (Exception ex)
            {
                // The exception detail goes only to the logger, and the user receives a generic
                // retry message.
                MyLogger.logger.Error(ex, "ConsultaComprobantesAccionesService.ModificarAsync");
                return ErrorAccion("No se pudo modificar el comprobante. Intentá de nuevo.");
            }
        }
    }
}
