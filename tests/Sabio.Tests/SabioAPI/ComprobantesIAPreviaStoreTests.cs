/*
 * Exercises ComprobantesIAPreviaStore over a MemoryCache: items upserted for a session and alias
 * may be applied only in a later turn, and upserting the same Huella again keeps the turn that
 * first prepared it.
 */
using Microsoft.Extensions.Caching.Memory;
using QuataTia.DTOs.RalbeTia;
using SabioAPI.RalbeTia;

namespace Sabio.Tests.SabioAPI;

/// <summary>
/// Borrador del agente de comprobantes: lo preparado en un turno se aplica recién en uno posterior,
/// y un reintento con el mismo contenido no mueve el turno.
/// </summary>
public class ComprobantesIAPreviaStoreTests
{
    /// <summary>
    /// With SizeLimit set, MemoryCache throws on entries that declare no Size, so these tests also
    /// require the store to size what it caches.
    /// </summary>
    private static ComprobantesIAPreviaStore Store() => new(new MemoryCache(new MemoryCacheOptions { SizeLimit = 100 }));

    private static ComprobantesIAPreviaStore.Item Renglon(string turno, string huella) => new()
    {
        Tipo = "tipo", Destino = "FAC", Accion = "alta", Huella = huella, TurnId = turno, Titulo = "FAC",
    };

    [Fact]
    public void Lo_preparado_en_este_turno_no_se_aplica_hasta_el_siguiente()
    {
        var store = Store();
        string alias = "t" + Guid.NewGuid().ToString("N");
        var t1 = new ComprobanteWriteSesion("s", "t1", "ana");
        store.Upsert(t1, alias, Renglon("t1", "h1"));

        Assert.False(store.PuedeAplicar(t1, alias));
        // The same session with TurnId t2 counts as a later turn.
        Assert.True(store.PuedeAplicar(t1 with { TurnId = "t2" }, alias));
        store.Limpiar(t1, alias);
    }

    [Fact]
    public void Mismo_contenido_conserva_el_turno_y_contenido_nuevo_toma_el_actual()
    {
        var store = Store();
        string alias = "t" + Guid.NewGuid().ToString("N");
        var t1 = new ComprobanteWriteSesion("s", "t1", "ana");
        var t2 = t1 with { TurnId = "t2" };
        store.Upsert(t1, alias, Renglon("t1", "h1"));

        // Same Huella h1: the item keeps TurnId t1, so t2 may apply it; a new Huella h2 restamps
        // it with t2 and blocks applying in that turn.
        store.Upsert(t2, alias, Renglon("t2", "h1"));
        Assert.Equal("t1", Assert.Single(store.Items(t2, alias)).TurnId);
        Assert.True(store.PuedeAplicar(t2, alias));

        store.Upsert(t2, alias, Renglon("t2", "h2"));
        Assert.Equal("t2", Assert.Single(store.Items(t2, alias)).TurnId);
        Assert.False(store.PuedeAplicar(t2, alias));
        store.Limpiar(t1, alias);
    }
}
