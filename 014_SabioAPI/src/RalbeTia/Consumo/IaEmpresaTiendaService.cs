using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.RalbeTia.Consumo;

/// <summary>
/// El tablero de la IA de la empresa: el gasto de cada plantilla de la tienda, el reparto del cupo y los
/// permisos de sus usuarios.
///
/// El consumo sale de <see cref="ConsumoIaMensual"/>, por mes.
/// </summary>
public sealed class IaEmpresaTiendaService : ServiceErrorBase
{
    private readonly ISabioDbContextFactory _bases;
    private readonly IaEmpresaPermisosService _permisos;
    private readonly ConsumoIaMensual _consumo;
    private readonly CupoIa _cupo;
    private readonly RepartoCupoIa _reparto;
    private readonly MiembrosTienda _tienda;

    public IaEmpresaTiendaService(
        ISabioDbContextFactory bases,
        IaEmpresaPermisosService permisos,
        ConsumoIaMensual consumo,
        CupoIa cupo,
        RepartoCupoIa reparto,
        MiembrosTienda tienda)
    {
        _bases = bases;
        _permisos = permisos;
        _consumo = consumo;
        _cupo = cupo;
        _reparto = reparto;
        _tienda = tienda;
    }

    /// <summary>
    /// Lo que se pone por delante: el nombre que lee el administrador y el código que usa la cuenta. El código
    /// no se escribe aquí: sale de la misma lista que lee el agente, para que las dos no se separen nunca.
    /// </summary>
    private static readonly (string Oficio, string Nombre, string Ayuda)[] Oficios =
    {
        ("agent.usar", "Usar Selrovik", "Lo suyo: cuenta corriente, pedidos, compras y comprobantes."),
        ("agent.doc.leer", "Ayuda del sistema", "La documentación, para explicarle cómo se usa la tienda."),
        ("agent.codigo.leer", "Código del sistema", "Lo lee para razonar; nunca se lo muestra."),
    };

    /// <summary>
    /// La pantalla completa del tablero. Una sola llamada: el administrador entra a verla cada tanto y no
    /// vale la pena poblarla a pedazos.
    /// </summary>
    public async Task<IaTiendaDTO> LeerAsync(string alias, DateOnly mes, CancellationToken ct)
    {
        try
        {
            var topes = _cupo.TopesDe(alias);
            var reparto = await _reparto.LeerAsync(alias, ct);
            var tienda = await _tienda.LeerAsync(alias, ct);
            // A null company cap and a cap of zero both count as having no cap, so every
            // percentage of the cap below comes out null.
            var tieneCupo = topes.Empresa is > 0;

            //Los casos de uso se aseguran antes de leer quién tiene qué permiso.
            await _permisos.AsegurarCasosDeUsoAsync(alias);
            // The codes follow the order of Oficios. The index i in the Oficios projection depends
            // on that order, so the two lists must never be reordered apart.
            var codigos = (from o in Oficios select RalbeTiaCapabilityCodes.Resolver(o.Oficio).Codigo)
                .ToList();

            IaTiendaDTO respuesta;
            await using (var baseDeDatos = _bases.CreateDbContext(alias))
            {
                var plantillas = tienda.Plantillas.ToList();
                var usuarios = await baseDeDatos.Usuarios.AsNoTracking()
                    .Where(u => plantillas.Contains(u.Numero))
                    .Select(u => new { u.Numero, u.Login, u.Nombre, u.Habili, u.Esroot })
                    .ToListAsync(ct);

                var fuentes = await IaEmpresaPermisosService.FuentesAsync(baseDeDatos, codigos, ct);

                var grupos = await baseDeDatos.Grupos.AsNoTracking()
                    .Select(g => new { g.Numero, g.Nombre })
                    .ToListAsync(ct);
                // A null group name becomes empty, and the Grupos list of each row filters empty
                // names out.
                var nombreGrupo = grupos.ToDictionary(g => g.Numero, g => (g.Nombre ?? string.Empty).Trim());

                //El consumo del mes, por mail del usuario.
                var consumo = _consumo.DeEmpresa(alias, mes);
                // The total covers every row of the month, including mails that match no member.
                // Participacion is therefore the members' share of all spending, not of their own
                // spending.
                var total = consumo.Sum(f => f.Usd);

                //Quien lo hizo se agrupa por persona: el mismo mail desde varios lugares es un solo miembro.
                var porUsuario = consumo
                    .Where(f => tienda.PorMail.ContainsKey(f.Usuario))
                    .GroupBy(f => tienda.PorMail[f.Usuario])
                    .Select(g => (Miembro: g.Key, Uso: CupoIa.Juntar(g.Key.Mail, g)))
                    .ToList();
                var deSus = porUsuario.Sum(x => x.Uso.Usd);

                // Null when there is no company cap, so the screen can tell "no cap" apart from "0
                // %".
                double? PctDelCupo(decimal usd) => tieneCupo ? Pct(usd, topes.Empresa!.Value) : null;
                // Returns a percentage of the company cap with one decimal; for example, 50 USD
                // against a cap of 200 gives 25.0. Null for a missing or non-positive amount.
                decimal? PctDeSuTope(decimal? usd) =>
                    tieneCupo && usd is > 0 ? Math.Round(usd.Value / topes.Empresa!.Value * 100, 1) : null;

                respuesta = new IaTiendaDTO
                {
                    Success = true,
                    Mes = mes.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture),
                    SeRenueva = mes.AddMonths(1).ToDateTime(TimeOnly.MinValue),
                    TieneCupo = tieneCupo,
                    CadaDeSabio = PctDeSuTope(topes.Usuario),
                    UsoDelCupo = PctDelCupo(deSus),
                    Participacion = Pct(deSus, total),
                    Consultas = porUsuario.Sum(x => x.Uso.Consultas),
                    Oficios = Oficios.Select(
                        (o, i) => new IaOficioDTO
                        {
                            Codigo = codigos[i],
                            Nombre = o.Nombre,
                            Seccion = i == 0 ? string.Empty : "Consultar",
                            Ayuda = o.Ayuda,
                        })
                        .ToList(),
                };

                foreach (var u in usuarios)
                {
                    var miembros = tienda.Miembros.Where(m => m.Plantilla == u.Numero).ToList();
                    var usos = porUsuario.Where(x => x.Miembro.Plantilla == u.Numero).ToList();
                    var usd = usos.Sum(x => x.Uso.Usd);
                    var tope = reparto.Plantillas.GetValueOrDefault(RepartoCupoIa.ClavePlantilla(u.Numero));
                    var esRoot = u.Esroot ?? false;
                    //El nombre de la ficha del usuario y, si está sin cargar, el login.
                    var nombre = string.IsNullOrWhiteSpace(u.Nombre)
                        ? (u.Login ?? string.Empty).Trim()
                        : u.Nombre.Trim();

                    //La fila de permisos va embebida en la de la plantilla.
                    var fila = new IaPermisosFilaDTO
                    {
                        Numero = u.Numero,
                        Nombre = nombre,
                        Detalle = (u.Login ?? string.Empty).Trim(),
                        EsSupervisor = esRoot,
                        Grupos = fuentes.GruposDe(u.Numero)
                            .Select(g => nombreGrupo.GetValueOrDefault(g) ?? string.Empty)
                            .Where(x => x.Length > 0)
                            .Order()
                            .ToList(),
                        Estado = fuentes.EstadosDe(u.Numero, esRoot, codigos),
                    };

                    respuesta.Plantillas.Add(new IaTiendaPlantillaDTO
                    {
                        Numero = u.Numero,
                        Nombre = nombre,
                        Login = (u.Login ?? string.Empty).Trim(),
                        EsUsuarioInterno = u.Numero > 0 && u.Habili != true,
                        Clientes = miembros.Count(m => m.Tipo == "1"),
                        Vendedores = miembros.Count(m => m.Tipo == "2"),
                        Proveedores = miembros.Count(m => m.Tipo == "3"),
                        Permisos = fila,
                        CadaModo = tope?.Cada == -1m
                            ? "sin"
                            : tope?.Cada is null ? "sabio" : "porcentaje",
                        CadaPorcentaje = tope?.Cada is > 0 and var uno ? uno : null,
                        JuntosPorcentaje = tope?.Juntos is > 0 and var dos ? dos : null,
                        UsoDelCupo = PctDelCupo(usd),
                        Participacion = Pct(usd, total),
                        Consultas = usos.Sum(x => x.Uso.Consultas),
                        Usaron = usos.Count,
                    });
                }

                //Las plantillas con más miembros primero, y después por nombre.
                respuesta.Plantillas = respuesta.Plantillas
                    .OrderByDescending(p => p.Clientes + p.Vendedores + p.Proveedores)
                    .ThenBy(p => p.Nombre, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();

                //Cada miembro que usó la IA, del que más gastó al que menos.
                respuesta.Externos = porUsuario
                    .OrderByDescending(x => x.Uso.Usd)
                    .ThenByDescending(x => x.Uso.Consultas)
                    .Select(x =>
                    {
                        // The cap in USD that applies to this member given the company, user and
                        // template caps. UsoDeSuTope is only computed when it is positive.
                        var tope = RepartoCupoIa.TopeCadaUsd(reparto, topes.Empresa, topes.Usuario,
                            x.Miembro.Plantilla);
                        return new IaTiendaExternoDTO
                        {
                            Tipo = x.Miembro.Tipo switch
                            {
                                "2" => "vendedor",
                                "3" => "proveedor",
                                _ => "cliente", //el tipo de la tienda, sin uno, viene a cuenta de cliente
                            },
                            Cuenta = x.Miembro.Cuenta,
                            Nombre = x.Miembro.Nombre,
                            Plantilla = x.Miembro.Plantilla,
                            TopePorcentaje = PctDeSuTope(tope),
                            UsoDelCupo = PctDelCupo(x.Uso.Usd),
                            UsoDeSuTope = tope is > 0 ? Pct(x.Uso.Usd, tope.Value) : null,
                            Participacion = Pct(x.Uso.Usd, total),
                            Consultas = x.Uso.Consultas,
                            Ultima = x.Uso.Ultima,
                        };
                    })
                    .ToList();
            }

            return respuesta;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            MyLogger.logger.Error(ex, "IA de la empresa: no se pudo leer la tienda de {Alias}", alias);
            return new IaTiendaDTO
            {
                Success = false,
                Error = CreateGenericError("No se pudo leer la IA de la tienda.", ex, 500),
            };
        }
    }

    /// <summary>
    /// Guarda los topes por plantilla y devuelve la pantalla ya releída: si un tope no entra (está fuera de
    /// rango o es de una plantilla que no existe), se lo dice y no se guarda ninguno; así la pantalla nunca
    /// queda a medio grabar. Si no vino ninguno, es una lectura.
    /// </summary>
    public async Task<IaTiendaDTO> GrabarAsync(string alias, IaTiendaTopesDTO cambio, CancellationToken ct)
    {
        var cambios = cambio.Plantillas ?? [];
        if (cambios.Count == 0)
        {
            // An empty batch stores nothing and returns the current month.
            return await LeerAsync(alias, CupoIa.MesActual(), ct);
        }

        // This is checked before any database read, because the template caps are percentages of
        // this company cap.
        if (_cupo.TopesDe(alias).Empresa is not > 0)
        {
            //Sin cupo de la empresa no hay sobre qué repartir los topes.
            return Fallo("Tu empresa no tiene un cupo mensual de IA: los topes se reparten sobre ese cupo. "
                + "Pedíselo a Sabio.");
        }

        //Solo se aceptan topes de usuarios que existen y son plantilla en la tienda.
        var tienda = await _tienda.LeerAsync(alias, ct);
        var numeros = cambios.Select(c => c.Numero).Distinct().ToList();
        await using (var db = _bases.CreateDbContext(alias))
        {
            var existen = await db.Usuarios.AsNoTracking()
                .Where(u => numeros.Contains(u.Numero))
                .Select(u => u.Numero)
                .ToListAsync(ct);
            // A number is rejected if the user does not exist or is not a template in the tienda.
            // Only the first rejected number is reported.
            var no = numeros.Where(n => !existen.Contains(n) || !tienda.Plantillas.Contains(n)).ToList();
            if (no.Count > 0)
            {
                return Fallo($"El usuario {no[0]} no es plantilla de nadie en la tienda.");
            }
        }

        var reparto = await _reparto.LeerAsync(alias, ct);
        //Se trabaja sobre una copia del reparto que se leyó.
        var nuevo = new RepartoCupoIa.Reparto
        {
            Todos = reparto.Todos,
            Usuarios = new Dictionary<string, decimal>(reparto.Usuarios, StringComparer.Ordinal),
            Plantillas = new Dictionary<string, RepartoCupoIa.TopePlantilla>(reparto.Plantillas, StringComparer.Ordinal),
        };
        foreach (var c in cambios)
        {
            var tope = new RepartoCupoIa.TopePlantilla();
            switch (c.CadaModo)
            {
                case "sin":
                    // After marking "sin", it falls through to the "sabio" step so the together
                    // cap of the same change is still read.
                    tope.Cada = -1m; //que no consuma IA ninguno de los suyos
                    goto case "sabio";
                case "porcentaje":
                    // Out of range or missing returns at once, and nothing in the batch is saved.
                    if (Valido(c.CadaPorcentaje) is not { } uno)
                    {
                        return Fallo($"El tope de cada uno va entre {0.5m:0.#} % y 100 % del cupo.");
                    }
                    tope.Cada = uno;
                    goto case "sabio";
                case "sabio":
                    // When no together cap is sent, Juntos stays unset. One that is sent but out
                    // of range rejects the batch.
                    if (c.JuntosPorcentaje is not null)
                    {
                        if (Valido(c.JuntosPorcentaje) is not { } dos)
                        {
                            return Fallo(
                                $"El tope de todos juntos va entre {0.5m:0.#} % y 100 % del cupo.");
                        }
                        tope.Juntos = dos;
                    }
                    break;
                default:
                    return Fallo($"El tope de cada uno va entre {0.5m:0.#} % y 100 % del cupo.");
            }

            var clave = RepartoCupoIa.ClavePlantilla(c.Numero);
            // A template with neither cap goes back to the Sabio default by removing its key.
            if (tope.Cada is null && tope.Juntos is null)
            {
                nuevo.Plantillas.Remove(clave); //todo de Sabio: se borra la fila en vez de guardar topes vacíos
                continue;
            }
            nuevo.Plantillas[clave] = tope;
        }

        // There is a single save, only after every change passed validation. A returned message
        // means the save failed.
        if (await _reparto.GuardarAsync(alias, nuevo, ct) is { } error)
        {
            return new IaTiendaDTO { Success = false, Error = CreateGenericError(error, null, 500) };
        }
        // Re-reads the current month so the response shows what was stored.
        return await LeerAsync(alias, CupoIa.MesActual(), ct);
    }

    /// <summary>Un valor entre el mínimo que se guarda y el 100: el que no entra queda fuera del reparto</summary>
    private static decimal? Valido(decimal? pct) =>
        pct is { } v && v >= 0.5m && v <= 100 ? Math.Round(v, 1) : null;

    /// <summary>La parte del total, en porcentaje. 0 si no se sabe el total: no hay división sin divisor</summary>
    private static double Pct(decimal parte, decimal todo) =>
        todo > 0 ? (double)Math.Round(parte / todo * 100, 1) : 0d;

    private static IaTiendaDTO Fallo(string mensaje) => new()
    {
        Success = false,
        Error = CreateParameterError(mensaje),
    };
}
