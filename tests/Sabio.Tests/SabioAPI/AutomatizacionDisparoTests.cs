using QuataTia.DTOs.Agenda;
using SabioAPI.Services.Agenda.Automatizaciones;

namespace Sabio.Tests.SabioAPI;

/// <summary>Qué evento dispara una automatización (AutomatizacionesService.Coincide).</summary>
public class AutomatizacionDisparoTests
{
    private static AutomatizacionEvento Cambio(string cambiaron, short usuario = 7)
        => new("demo", DateTime.UtcNow, "tabla", usuario, Tabla: "CLIENTES", Operacion: "cambio", Texto: "Cliente Pérez",
            Datos: new Dictionary<string, object> { ["CAMBIARON"] = cambiaron });

    [Fact]
    public void Un_cambio_en_la_tabla_dispara_solo_si_cambio_un_campo_pedido_del_usuario_pedido()
    {
        var e = new AutomatizacionEventoDTO
        {
            Oido = "tabla", Tabla = " clientes ", Operaciones = ["cambio"], Campos = ["LIMITE"], Usuarios = [7]
        };

        Assert.True(AutomatizacionesService.Coincide(e, Cambio("NOMBRE,limite")));
        Assert.False(AutomatizacionesService.Coincide(e, Cambio("NOMBRE")));
        Assert.False(AutomatizacionesService.Coincide(e, Cambio("LIMITE", usuario: 8)));
        Assert.False(AutomatizacionesService.Coincide(e, Cambio("LIMITE") with { Operacion = "alta" }));
        Assert.False(AutomatizacionesService.Coincide(e, Cambio("LIMITE") with { Oido = "grabacion" }));
    }
}
