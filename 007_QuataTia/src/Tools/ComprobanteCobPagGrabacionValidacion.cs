/*
 * Checks a collection or payment request against its voucher configuration entirely in memory. It
 * returns the first problem as a Spanish user-facing message, or null when everything passes.
 * ValidarMediosYConfiguracion is the main entry and checks, in this fixed order: configured
 * surcharge and discount codes, third-party cheques, own cheques, card coupons, free ledger lines,
 * discounts, transfers and the applied total. config.Tipo compared with TipoCobros or TipoPagos
 * decides which rules run. The other public methods can also be called on their own, and the
 * private helpers label lines and join missing-field names into one sentence.
 */
using QuataTia.DTOs.CobrosPagos;
using QuataTia.DTOs.Configuration;

namespace QuataTia.Tools;

/// <summary>
/// Validaciones en memoria para /rest/cobros (sin base de datos).
/// Reglas: REGLAS_NEGOCIO_LEGACY.md, plan-cobros-paso5b.md.
/// </summary>
public static class ComprobanteCobPagGrabacionValidacion
{
    /// <summary>
    /// Filtra las cajas habilitadas según la lista de números separados por comas.
    /// Si no hay filtro, devuelve todas.
    /// </summary>
    public static System.Collections.Generic.List<T> FiltrarCajasHabilitadas<T>(
        System.Collections.Generic.IEnumerable<T> cajas,
        System.Func<T, short> obtenerNumero,
        string? cajasHabiliStr)
    {
        // The source is materialized once, so both the unfiltered returns and the filter work on
        // the same list.
        var lista = cajas.ToList();
        if (string.IsNullOrWhiteSpace(cajasHabiliStr))
        {
            return lista;
        }

        // Example: " 1, 3,x" keeps {1, 3}. Entries that are unparsable or outside the short range
        // are dropped silently.
        var permitidas = cajasHabiliStr
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s =>
            {
                if (short.TryParse(s, out short v)) return (short?)v;
                return null;
            })
            .Where(n => n.HasValue)
            .Select(n => n!.Value)
            .ToHashSet();

        // If no entry of the filter parsed, every cash box is returned rather than none.
        if (permitidas.Count == 0)
        {
            return lista;
        }

        return lista.Where(c => permitidas.Contains(obtenerNumero(c))).ToList();
    }

    /// <summary>
    /// Values of config.Tipo for collection and payment vouchers.
    /// </summary>
    public const short TipoCobros = 4;
    public const short TipoPagos = 5;

    public static string? ValidarMontoLimite(
        decimal totalComprobante,
        ComprobanteConfigDTO config)
    {
        // A limit of zero or less means no limit, and a total equal to the limit passes. With a
        // limit of 1000, 1000 passes and 1000.01 fails.
        if (config.MontoLimite > 0m && totalComprobante > config.MontoLimite)
        {
            return $"No debe superar el monto limite de {config.MontoLimite:N2}.";
        }

        return null;
    }

    public static string? ValidarMediosYConfiguracion(
        ComprobanteContableRequestDTO dto,
        ComprobanteConfigDTO config,
        System.Collections.Generic.IReadOnlySet<string>? codigosComprobanteExistentes = null)
    {
        // Any type other than collections takes the payment branches below. The configured codes
        // are checked only when a set of existing codes is passed in, and each code is trimmed
        // before the lookup.
        bool esCobros = config.Tipo == TipoCobros;

        // Recargo/descuento: el código configurado tiene que existir entre los
        // códigos de comprobante conocidos.
        if (!string.IsNullOrWhiteSpace(config.ComproRecargo) &&
            codigosComprobanteExistentes is not null &&
            !codigosComprobanteExistentes.Contains(config.ComproRecargo.Trim()))
        {
            return "Verifique el comprobante de recargo configurado: " +
                   config.ComproRecargo;
        }

        if (!string.IsNullOrWhiteSpace(config.ComproDescuento) &&
            codigosComprobanteExistentes is not null &&
            !codigosComprobanteExistentes.Contains(config.ComproDescuento.Trim()))
        {
            return "Verifique el comprobante de descuento configurado: " +
                   config.ComproDescuento;
        }

        // A positive discount or surcharge needs a configured voucher code, and this runs before
        // the negative check. So a negative amount is only reported once the configuration checks
        // pass.
        if (dto.Descuento > 0m && string.IsNullOrWhiteSpace(config.ComproDescuento))
        {
            return "Hay descuento cargado pero el comprobante no tiene configurado " +
                   "DESCUENTO en comportamientos.";
        }

        if (dto.Recargo > 0m && string.IsNullOrWhiteSpace(config.ComproRecargo))
        {
            return "Hay recargo cargado pero el comprobante no tiene configurado " +
                   "RECARGO en comportamientos.";
        }

        if (dto.Descuento < 0m || dto.Recargo < 0m)
        {
            return "El descuento y el recargo no pueden ser negativos.";
        }

        if (dto.ChequesTerceros is { Count: > 0 })
        {
            // seq counts only cheques with a positive amount, so the positions in messages skip
            // zero or negative rows.
            int seq = 0;
            foreach (Cheque3roLineaDTO ch in dto.ChequesTerceros.Where(c => c.Monto > 0m))
            {
                seq++;
                // For collections, every positive cheque needs bank, number and holder. Its due
                // date is checked only after those are present.
                if (esCobros)
                {
                    var faltantes = new List<string>();
                    if (ch.Banco == 0) faltantes.Add("el banco");
                    if (ch.Numero == 0) faltantes.Add("el número");
                    if (string.IsNullOrWhiteSpace(ch.Titular)) faltantes.Add("el titular");

                    if (faltantes.Count > 0)
                    {
                        return DescribirCheque(ch, seq) +
                               ": falta cargar " + Enumerar(faltantes) + ".";
                    }

                    // El vencimiento no puede ser anterior a 31 días corridos
                    // antes de la fecha del comprobante.
                    if (ch.FechaVencimiento.Date <
                        dto.Fecha.Date.AddDays(-31))
                    {
                        // Boundary example: for a voucher dated 15/06 the minimum is 15/05, so a
                        // cheque due 15/05 passes and one due 14/05 is rejected. Both dates drop
                        // their time of day.
                        DateTime fechaMinima = dto.Fecha.Date.AddDays(-31);
                        return $"{DescribirCheque(ch, seq)}: el vencimiento " +
                               $"({ch.FechaVencimiento:dd/MM/yyyy}) " +
                               $"no puede ser anterior al {fechaMinima:dd/MM/yyyy}.";
                    }
                }
            }
        }

        // En pagos, un cheque de terceros tiene que venir de la cartera (NumInt);
        // un cheque cargado a mano no lo tiene.
        if (!esCobros && dto.ChequesTerceros is { Count: > 0 })
        {
            // In payments a cheque is accepted only when NumInt is positive, which marks it as
            // taken from the portfolio.
            int sec = 0;
            foreach (Cheque3roLineaDTO ch in dto.ChequesTerceros.Where(c => c.Monto > 0m))
            {
                sec++;
                if (ch.NumInt <= 0)
                {
                    return $"{DescribirCheque(ch, sec)}: elegilo de la cartera, en " +
                           "un pago no se cargan cheques nuevos.";
                }
            }
        }

        // No chequebook range table is passed here, so the number-range check of
        // ValidarChequesPropios does not run on this path.
        var errChProp = ValidarChequesPropios(dto, config);
        if (errChProp is not null)
        {
            return errChProp;
        }

        string? errCup = ValidarCupones(dto, esCobros);
        if (errCup is not null)
        {
            return errCup;
        }

        string? errCta = ValidarCuentasContables(dto, config);
        if (errCta is not null)
        {
            return errCta;
        }

        if (dto.Descuentos is { Count: > 0 })
        {
            // Permiso para cargar descuentos en el comprobante.
            if (!config.PermiteCargarDtoCobPag)
            {
                return "No tenés permiso para cargar descuentos en este comprobante.";
            }

            // Zero-amount discount lines are ignored and not counted. The account is checked
            // before the sign, so a negative line without an account reports the missing account.
            int seqD = 0;
            foreach (var dtoD in dto.Descuentos.Where(x => x.Monto != 0m))
            {
                seqD++;
                if (string.IsNullOrWhiteSpace(dtoD.Cuenta))
                {
                    return $"Descuento {seqD}: falta elegir la cuenta contable.";
                }

                // Un importe negativo se rechaza antes de grabar.
                if (dtoD.Monto < 0m)
                {
                    return $"Descuento de la cuenta {dtoD.Cuenta.Trim()}: el importe " +
                           "no puede ser negativo.";
                }
            }
        }

        string? errTur = ValidarTransferencias(dto.Transferencias);
        if (errTur is not null)
        {
            return errTur;
        }

        // A null application list counts as zero applied, and the total is the plain sum of Aplica
        // without any sign logic. The exemption matches "Ajuste de cupones" case-sensitively
        // anywhere in Obsolmedorn, and a null Obsolmedorn never matches.
        decimal aplicadoTot = dto.Aplicaciones?
            .Where(a => a.Aplica != 0m)
            .Sum(a => a.Aplica) ?? 0m;

        // Un ajuste de cupones admite un monto aplicado negativo.
        if (aplicadoTot < 0m &&
            !(dto.Obsolmedorn ?? string.Empty).Contains(
                "Ajuste de cupones", StringComparison.Ordinal))
        {
            return "El monto aplicado no puede ser negativo";
        }

        return null;
    }

    /// <summary>
    /// Cuenta madre configurada por el talonario (#CTAMADRE1#): el comprobante se
    /// contabiliza sobre la cuenta madre — no sobre la elegida — mientras exista.
    /// </summary>
    public static int ResolverCtacteGrabacion(
        int cuentaSeleccionada,
        int numer1Cuenta,
        ComprobanteConfigDTO config,
        bool cuentaMadreExiste,
        out string? error)
    {
        // The caller must check error: when the mother account is missing, the selected account
        // comes back together with the message.
        error = null;
        // Example: with the feature on and numer1Cuenta 500, the result is 500 if that account
        // exists; otherwise it is the selected account plus an error.
        if (!config.ConCtaMadreN1 || numer1Cuenta == 0)
        {
            return cuentaSeleccionada;
        }

        if (!cuentaMadreExiste)
        {
            error = $"Cuenta madre {numer1Cuenta} inexistente ! ";
            return cuentaSeleccionada;
        }

        return numer1Cuenta;
    }

    /// <summary>
    /// Cartera de cheques propios (CHPROP/CHPROPDTA): sólo en un pago, chequera
    /// y número obligatorios, importe positivo, sin repetidos, y el número
    /// dentro del rango de la chequera cuando se conoce.
    /// </summary>
    public static string? ValidarChequesPropios(
        ComprobanteContableRequestDTO dto,
        ComprobanteConfigDTO config,
        System.Collections.Generic.IReadOnlyDictionary<short, (int Desde, int Hasta)>? rangoChequera = null)
    {
        // Rows with zero amount are dropped first, so a list of only zero rows passes even on a
        // non-payment voucher. Negative rows are kept and rejected below.
        var propios = dto.ChequesPropios?.Where(c => c.Monto != 0m).ToList();
        if (propios is null || propios.Count == 0)
        {
            return null;
        }

        if (config.Tipo != TipoPagos)
        {
            return "Los cheques propios sólo se pueden emitir en un comprobante de pago.";
        }

        int seq = 0;
        // Duplicates are keyed by chequebook and number together, so the same number in two
        // different chequebooks is allowed.
        var vistos = new System.Collections.Generic.HashSet<(short, int)>();

        foreach (ChequePropioLineaDTO ch in propios)
        {
            seq++;
            var faltantes = new List<string>();
            if (ch.Chequera == 0) faltantes.Add("la chequera");
            if (ch.Numero == 0) faltantes.Add("el número");

            if (faltantes.Count > 0)
            {
                return DescribirChequePropio(ch, seq) +
                       ": falta cargar " + Enumerar(faltantes) + ".";
            }

            if (ch.Monto < 0m)
            {
                return DescribirChequePropio(ch, seq) +
                       ": el importe no puede ser negativo.";
            }

            if (!vistos.Add((ch.Chequera, ch.Numero)))
            {
                return DescribirChequePropio(ch, seq) +
                       ": está cargado dos veces en este comprobante.";
            }

            // The range is inclusive and is checked only for chequebooks present in the table.
            // With a range of 100 to 150, 150 passes and 151 fails.
            if (rangoChequera is not null &&
                rangoChequera.TryGetValue(ch.Chequera, out var rango) &&
                (ch.Numero < rango.Desde || ch.Numero > rango.Hasta))
            {
                return $"{DescribirChequePropio(ch, seq)}: el número está fuera del rango " +
                       $"de la chequera ({rango.Desde} al {rango.Hasta}).";
            }
        }

        return null;
    }

    public static string? ValidarTransferencias(
        System.Collections.Generic.IEnumerable<TransferenciaLineaDTO>? transferencias)
    {
        if (transferencias is null)
        {
            return null;
        }

        int seq = 0;
        // Only transfers with a positive peso amount are checked and numbered.
        foreach (TransferenciaLineaDTO t in transferencias.Where(x => x.Pesos > 0m))
        {
            seq++;
            if (t.NumeroCuentaBanco == 0)
            {
                return $"Transferencia {seq}: falta elegir la cuenta bancaria.";
            }
        }

        return null;
    }

    /// <summary>
    /// Validación de grabación del cupón (Cobro_Mod.cargaColCupones).
    /// En pagos sólo se cancelan cupones de la cartera de tarjetas.
    /// </summary>
    public static string? ValidarCupones(
        ComprobanteContableRequestDTO dto,
        bool esCobros)
    {
        if (dto.CuponesTarjeta is not { Count: > 0 })
        {
            return null;
        }

        int seq = 0;
        foreach (CuponTarjetaLineaDTO cup in dto.CuponesTarjeta.Where(c => c.Monto != 0m))
        {
            seq++;

            // In payments only the portfolio reference is checked; brand, payment type, holder and
            // sign are not validated on this branch.
            if (!esCobros)
            {
                // En un pago sólo se cancelan cupones de la cartera, nunca
                // cupones nuevos.
                if (cup.NumIntCupon <= 0)
                {
                    return $"Cupón {seq}: elegilo de la cartera, en un pago no se " +
                           "cargan cupones nuevos.";
                }

                continue;
            }

            // Collection coupons must have brand, payment type and holder before the negative
            // check runs, so an incomplete negative coupon reports the missing fields.
            var faltantes = new List<string>();
            if (cup.Tarjeta == 0) faltantes.Add("la marca de tarjeta");
            if (cup.TipoPago == 0) faltantes.Add("el tipo de pago");
            if (string.IsNullOrWhiteSpace(cup.Titular)) faltantes.Add("el titular");

            if (faltantes.Count > 0)
            {
                return DescribirCupon(cup, seq) +
                       ": falta cargar " + Enumerar(faltantes) + ".";
            }

            // No pueden guardarse cupones de monto negativo.
            if (cup.Monto < 0m)
            {
                return DescribirCupon(cup, seq) +
                       ": el importe no puede ser negativo.";
            }
        }

        return null;
    }

    /// <summary>
    /// Validación de las líneas contables libres (CtaCobProv/Mod_CtaCobProv /
    /// spGrabaUnCtaCPLibre): la cuenta tiene que estar elegida, el centro de
    /// costo también, el importe no puede ser cero y si la cuenta
    /// trabaja con otra moneda la cotización tiene que ser positiva.
    /// </summary>
    public static string? ValidarCuentasContables(
        ComprobanteContableRequestDTO dto,
        ComprobanteConfigDTO config)
    {
        if (dto.CuentasContables is not { Count: > 0 })
        {
            return null;
        }

        // The voucher type must allow manual ledger lines before any line is looked at; a null or
        // empty list passes regardless.
        if (!config.EsDeCargaComprobantes)
        {
            return "Este comprobante no admite carga manual de cuentas contables.";
        }

        int seq = 0;
        // Unlike the other line types, no line is skipped by amount here. Every line must be
        // complete, and a zero amount is an error.
        foreach (CuentaContableLineaDTO linea in dto.CuentasContables)
        {
            seq++;
            // A line with an account is named by that account; otherwise it is named by its
            // position.
            string detalle = string.IsNullOrWhiteSpace(linea.Cuenta)
                ? $"Línea {seq}"
                : "Cuenta " + linea.Cuenta.Trim();
            if (string.IsNullOrWhiteSpace(linea.Cuenta))
            {
                return $"{detalle}: falta elegir la cuenta contable.";
            }

            if (linea.CentroCosto == 0)
            {
                return $"{detalle}: falta elegir el centro de costo.";
            }

            if (linea.Monto == 0m)
            {
                return $"{detalle}: falta cargar el importe.";
            }

            // Currency 1 needs no rate, and any other currency requires a positive Tasa.
            if (linea.Moneda != 1 && linea.Tasa <= 0m)
            {
                return $"{detalle}: falta cargar la tasa de cambio.";
            }
        }

        return null;
    }

    /// <summary>
    /// These helpers name a line by its number when it has one, and otherwise by its position among
    /// the counted lines.
    /// </summary>
    private static string DescribirCheque(Cheque3roLineaDTO ch, int orden)
        => ch.Numero == 0
            ? $"Cheque {orden} de la lista"
            : $"Cheque Nº {ch.Numero}";

    private static string DescribirChequePropio(ChequePropioLineaDTO ch, int orden)
        => ch.Numero == 0
            ? $"Cheque propio {orden} de la lista"
            : $"Cheque propio Nº {ch.Numero}";

    private static string DescribirCupon(CuponTarjetaLineaDTO cup, int orden)
        => string.IsNullOrWhiteSpace(cup.NumeroCupon)
            ? $"Cupón {orden} de la lista"
            : "Cupón Nº " + cup.NumeroCupon.Trim();

    /// <summary>
    /// Arma la enumeración de campos faltantes para el mensaje: "el banco"; "el
    /// banco y el número"; o "el banco, el número y el titular". Hasta dos faltantes
    /// se unen con "y"; con tres o más, comas en los primeros y "y" antes del último.
    /// </summary>
    private static string Enumerar(List<string> partes) => partes.Count switch
    {
        0 => string.Empty,
        1 => partes[0],
        _ => string.Join(", ", partes.Take(partes.Count - 1)) + " y " + partes[partes.Count - 1],
    };
}
