using QuataTia.DTOs.Agenda;

namespace Sabio.Tests.SabioAPI;

/// <summary>Las reglas de calendario con que la agenda repite sus eventos (AgendaReglas).</summary>
public class AgendaProgramacionTests
{
    private static readonly DateTime Ancla = new(2024, 1, 31, 9, 30, 0); // miércoles 31/1 09:30

    [Fact]
    public void Mensual_el_31_cae_el_ultimo_dia_de_un_mes_mas_corto()
    {
        Assert.True(AgendaReglas.TocaElDia(AgendaRepeticion.Mensual, null, Ancla, new DateTime(2024, 2, 29)));
        Assert.False(AgendaReglas.TocaElDia(AgendaRepeticion.Mensual, null, Ancla, new DateTime(2024, 2, 28)));
        Assert.True(AgendaReglas.TocaElDia(AgendaRepeticion.Mensual, null, Ancla, new DateTime(2024, 4, 30)));
    }

    [Fact]
    public void Dias_habiles_y_semanal_miran_el_dia_de_la_semana()
    {
        Assert.False(AgendaReglas.TocaElDia(AgendaRepeticion.DiasHabiles, null, Ancla, new DateTime(2024, 2, 3))); // sábado
        Assert.True(AgendaReglas.TocaElDia(AgendaRepeticion.DiasHabiles, null, Ancla, new DateTime(2024, 2, 5))); // lunes
        int[] lunesYJueves = [1, 4];
        Assert.True(AgendaReglas.TocaElDia(AgendaRepeticion.Semanal, lunesYJueves, Ancla, new DateTime(2024, 2, 1)));
        Assert.False(AgendaReglas.TocaElDia(AgendaRepeticion.Semanal, lunesYJueves, Ancla, new DateTime(2024, 2, 2)));
        Assert.True(AgendaReglas.TocaElDia(AgendaRepeticion.Nunca, null, Ancla, Ancla.Date));
        Assert.False(AgendaReglas.TocaElDia(AgendaRepeticion.Nunca, null, Ancla, Ancla.Date.AddDays(1)));
    }

    [Fact]
    public void Proxima_es_estrictamente_posterior_y_nunca_antes_del_arranque()
    {
        Assert.Null(AgendaReglas.Proxima(AgendaRepeticion.Nunca, null, Ancla, Ancla.AddDays(-1)));
        // Antes del arranque: la primera es el arranque mismo.
        Assert.Equal(Ancla, AgendaReglas.Proxima(AgendaRepeticion.Diaria, null, Ancla, Ancla.AddDays(-3)));
        // Justo en la hora: pasa al día siguiente, a la misma hora.
        Assert.Equal(Ancla.AddDays(1), AgendaReglas.Proxima(AgendaRepeticion.Diaria, null, Ancla, Ancla));
        // Viernes 2/2 10:00 en días hábiles: el lunes 5/2 a las 09:30.
        Assert.Equal(new DateTime(2024, 2, 5, 9, 30, 0), AgendaReglas.Proxima(AgendaRepeticion.DiasHabiles, null, Ancla, new DateTime(2024, 2, 2, 10, 0, 0)));
        // Anual desde el 29/2: en un año no bisiesto cae el 28/2.
        var bisiesto = new DateTime(2024, 2, 29, 8, 0, 0);
        Assert.Equal(new DateTime(2025, 2, 28, 8, 0, 0), AgendaReglas.Proxima(AgendaRepeticion.Anual, null, bisiesto, bisiesto));
    }

    [Fact]
    public void Ocurrencias_de_un_rango_y_de_un_evento_hecho()
    {
        var item = new AgendaItemDTO { FechaHora = new DateTime(2024, 3, 1, 14, 0, 0), Repeticion = AgendaRepeticion.Semanal, Dias = [5] }; // viernes
        var lista = AgendaReglas.Ocurrencias(item, new DateTime(2024, 2, 20), new DateTime(2024, 3, 20)).ToList();
        Assert.Equal([new DateTime(2024, 3, 1, 14, 0, 0), new DateTime(2024, 3, 8, 14, 0, 0), new DateTime(2024, 3, 15, 14, 0, 0)], lista);

        // Un evento hecho ya no se repite: sale una vez si cae en el rango.
        item.Hecho = true;
        Assert.Single(AgendaReglas.Ocurrencias(item, new DateTime(2024, 2, 20), new DateTime(2024, 3, 20)));
        Assert.Empty(AgendaReglas.Ocurrencias(item, new DateTime(2024, 3, 2), new DateTime(2024, 3, 20)));
    }

    [Fact]
    public void Vencido_y_en_curso_miden_el_fin_con_la_duracion()
    {
        var item = new AgendaItemDTO { FechaHora = new DateTime(2024, 5, 10, 10, 0, 0), Duracion = 30 };
        Assert.Equal(new DateTime(2024, 5, 10, 10, 30, 0), AgendaReglas.Fin(item));
        Assert.False(AgendaReglas.Vencido(item, new DateTime(2024, 5, 10, 10, 29, 0)));
        Assert.True(AgendaReglas.Vencido(item, new DateTime(2024, 5, 10, 10, 30, 0)));
        item.Duracion = 0; // sin duración cuenta un minuto
        Assert.Equal(new DateTime(2024, 5, 10, 10, 1, 0), AgendaReglas.Fin(item));
        item.Hecho = true;
        Assert.False(AgendaReglas.Vencido(item, new DateTime(2024, 6, 1)));
    }
}
