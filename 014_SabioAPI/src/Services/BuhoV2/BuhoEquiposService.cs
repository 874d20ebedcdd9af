using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using QuataTia.DTOs.BuhoV2;
using QuataTia.DTOs.DTOModels;
using SabioAPI.Interfaces;
using SabioAPI.Interfaces.BuhoV2;

namespace SabioAPI.Services.BuhoV2;

/// <summary>Los equipos de trabajo en tiempo real: lo de hoy de cada equipo,
/// su tarea en curso, su último uso y el resumen del taller.</summary>
public partial class BuhoEquiposService : BuhoServiceBase, IBuhoEquiposService
{
    public const string CasoUsoQuitado = "BUHOEQUIPO";
    public const string CasoUsoUnion = "BUHOUNION";
    private const int DiasHistoria = 30;
    private const int MaxDiasPeriodo = 92;

    private readonly ISabioDbContextFactory _dbFactory;
    private readonly IBuhoEquiposEnVivo _enVivo;
    private readonly IBuhoStockService _stock;
    private readonly IUseCaseEventLogService _logs;

    public BuhoEquiposService(
        IHttpContextAccessor httpContextAccessor,
        ISabioDbContextFactory dbFactory,
        IBuhoEquiposEnVivo enVivo,
        IBuhoStockService stock,
        IUseCaseEventLogService logs)
        : base(httpContextAccessor)
    {
        _dbFactory = dbFactory;
        _enVivo = enVivo;
        _stock = stock;
        _logs = logs;
    }

    /// <summary>El resumen en vivo de los equipos: cada equipo con lo de hoy,
    /// su tarea y su último uso, y el agregado del taller.</summary>
    public async Task<EquiposVivoBuhoDTO> VivoAsync()
    {
        if (SinSesion(out var error))
        {
            return new EquiposVivoBuhoDTO() { Success = false, Error = error };
        }

        // Any exception while building the overview is turned into a failed result instead of
        // propagating, so the caller always receives a DTO.
        try
        {
            var ahora = BuhoEquiposTextos.Ahora;
            var hoy = ahora.Date;
            var db = _dbFactory.CreateDbContext(Alias);
            await using (db)
            {
                var datosHoy = await LeerAsync(db, hoy, hoy);
                var historia = await HistoriaAsync(db, hoy);
                var nombres = await NombresAsync(db, datosHoy.Registros.Select(r => r.Usuari)
                    .Concat(historia.Registros.Select(r => r.Usuari)));
                var vivos = _enVivo.Todos(Alias).ToDictionary(v => v.Id);
                // los que aparecen en el registro aunque no estén en vivo, salvo los quitados.
                var ids = vivos.Keys
                    .Concat(datosHoy.Registros.Select(r => r.EquipoId))
                    .Concat(historia.Registros.Select(r => r.EquipoId))
                    .Distinct()
                    .Where(id => !Quitado(id, datosHoy, historia, vivos.GetValueOrDefault(id)))
                    .ToList();
                var equipos = new List<EquipoBuhoDTO>();
                // Adds up the active minutes of every listed machine, including machines that only
                // appear in the records.
                var humoHoy = 0d; // el agregado del resumen de hoy
                foreach (var id in ids)
                {
                    vivos.TryGetValue(id, out var v);
                    var d = datosHoy.De(id);
                    // si el pedido en curso se tomó antes de lo que dice la tarea en vivo,
                    // manda el momento de los eventos.
                    if (v?.Tarea is { Tipo: "pedido", Pedido: { } pedidoTarea })
                    {
                        var tomado = d.Episodios.FirstOrDefault(e => e.Pedido == pedidoTarea && e.Estado == "en-curso" && e.Tomado.HasValue);
                        if (tomado is not null && tomado.Tomado < v.Tarea.Desde)
                        {
                            // The adjustment is written back to the live store as well as to the
                            // local copy, so later reads start from the earlier time taken from
                            // the events.
                            _enVivo.AjustarInicio(Alias, id, pedidoTarea, tomado.Tomado!.Value);
                            v.Tarea.Desde = tomado.Tomado.Value;
                        }
                    }
                    // si el primer registro del mismo día es anterior al inicio en vivo,
                    // se adelanta el inicio.
                    if (v?.ActivoDesde is { } activoTarjetin && d.Registros.Count > 0)
                    {
                        var primero = d.Registros.Min(r => r.Momento);
                        // The start only moves earlier, and only within the same calendar day, so
                        // a record from a previous day never stretches today's active time.
                        if (primero < activoTarjetin && primero.Date == activoTarjetin.Date)
                        {
                            _enVivo.AjustarActivoDesde(Alias, id, primero);
                            v.ActivoDesde = primero;
                        }
                    }
                    // Active minutes are worked out after both adjustments, because they depend on
                    // the possibly earlier start times.
                    var humo = MinutosActivo(d, v, ahora);
                    humoHoy += humo;
                    equipos.Add(new EquipoBuhoDTO
                    {
                        Id = id,
                        Nombre = v?.Nombre ?? UltimoNombre(d.Registros) ?? UltimoNombre(historia.Registros.Where(r => r.EquipoId == id)) ?? id,
                        Modelo = v?.Modelo,
                        Version = v?.Version ?? d.Registros.LastOrDefault()?.Version ?? historia.Registros.LastOrDefault(r => r.EquipoId == id)?.Version,
                        Vivo = v,
                        Hoy = Resumir(d, humo, ahora),
                        Franja = Tramos(d, v, ahora, hoy),
                    });
                    // The last use is only filled in when the machine has no records today;
                    // otherwise today's summary already covers it.
                    if (d.Registros.Count == 0)
                    {
                        // sin registros hoy: el último uso de la historia.
                        var ultimo = historia.Registros.LastOrDefault(r => r.EquipoId == id);
                        if (ultimo is not null)
                        {
                            equipos[^1].UltimoUso = ultimo.Momento;
                            // If the user id has no known name, the operator is left null.
                            equipos[^1].UltimoOperario = nombres.GetValueOrDefault(ultimo.Usuari);
                            // los pedidos terminados el día del último uso.
                            equipos[^1].UltimoUsoPedidos = historia.Episodios.Count(e => e.EquipoId == id
                                && e.Estado == "terminado" && e.Hasta?.Date == ultimo.Momento.Date);
                        }
                    }
                }
                var dto = new EquiposVivoBuhoDTO
                {
                    Ahora = ahora,
                    Equipos = equipos.OrderBy(e => OrdenNatural(e.Nombre), StringComparer.OrdinalIgnoreCase).ToList(),
                    Hoy = Resumir(datosHoy, humoHoy, ahora),
                    // cuántos se han terminado en cada hora del día.
                    PedidosPorHora = Enumerable.Range(0, 24).Select(h => datosHoy.Episodios.Count(
                        e => e.Estado == "terminado" && e.Hasta?.Hour == h)).ToList(),
                    // la curva por horas, redondeada a un decimal.
                    LineasPorHora = PorHora(datosHoy.Episodios, ahora).Select(v => Math.Round(v, 1)).ToList(),
                    RitmoUltimaHora = RitmoVentana(datosHoy.Episodios, ahora.AddHours(-1), ahora),
                    RitmoMes = Ritmo(historia.Episodios),
                    Ultimos = await UltimosAsync(db, datosHoy, nombres, hoy),
                    Faltantes = await FaltantesAsync(datosHoy.Faltantes, 6),
                };
                // lo que se hizo la semana pasada hasta esta misma hora; si no hay
                // nada, no se manda.
                var semanaPasada = hoy.AddDays(-7);
                // Only jobs finished on the same weekday last week, up to the current time of day,
                // count, so the comparison covers an equal stretch of the day; this relies on the
                // history window reaching back at least seven days.
                var episodiosSemana = historia.Episodios.Where(e => e.Hasta?.Date == semanaPasada && e.Hasta.Value.TimeOfDay <= ahora.TimeOfDay).ToList();
                // When nothing matched, SemanaPasada stays unset and is left out of the response.
                if (episodiosSemana.Count > 0)
                {
                    var datosSemana = new Datos();
                    datosSemana.Episodios.AddRange(episodiosSemana);
                    // Zero active minutes are passed because only job counts matter for last
                    // week's comparison.
                    dto.SemanaPasada = Resumir(datosSemana, 0, ahora);
                }
                return dto;
            }
        }
        catch (Exception exception)
        {
            return FallaInesperada<EquiposVivoBuhoDTO>(exception, "Equipos: en vivo", "armar el resumen de los equipos");
        }
    }
}
