using BE_Tesoreria;
using Comunes;
using SylaVel;

namespace Sabio.Tests.BE;

/// <summary>
/// Reglas de tesorería en que se apoyan los trabajos de BE_Tesoreria (canje de cheques, depósitos,
/// traspaso y cierre de cajas): los códigos que escriben y las marcas que buscan.
/// </summary>
public class BETesoreriaReglasTests
{
    [Fact]
    public void Canje_y_deposito_usan_los_codigos_de_tipo_de_movimiento()
    {
        var ctz = new Entorno().CTZ;
        Assert.Equal(10, ctz._TIPMOV_.CANJEADO);          // AUTOASIENTO.AUTONUM del canje
        Assert.Equal(9, ctz._TIPMOV_.DIFERENCIA_CANJE);   // AUTOASIENTO.AUTONUM de la diferencia de canje
        Assert.Equal(9, ctz._TIPMOV_.DEPOSITO);           // MOVBANCOS.TIPMOV_ de un depósito
        Assert.Equal((int)FuncionesComunes.EEstadosCheques.ecCanjeado, ctz._ESTADO_.CANJEADO);
        Assert.Equal(5, (int)FuncionesComunes.EEstadosCheques.Efectivo); // filas de efectivo: TIPMOV = 5
    }

    [Fact]
    public void Los_renglones_se_asientan_en_D_o_H_como_en_contabilidad()
    {
        var ctz = new Entorno().CTZ;
        Assert.Equal(new[] { "D", "H" }, Entorno.DebeHaber);
        Assert.Equal("D", ctz.T_DEBE);
        Assert.Equal("H", ctz.T_HABER);
        Assert.NotEqual(ctz.T_DEBE, ctz.T_HABER); // invertir un lado da siempre el otro
    }

    [Fact]
    public void Una_caja_abierta_se_marca_con_la_fecha_1900_01_01()
    {
        var en = new Entorno();
        // Las dos formas con que se busca una caja abierta (FCIERRE) dan la misma fecha.
        Assert.Equal("'" + en.FechaMinimaSQL + " 00:00:00'", CB.DateAndTime(new DateTime(1900, 1, 1)));
        Assert.Equal(CB.True(), CB.Str(true));
        Assert.Equal(CB.False(), CB.Str(false));
        Assert.NotEqual(CB.True(), CB.False());
    }
}
