/*
 * Supports the implementations service with demo lookups, status lists and the writes behind
 * creating and linking an implementation. The Playground snapshot from Demos is keyed by alias and
 * turned into demo DTOs; when events are supplied, the access state is also derived from them.
 * Faltantes reads the implementation, its demo, plan and progress to build an ordered to-do list.
 * GrabarNuevaAsync saves a new implementation with its steps and first event inside one
 * transaction. VincularAsync, PasosAsync, Cumplir, Empezar and AgregarEventoAsync only change
 * tracked entities, so the caller must call SaveChanges. The two lookups at the end read without
 * tracking and apply the open-state filter in memory.
 */
using Comunes;
using SabioAPI;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SabioAPI.Interfaces;
using QuataTia;
using SabioDbContext;
using QuataTia.DTOs.Implementaciones;
using QuataTia.DTOs.Playground;
using QuataTia.Implementaciones;
using QuataTia.Piezas;
using SabioAPI.Services.Playground;

namespace SabioAPI.Services.Implementaciones;

public sealed partial class ImplementacionesService : ServiceErrorBase, IImplementacionesService
{
    /// <summary>La foto del Playground por alias: con ella se muestra cuánta vida
    /// le queda a cada demo. Si no se puede leer (Firebird ausente, etc.), se
    /// sigue sin ella: la pantalla de las implementaciones no se cae por la lista
    /// de demos.</summary>
    private Dictionary<string, PlaygroundDemoDTO> Demos()
    {
        // If the Playground read fails, the exception is logged as a warning and swallowed, so
        // callers just find no demo for any alias.
        try
        {
            // Aliases are grouped after trimming and ignoring case, so "Acme " and "acme" collapse
            // into one entry instead of making ToDictionary throw on a duplicate key; the first
            // demo of each group wins, and lookups with the lowercased form from AliasDe still
            // match.
            return playground.Listar().Demos.GroupBy(d => d.Alias.Trim(), StringComparer.OrdinalIgnoreCase)
                      .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "Implementaciones: no se pudieron leer las demos del Playground");
            // The empty fallback keeps the same case-insensitive comparer, so lookups behave the
            // same as with a real snapshot.
            return new Dictionary<string, PlaygroundDemoDTO>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Returns null for a blank alias; otherwise it returns the trimmed lowercase form, which is
    /// the same form VincularAsync stores.
    /// </summary>
    private static string? AliasDe(ImplementacionesModel fila)
        => string.IsNullOrWhiteSpace(fila.Alias) ? null : fila.Alias.Trim().ToLowerInvariant();

    /// <summary>La demo con el estado de su acceso: el acceso generado cuenta desde
    /// la última vinculación, y el envío desde el último acceso generado.</summary>
    private ImplementacionDemoDTO ADemo(PlaygroundDemoDTO d, List<ImplementacionEventoDTO> eventos)
    {
        // The latest DEMO event marks the most recent link to a demo; it is null if the
        // implementation was never linked.
        DateTime? vinculada = eventos.Where(e => e.Tipo == "DEMO").Select(e => (DateTime?)e.Fecha).Max();
        // Only ACCESO events at or after that link count, so an access made for an earlier demo is
        // ignored; e.g. a link on day 10 with accesses on days 8 and 12 gives day 12, and with no
        // link every ACCESO counts.
        DateTime? generado = eventos.Where(e => e.Tipo == "ACCESO" && (vinculada is null || e.Fecha >= vinculada))
            .Select(e => (DateTime?)e.Fecha).Max();
        // An ENVIADO only counts if it is at or after the latest counted access; with no generated
        // access, enviado stays null even if older ENVIADO events exist.
        DateTime? enviado = generado is null
            ? null
            : eventos.Where(e => e.Tipo == "ENVIADO" && e.Fecha >= generado).Select(e => (DateTime?)e.Fecha).Max();
        // The base mapping is built first and only the two access fields are overwritten.
        ImplementacionDemoDTO demo = ADemo(d);
        demo.AccesoGenerado = generado;
        demo.AccesoEnviado = enviado;
        return demo;
    }

    /// <summary>
    /// This overload leaves AccesoGenerado and AccesoEnviado at their defaults, so Faltantes treats
    /// such a demo as having no access sent.
    /// </summary>
    private ImplementacionDemoDTO ADemo(PlaygroundDemoDTO d)
    {
        return new ImplementacionDemoDTO
        {
            APedido = d.APedido,
            ConIa = d.ConIa,
            Alias = d.Alias,
            Nombre = d.Nombre,
            Base = d.Base,
            ModeloNombre = string.IsNullOrWhiteSpace(d.Modelo) ? null : NombrePlantilla(d.Modelo),
            Tipo = PlaygroundTipos.Nombre(d.Tipo),
            Motor = MotorDe(d.Alias),
            Creada = d.Creada,
            Vence = d.Vence,
            DiasParaVencer = (d.Vence.Date - DateTime.Today).Days,
            Lista = d.Lista,
            Respondidas = d.Respondidas,
            Preguntas = d.Preguntas,
            Trabajando = d.Trabajando
        };
    }

    /// <summary>
    /// Reports POSTGRES only when the company config for the alias exists and says Postgres; a
    /// missing config or any other engine falls back to FIREBIRD.
    /// </summary>
    private string MotorDe(string alias)
        => empresas.ObtenerConfigPorAlias(alias)?.Motor == SabioAPI.GlobalUsings.MotorBase.Postgres ? "POSTGRES" : "FIREBIRD";

    /// <summary>
    /// Postgres counts as available purely when the Playground config has a non-blank Postgres key.
    /// </summary>
    private bool PostgresDisponible()
        => !string.IsNullOrWhiteSpace(PlaygroundRutas.Config(configuracion).Postgres.Clave);

    /// <summary>El motor pedido, si se lo puede usar: PostgreSQL sólo cuando el
    /// servidor tiene su clave configurada.</summary>
    private string? MotorElegido(string motor)
    {
        // The result is null for an unknown engine, or for POSTGRES when no key is configured, so
        // callers must treat null as a rejected choice.
        string normal = ImplementacionMotores.Normalizar(motor);
        return normal switch
        {
            "FIREBIRD" => normal,
            "POSTGRES" when PostgresDisponible() => normal,
            _ => null
        };
    }

    private static string NombrePlantilla(string plantilla)
    {
        // The name comes from the first match in this order: a Playground model gives "Rubro ·
        // Subrubro", then a piece catalog entry gives its name, and otherwise the trimmed key
        // itself is returned.
        string clave = plantilla.Trim();
        PlaygroundCatalogo.Modelo? modelo = PlaygroundCatalogo.BuscarModelo(clave);
        if (modelo is not null)
        {
            return modelo.Rubro + " · " + modelo.Subrubro;
        }
        return CatalogoPiezas.Buscar(clave)?.Nombre ?? clave;
    }

    /// <summary>
    /// Qué falta para que la implementación avance, como líneas para quien la
    /// lleva.
    /// </summary>
    private static List<ImplementacionFaltaDTO> Faltantes(ImplementacionDTO i,
        ImplementacionDemoDTO? demo, ImplementacionPlanDTO plan, ImplementacionAvanceDTO avance)
    {
        // Items appear in the order these checks add them, which is the order the person in charge
        // sees.
        var faltan = new List<ImplementacionFaltaDTO>();
        // Si ya se cerró, no hay nada que pedirle a nadie.
        if (!ImplementacionEstados.Abierta(i.Estado))
        {
            return faltan;
        }
        // This local helper appends to faltan, so every check below only decides whether to add an
        // item and with which texts.
        void Falta(string clave, string icono, string titulo, string detalle, string? listar, string? boton, bool alerta)
        {
            faltan.Add(new ImplementacionFaltaDTO { Clave = clave, Icono = icono, Titulo = titulo,
                Detalle = detalle, Listar = listar, Boton = boton, Alerta = alerta });
        }
        if (i.Estado == "PEDIDA")
        {
            Falta("tomar", "user", "Tomar el pedido",
                string.IsNullOrEmpty(i.Contacto)
                    ? $"Pidió su demo el {i.Alta:dd/MM}. Contactalo y tomalo para empezar."
                    : $"Pidió su demo el {i.Alta:dd/MM}. Contactalo ({i.Contacto}) y tomalo para empezar.",
                "tomar", "Tomar", true);
        }
        if (i.Cuenta is null)
        {
            Falta("cuenta", "building", "Vincular la cuenta del CRM",
                "Sin la cuenta no se puede armar su plan en el Planner.",
                "editar", "Completar", false);
        }
        // Pending requests skip this item, since they already carry the "tomar" item and linking a
        // demo fills in the implementer.
        if (i.Implementador is null && i.Estado != "PEDIDA")
        {
            Falta("implementador", "user", "Elegir quién implementa", "Todavía no tiene implementador.",
                "editar", "Completar", false);
        }
        // The three demo cases exclude each other: no alias yet, an alias whose demo is missing
        // from the snapshot (which also happens when Demos fell back to empty), or a demo that is
        // present.
        if (i.Alias is null)
        {
            Falta("demo", "layers", "Crear la demo", "Todavía no tiene una demo en el Playground.", "demo",
                "Crear o vincular", false);
        }
        else if (demo is null)
        {
            Falta("demo", "layers", "La demo ya no está en el Playground",
                $"«{i.Alias}» venció o se borró. Vinculá otra o creá una nueva.", "demo",
                "Crear o vincular", true);
        }
        else
        {
            if (!demo.Lista)
            {
                Falta("demo-base", "alert-triangle", "La base de la demo no responde",
                    "El alias o el archivo de la base no están: revisala en el Playground.", "playground",
                    "Abrir en el Playground", true);
            }
            // A negative day count means expired, 0 to 5 days raises a warning, and anything
            // beyond 5 adds nothing; e.g. 1 gives "La demo vence mañana" and 3 gives "La demo
            // vence en 3 días".
            if (demo.DiasParaVencer < 0)
            {
                Falta("demo-vence", "clock", $"La demo venció el {demo.Vence:dd/MM}",
                    "Extendela en el Playground antes de que se borre.", "playground",
                    "Abrir en el Playground", true);
            }
            else if (demo.DiasParaVencer <= 5)
            {
                Falta("demo-vence", "clock",
                    demo.DiasParaVencer == 0 ? "La demo vence hoy" : demo.DiasParaVencer == 1 ? "La demo vence mañana"
                        : $"La demo vence en {demo.DiasParaVencer} días",
                    $"Vale hasta el {demo.Vence:dd/MM}. Se extiende desde el Playground.", "playground",
                    "Abrir en el Playground", true);
            }
            // The access is only asked for once the demo base responds; the title changes
            // depending on whether an access was already generated but not sent.
            if (demo.Lista && demo.AccesoEnviado is null)
            {
                Falta("acceso", "send",
                    demo.AccesoGenerado is null ? "Mandarle el acceso al cliente" : "Mandarle el acceso que ya se generó",
                    "Su propio usuario y su clave para entrar a la demo: no son los del equipo.",
                    "acceso", "Armar el acceso", false);
            }
            if (!demo.ConIa)
            {
                Falta("demo-ia", "sparkles", "Selrovik no contesta en la demo",
                    "La demo nació sin clave de IA. La de las demos se carga en la configuración del servidor (Playground, IA de las demos) y vale para las que se creen después; a ésta se le carga en su empresa.",
                    null, null, false);
            }
        }
        if (i.Estado != "PEDIDA")
        {
            // El relevamiento recién suma cuando la implementación ya está andando:
            // un pedido que acaba de llegar todavía no lo muestra.
            if (avance.Respondidas < avance.Preguntas || avance.SinConfirmar > 0)
            {
                // Unanswered questions take priority over unconfirmed ones; e.g. 8 of 10 answered
                // with 1 unconfirmed gives "Completar el relevamiento" and "8 de 10 preguntas
                // respondidas; 1 se dedujo y falta confirmarla con el cliente."
                string titulo = avance.Respondidas < avance.Preguntas
                    ? "Completar el relevamiento"
                    : "Confirmar el relevamiento con el cliente";
                string detalle = $"{avance.Respondidas} de {avance.Preguntas} preguntas respondidas" +
                    (avance.SinConfirmar == 0 ? "."
                        : avance.SinConfirmar == 1 ? "; 1 se dedujo y falta confirmarla con el cliente."
                        : $"; {avance.SinConfirmar} se dedujeron y falta confirmarlas con el cliente.");
                Falta("relevamiento", "clipboard-list", titulo, detalle, "relevamiento", "Abrir el relevamiento", false);
            }
        }
        // Configuration and pieces are only checked from step 4 onward and only while the demo
        // exists, because both counts refer to the linked alias.
        if (demo is not null && i.PasoActual >= 4)
        {
            if (avance.Configuradas < avance.Configurar)
            {
                Falta("configuracion", "settings", "Configurar lo relevado",
                    $"{avance.Configuradas} de {avance.Configurar} respuestas ya están configuradas en «{i.Alias}».",
                    "configuracion", "Abrir la configuración", false);
            }
            if (avance.PiezasConectadas < avance.PiezasLleva)
            {
                Falta("piezas", "layers", "Conectar las piezas",
                    $"{avance.PiezasConectadas} de {avance.PiezasLleva} piezas que lleva ya están conectadas en «{i.Alias}».",
                    "piezas", "Abrir las piezas", false);
            }
        }
        // Plan items need a linked account and no plan warning; with zero tasks the plan must be
        // built, otherwise only overdue tasks produce an item.
        if (i.Cuenta is not null && plan.Aviso is null)
        {
            if (plan.Tareas == 0)
            {
                Falta("plan", "list-checks", "Armar el plan en el Planner",
                    "Una tarea por paso, cada una con su checklist.", "plan", "Armar el plan", false);
            }
            else if (plan.Vencidas > 0)
            {
                Falta("plan-vencidas", "alert-triangle",
                    plan.Vencidas == 1 ? "Una tarea del plan está vencida" : $"{plan.Vencidas} tareas del plan están vencidas",
                    plan.Proxima is null ? "Abrí el plan para ponerlas al día." : "La más atrasada: " + plan.Proxima + ".",
                    "planner", "Abrir el plan", true);
            }
        }
        // The departure date is only asked for while the implementation is in CURSO.
        if (i.Salida is null && i.Estado == "CURSO")
        {
            Falta("salida", "calendar", "Acordar la fecha de salida",
                "Con la fecha, las tareas del plan salen con su vencimiento.", "editar", "Completar", false);
        }
        return faltan;
    }

    /// <summary>Crea la implementación con sus pasos y su evento de alta,
    /// todo en una transacción y dentro de la estrategia de ejecución (el motor
    /// puede reintentar): si algo falla a mitad de camino, no queda una
    /// implementación a medias.
    ///
    /// El número del evento se reserva por fuera de la transacción: así un
    /// reintento no deja la secuencia corrida.</summary>
    private async Task GrabarNuevaAsync(SabioDbContext.SabioDbContext db, ImplementacionesModel fila,
        string tipoEvento, string detalle, int usuario, CancellationToken ct)
    {
        // The number is reserved once, before the retrying block, so every retry reuses the same
        // event number.
        int numero = await pk.GetNextAsync<Impl_EventosModel>(db, ct);
        int evento = numero;
        IExecutionStrategy strategy = db.Database.CreateExecutionStrategy();
        await strategy.ExecuteAsync(async () =>
        {
            // Each attempt starts from an empty tracker, so entities left over from a failed
            // attempt are not inserted twice.
            db.ChangeTracker.Clear();
            IDbContextTransaction tx = await db.Database.BeginTransactionAsync(ct);
            try
            {
                db.Implementaciones.Add(fila);
                // The implementation row is saved on its own first; its Numero is read after this
                // save for the steps and the event.
                await db.SaveChangesAsync(ct);
                // One step is seeded per definition: step 1 starts in CURSO from the creation
                // date, and the rest start as PENDIENTE with no dates.
                foreach (ImplementacionPasoDef paso in ImplementacionPasos.Todos)
                {
                    db.Impl_Pasos.Add(new Impl_PasosModel
                    {
                        Implem = fila.Numero,
                        Paso = (short)paso.Numero,
                        Estado = paso.Numero == 1 ? "CURSO" : "PENDIENTE",
                        Desde = paso.Numero == 1 ? fila.Fecalta : null
                    });
                }
                db.Impl_Eventos.Add(new Impl_EventosModel
                {
                    Numero = evento, Implem = fila.Numero, Fecha = fila.Fecalta, Tipo = tipoEvento,
                    Detalle = Recortar(detalle, 400), Usuari = UsuarioONulo(usuario)
                });
                await db.SaveChangesAsync(ct);
                // If anything throws before this commit, the finally block disposes the
                // uncommitted transaction, which rolls it back, and the exception reaches the
                // strategy, which may retry.
                await tx.CommitAsync(ct);
            }
            finally
            {
                if (tx is not null) { await tx.DisposeAsync(); }
            }
        });
        // Se libera también del lado exitoso: lo grabado quedó en el tracker y
        // volvería a insertarse en la próxima operación del mismo contexto.
        db.ChangeTracker.Clear();
    }

    /// <summary>Evento fuera de la transacción del alta.</summary>
    private async Task AgregarEventoAsync(SabioDbContext.SabioDbContext db, int implementacion, string tipo,
        string detalle, int usuario, CancellationToken ct)
    {
        // The event is only added to the tracker and nothing is saved here, so the caller's
        // SaveChanges persists it along with its other changes.
        int numero = await pk.GetNextAsync<Impl_EventosModel>(db, ct);
        int eventoNumero = numero;
        db.Impl_Eventos.Add(new Impl_EventosModel
        {
            Numero = eventoNumero, Implem = implementacion, Fecha = DateTime.Now, Tipo = tipo,
            Detalle = Recortar(detalle, 400), Usuari = UsuarioONulo(usuario)
        });
    }

    /// <summary>Los pasos de la implementación, sembrándolos si les falta
    /// alguno (una implementación creada antes de que existieran todos).</summary>
    private static async Task<List<Impl_PasosModel>> PasosAsync(SabioDbContext.SabioDbContext db, int numero,
        CancellationToken ct)
    {
        // The existing steps are loaded tracked, so changes made to them later by Cumplir or
        // Empezar are saved by the caller.
        List<Impl_PasosModel> pasos = await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions
            .ToListAsync(db.Impl_Pasos.Where(p => p.Implem == numero), ct);
        // Every definition without a matching step gets a PENDIENTE row, added both to the context
        // and to the returned list, so callers can find it right away.
        foreach (ImplementacionPasoDef d in ImplementacionPasos.Todos.Where(d => pasos.All(p => p.Paso != d.Numero)))
        {
            var nuevo = new Impl_PasosModel { Implem = numero, Paso = (short)d.Numero, Estado = "PENDIENTE" };
            db.Impl_Pasos.Add(nuevo);
            pasos.Add(nuevo);
        }
        // The list is returned sorted by step number, whatever order the query and the seeding
        // produced.
        return pasos.OrderBy(p => p.Paso).ToList();
    }

    /// <summary>Completa el paso, con su fecha de terminado.</summary>
    private static void Cumplir(Impl_PasosModel paso, DateTime ahora)
    {
        // A step already HECHO is left untouched, so completing it again keeps its original dates.
        if (ImplementacionPasoEstados.Normalizar(paso.Estado) == "HECHO")
        {
            return;
        }
        paso.Estado = "HECHO";
        paso.Desde ??= ahora;
        paso.Hasta = ahora;
    }

    /// <summary>Marca el paso como en curso. No retrasa uno ya cumplido.</summary>
    private static void Empezar(Impl_PasosModel paso, DateTime ahora)
    {
        // Only PENDIENTE steps start; steps in CURSO or HECHO keep their state and dates.
        if (ImplementacionPasoEstados.Normalizar(paso.Estado) != "PENDIENTE")
        {
            return;
        }
        paso.Estado = "CURSO";
        paso.Desde = ahora;
        paso.Hasta = null;
    }

    /// <summary>
    /// Vincula la demo a la implementación: guarda su alias (y su plantilla y
    /// motor si faltaban), pasa un pedido a en curso, cumple el primer paso,
    /// empieza el segundo y deja el evento.
    /// </summary>
    private async Task VincularAsync(SabioDbContext.SabioDbContext db, ImplementacionesModel fila,
        PlaygroundDemoDTO demo, string detalle, int usuario, CancellationToken ct)
    {
        // One timestamp is shared by completing step 1 and starting step 2, so the dates line up
        // exactly.
        DateTime ahora = DateTime.Now;
        // The alias is stored trimmed and lowercased, matching AliasDe and the case-insensitive
        // comparisons in the lookups.
        fila.Alias = demo.Alias.Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(fila.Plantilla) && !string.IsNullOrWhiteSpace(demo.Modelo))
        {
            // The template is only filled when it was empty, and it is cut to 40 characters.
            fila.Plantilla = Recortar(demo.Modelo.Trim(), 40);
        }
        if (string.IsNullOrWhiteSpace(fila.Motor))
        {
            fila.Motor = MotorDe(fila.Alias);
        }
        // A pending request moves to CURSO, and the implementer is filled in only when none was
        // set.
        if (ImplementacionEstados.Normalizar(fila.Estado) == "PEDIDA")
        {
            fila.Estado = "CURSO";
            fila.Implementador ??= UsuarioONulo(usuario);
        }
        List<Impl_PasosModel> pasos = await PasosAsync(db, fila.Numero, ct);
        // These First calls rely on PasosAsync having just seeded every definition, which includes
        // steps 1 and 2.
        Cumplir(pasos.First(p => p.Paso == 1), ahora);
        Empezar(pasos.First(p => p.Paso == 2), ahora);
        // No save happens in this method; the caller's SaveChanges persists the alias, the steps
        // and the event together.
        await AgregarEventoAsync(db, fila.Numero, "DEMO", detalle, usuario, ct);
        await TraerCuestionarioDeLaDemoAsync(fila.Alias, db, fila.Numero, ct);
    }

    /// <summary>La implementación abierta más reciente de una cuenta, si la hay.</summary>
    private static async Task<ImplementacionesModel?> AbiertaDeCuentaAsync(SabioDbContext.SabioDbContext db,
        int cuenta, CancellationToken ct)
    {
        // All of the account's rows are read without tracking; the open-state filter and the
        // newest-first pick by Fecalta then run in memory.
        return (await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.AsNoTracking(db.Implementaciones)
            .Where(i => i.Cuenta == cuenta)
            .ToListAsync(ct))
            .Where(i => ImplementacionEstados.Abierta(i.Estado))
            .OrderByDescending(i => i.Fecalta).FirstOrDefault();
    }

    /// <summary>La implementación abierta que tiene vinculada esta demo, si la
    /// hay.</summary>
    private static async Task<ImplementacionesModel?> DuenaDeLaDemoAsync(SabioDbContext.SabioDbContext db,
        string aliasDemo, CancellationToken ct)
    {
        // Every row with a non-blank alias is read; the trimmed, case-insensitive match and the
        // open-state filter run in memory, and with no ordering the first match found is returned.
        List<ImplementacionesModel> candidatas = await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions
            .AsNoTracking(db.Implementaciones)
            .Where(i => i.Alias != null && i.Alias != "")
            .ToListAsync(ct);
        return candidatas.FirstOrDefault(i => ImplementacionEstados.Abierta(i.Estado)
            && string.Equals(i.Alias!.Trim(), aliasDemo, StringComparison.OrdinalIgnoreCase));
    }
}
