/*
 * Covers how the account-movements print builds its columns and its data table. ColumnasImpresion
 * chooses columns and labels from the filters: debtor or creditor, currency, due days, net
 * amounts, and payment forms. ArmarTablaImpresion fills one row per movement. The balance is
 * copied from each movement, and its column is flagged as not summed, because adding running
 * balances would count amounts twice. The last test checks that each report variant shares its
 * enum value with the account-movements report.
 */
using System.Data;
using QuataTia.DTOs.Cuentas;
using SabioAPI.Services;

namespace Sabio.Tests.SabioAPI;

// The account-movements print (MovimientosCtaCteService): the running balance goes row by row as the
// movements carry it and is never totalled, while debits and credits are; the columns follow the filters.
public class MovimientosCtaCteImpresionTests
{
    /// <summary>
    /// The second movement's balance of 60 is the first one's 100 less a 40 credit. Only the second
    /// movement has an entry date.
    /// </summary>
    private static readonly List<MovimientosCtaCteItemDTO> Movimientos =
    [
        new() { Asient = 1, Fecha = new DateTime(2026, 3, 1), Concepto = "Factura", Debe = 100m, Haber = 0m, Saldo = 100m },
        new() { Asient = 2, Fecha = new DateTime(2026, 3, 5), Concepto = "Recibo", Debe = 0m, Haber = 40m, Saldo = 60m, FecAsi = new DateTime(2026, 3, 6) },
    ];

    [Fact]
    public void El_saldo_de_cada_fila_es_el_del_movimiento_y_no_se_suma()
    {
        var filtros = new MovimientosCtaCteFiltrosDTO { EsDeud = true, Moneda = 1 };
        var columnas = MovimientosCtaCteService.ColumnasImpresion(filtros);
        // FECASI is passed in the third argument. For the first movement, which has no entry date,
        // the cell comes out as DBNull.
        var tabla = MovimientosCtaCteService.ArmarTablaImpresion(Movimientos, columnas, ["FECASI"]);

        // The balances are copied as 100 and 60. They are not recomputed or accumulated.
        Assert.Equal([100m, 60m], tabla.Rows.Cast<DataRow>().Select(r => (decimal)r["SALDO"]));
        Assert.Equal(100m - 40m, (decimal)tabla.Rows[1]["SALDO"]);
        Assert.True(columnas.Single(c => c.Nombre == "SALDO").NoSumar);
        Assert.False(columnas.Single(c => c.Nombre == "DEBE").NoSumar);
        Assert.False(columnas.Single(c => c.Nombre == "HABER").NoSumar);
        Assert.Equal(DBNull.Value, tabla.Rows[0]["FECASI"]);
        Assert.Equal(new DateTime(2026, 3, 6), tabla.Rows[1]["FECASI"]);
    }

    [Fact]
    public void Las_columnas_siguen_a_los_filtros()
    {
        // A debtor in currency 1 with due days gets a DIAS column labelled "Días V." and an OBSERV
        // column, and has no rate or net column.
        var deudorPesos = MovimientosCtaCteService.ColumnasImpresion(new MovimientosCtaCteFiltrosDTO { EsDeud = true, Moneda = 1, DiasVence = 1 });
        Assert.Equal("Días V.", deudorPesos.Single(c => c.Nombre == "DIAS").Etiqueta);
        Assert.Contains(deudorPesos, c => c.Nombre == "OBSERV");
        Assert.DoesNotContain(deudorPesos, c => c.Nombre == "TASA" || c.Nombre == "NETO");

        // A creditor in currency 2 that asks for nets gets the entry date, the rate and the net.
        // It loses OBSERV and DIAS.
        var acreedorDolares = MovimientosCtaCteService.ColumnasImpresion(new MovimientosCtaCteFiltrosDTO { EsDeud = false, Moneda = 2, ConNetos = true });
        Assert.Contains(acreedorDolares, c => c.Nombre == "FECASI");
        Assert.Contains(acreedorDolares, c => c.Nombre == "TASA");
        Assert.Contains(acreedorDolares, c => c.Nombre == "NETO");
        Assert.DoesNotContain(acreedorDolares, c => c.Nombre == "OBSERV" || c.Nombre == "DIAS");

        // With payment forms, the amount column is labelled "Créditos", and the balance is still
        // not summed.
        var formasPago = MovimientosCtaCteService.ColumnasImpresion(new MovimientosCtaCteFiltrosDTO { EsDeud = false, ForPag = true });
        Assert.Equal("Créditos", formasPago.Single(c => c.Nombre == "MONTO").Etiqueta);
        Assert.True(formasPago.Single(c => c.Nombre == "SALDO").NoSumar);
    }

    [Fact]
    public void El_diseno_guardado_de_cada_variante_es_el_de_movimientos_de_cuenta()
    {
        // Each pair is two names for the same enum value, so the variant reads the same saved
        // report design.
        Assert.Equal(global::Comunes.FuncionesComunes.EReportesSistema.eMovCtaCteDeudor, global::Comunes.FuncionesComunes.EReportesSistema.CtaCte_Deu);
        Assert.Equal(global::Comunes.FuncionesComunes.EReportesSistema.eMovCtaCteAcreedorFormasPago, global::Comunes.FuncionesComunes.EReportesSistema.CtaCte_Acr_FPag);
    }
}
