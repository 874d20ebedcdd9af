/*
 * Computes the signed net of a voucher's applications against pending vouchers, and flags whether
 * anything was applied and whether the applications cancel out. Each line's sign is compared with
 * the origin sign: a line with the same sign subtracts its amount, and a line with the opposite
 * sign adds it. Calcular holds the core logic. CalcularDesdeLineasGrabacion and
 * CalcularDesdePendientes only reshape their DTOs into (Monto, Signo, SaldoReferencia) tuples and
 * pass every option through unchanged. SumarAplicacionesConSigno runs the same loop without
 * surcharge, discount or flags.
 */
using QuataTia.DTOs.CobrosPagos;

namespace QuataTia.Tools;

/// <summary>
/// Backend: Cálculo de Dedtot y reglas transversales de aplicaciones.
/// Fidelidad: docs/REGLAS_NEGOCIO_LEGACY.md (Dedtot perdedor/ganador),
/// SP_A_COB_PAG_RES actColDeudoresProv (rsHayAplic / rsDeudtsCanceladas),
/// módulos Cobro_Mod / Pago_Mod (ProcAcumuladorAplicado).
/// </summary>
public static class ComprobanteAplicacionesCalc
{
    /// <summary>Normaliza el signo del comprobante origen al literal + / -.</summary>
    public static string NormalizarSigno(string signo) =>
        (signo ?? "+").Trim() == "-" ? "-" : "+";

    /// <summary>
    /// Dedtot legacy: perdedor descuenta, ganador suma.
    /// On Precondition: líneas con montos numéricos; signo inicial en +/-.
    /// On Postcondition: devuelve suma con signo del comprobante activo.
    /// </summary>
    public static decimal SumarAplicacionesConSigno(
        string signoComprobanteOrigen,
        System.Collections.Generic.IEnumerable<(decimal Monto, string Signo, decimal SaldoReferencia)> lineas)
    {
        string signoActivo = NormalizarSigno(signoComprobanteOrigen);
        decimal dedtot = 0m;
        foreach ((decimal monto, string signo, decimal saldoRef) in lineas)
        {
            // A line with no amount or no reference balance is ignored. It neither moves the total
            // nor, in Calcular, marks the voucher as having applications.
            if (monto == 0m || saldoRef == 0m)
            {
                continue;
            }

            // Example with origin "+": (100, "+") subtracts 100 and (30, "-") adds 30, giving -70.
            bool esPerdedor = NormalizarSigno(signo) == signoActivo;
            if (esPerdedor)
            {
                dedtot -= monto;
            }
            else
            {
                dedtot += monto;
            }
        }

        return dedtot;
    }

    /// <summary>
    /// Dedtot is the signed net, including surcharge and discount when they apply. HayCancelacion
    /// is true only when some line was applied, the net is exactly zero and esCobrosOPagos is set.
    /// </summary>
    public readonly record struct Resultado(
        decimal Dedtot,
        bool HayAplicaciones,
        bool HayCancelacion);

    /// <summary>
    /// Cálculo completo para guardar / actualizar cabecera.
    /// On Postcondition: HayCancelacion alineado a rsDeudtsCanceladas.
    /// </summary>
    public static Resultado Calcular(
        string signoComprobanteOrigen,
        System.Collections.Generic.IEnumerable<(decimal Monto, string Signo, decimal SaldoReferencia)> lineas,
        decimal recargo = 0m,
        decimal descuento = 0m,
        string? aplicaACuentaEspecifica = null,
        bool esCobrosOPagos = true)
    {
        string signoActivo = NormalizarSigno(signoComprobanteOrigen);
        decimal dedtot = 0m;
        bool hayAplicaciones = false;

        foreach ((decimal monto, string signo, decimal saldoRef) in lineas)
        {
            if (monto == 0m || saldoRef == 0m)
            {
                continue;
            }

            hayAplicaciones = true;
            bool esPerdedor = NormalizarSigno(signo) == signoActivo;
            if (esPerdedor)
            {
                dedtot -= monto;
            }
            else
            {
                dedtot += monto;
            }
        }

        // Surcharge and discount enter the net only when no specific account is given. Continuing
        // the example, recargo 10 and descuento 5 turn -70 into -65.
        if (string.IsNullOrWhiteSpace(aplicaACuentaEspecifica))
        {
            dedtot += recargo - descuento;
        }

        bool hayCancelacion =
            hayAplicaciones &&
            dedtot == 0m &&
            esCobrosOPagos;

        return new Resultado(dedtot, hayAplicaciones, hayCancelacion);
    }

    public static Resultado CalcularDesdeLineasGrabacion(
        string signoComprobanteOrigen,
        System.Collections.Generic.IEnumerable<AplicacionLineaDTO> lineas,
        decimal recargo = 0m,
        decimal descuento = 0m,
        string? aplicaACuentaEspecifica = null,
        bool esCobrosOPagos = true)
    {
        System.Collections.Generic.IEnumerable<(decimal Monto, string Signo, decimal SaldoReferencia)> datos =
            lineas.Select(l =>
            {
                // A line without a reference balance falls back to its applied amount, so it is
                // skipped only when Aplica is also zero. Taking the absolute value changes nothing
                // downstream, since Calcular only tests for zero.
                decimal saldo = l.SaldoReferencia != 0m
                    ? Math.Abs(l.SaldoReferencia)
                    : Math.Abs(l.Aplica);
                return (l.Aplica, l.Signo, saldo);
            });

        return Calcular(
            signoComprobanteOrigen,
            datos,
            recargo,
            descuento,
            aplicaACuentaEspecifica,
            esCobrosOPagos);
    }

    public static Resultado CalcularDesdePendientes(
        string signoComprobanteOrigen,
        System.Collections.Generic.IEnumerable<ComprobantePendienteAplicacionDTO> pendientes,
        decimal recargo = 0m,
        decimal descuento = 0m,
        string? aplicaACuentaEspecifica = null,
        bool esCobrosOPagos = true)
    {
        // Here the pending voucher's Monto serves as the reference balance, so a pending item with
        // zero Monto is ignored even when Aplica is set.
        System.Collections.Generic.IEnumerable<(decimal Monto, string Signo, decimal SaldoReferencia)> datos =
            pendientes.Select(p => (p.Aplica, p.Signo, p.Monto));

        return Calcular(
            signoComprobanteOrigen,
            datos,
            recargo,
            descuento,
            aplicaACuentaEspecifica,
            esCobrosOPagos);
    }
}
