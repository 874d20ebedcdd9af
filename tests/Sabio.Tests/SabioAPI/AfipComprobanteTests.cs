using System.Reflection;
using SabioAPI.Services.Afip;
using SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// What an electronic invoice tells AFIP (CaeWsfeService, its builders are private: by reflection): the VAT
// breakdown (one entry per rate with amount and base, rate coded from the PORIVA parameters, converted at the
// exchange rate) and the perceptions charged on the voucher (provincial, municipal, national).
public class AfipComprobanteTests
{
    private static readonly Dictionary<string, ParametrosModel> Parametros = new()
    {
        ["PORIVA21"] = new ParametrosModel { Codigo = "PORIVA21", Numer1 = 21m, Numer2 = 5m },
        ["PORIVA105"] = new ParametrosModel { Codigo = "PORIVA105", Numer1 = 10.5m, Numer2 = 4m },
    };

    private static object? Llamar(string metodo, params object[] args) =>
        typeof(CaeWsfeService).GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

    private static T Valor<T>(object o, string propiedad) => (T)o.GetType().GetProperty(propiedad)!.GetValue(o)!;

    private static int Codigo(object o) => Convert.ToInt32(o.GetType().GetProperty("Id")!.GetValue(o));

    [Fact]
    public void Una_entrada_de_iva_por_alicuota_con_su_codigo_afip_y_en_la_moneda_del_comprobante()
    {
        var mov = new MovcontablesModel { Neto1 = 1000m, Iva1 = 210m, Alicu1 = 21m, Neto2 = 200m, Iva2 = 21m, Alicu2 = 10.5m };

        var iva = ((Array)Llamar("ConstruirAlicuotasIva", mov, 2d, Parametros)!).Cast<object>().ToList();

        Assert.Equal(2, iva.Count);
        Assert.Equal(5, Codigo(iva[0]));
        Assert.Equal(105d, Valor<double>(iva[0], "Importe"));
        Assert.Equal(500d, Valor<double>(iva[0], "BaseImp"));
        Assert.Equal(4, Codigo(iva[1]));
        Assert.Equal(10.5d, Valor<double>(iva[1], "Importe"));
        Assert.Equal(100d, Valor<double>(iva[1], "BaseImp"));
    }

    [Fact]
    public void Sin_iva_no_va_el_arreglo()
        => Assert.Null(Llamar("ConstruirAlicuotasIva", new MovcontablesModel { Neto1 = 1000m, Iva1 = 0m }, 1d, Parametros));

    [Fact]
    public void Las_percepciones_van_como_tributos_provinciales_municipales_y_nacionales()
    {
        var mov = new MovcontablesModel
        {
            Retdgr = 30m, Dednet = 1000m, Dedali = 3m,     // IIBB
            Retgan = 5m, Dedne2 = 1000m, Dedal2 = 0.5m,    // municipal
            Retiva = 15m, Dednog = 500m, Dedper = 3m,      // IVA
        };

        var tributos = ((Array)Llamar("ConstruirTributos", mov, 1d, (short)201)!).Cast<object>().ToList();

        Assert.Equal(new[] { 2, 3, 1 }, tributos.Select(Codigo));
        Assert.Equal(new[] { 30d, 5d, 15d }, tributos.Select(t => Valor<double>(t, "Importe")));
        Assert.Equal(new[] { 1000d, 1000d, 500d }, tributos.Select(t => Valor<double>(t, "BaseImp")));
        // Las FCE (tipos 201 en adelante) llevan la descripción de cada tributo.
        Assert.Equal(new[] { "IIBB", "Muni.", "IVA" }, tributos.Select(t => Valor<string>(t, "Desc")));
        Assert.Null(Llamar("ConstruirTributos", new MovcontablesModel(), 1d, (short)1));
    }
}
