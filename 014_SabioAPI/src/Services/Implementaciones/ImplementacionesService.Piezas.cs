using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services.CRM;
using SabioAPI.Services.Playground;
using SabioAPI.Services.Versiones;
using QuataTia.DTOs.CRM;
using QuataTia.DTOs.Implementaciones;
using QuataTia.Implementaciones;
using QuataTia.Piezas;
using QuataTia.Tools;
using SabioDbContext;

namespace SabioAPI.Services.Implementaciones;

/// <summary>
/// Implementaciones — las piezas y el plan. Una pieza es conectar o desconectar UNA familia de
/// <see cref="CatalogoPiezas"/> en la base de la demo. El plan es un grupo de tareas bajo un tipo
/// de la cuenta en el Planner.
/// </summary>
public sealed partial class ImplementacionesService : ServiceErrorBase, IImplementacionesService
{
    /// <summary>
    /// El nombre de la cuenta en el Sabio del cliente, cuando se conoce el número: el renglón del
    /// plan muestra un nombre y no un número que no dice nada.
    /// </summary>
    private static async Task<string> NombreCuentaAsync(SabioDbContext.SabioDbContext db, int cuenta, CancellationToken ct)
    {
        string nombre = await db.Cuentas.AsNoTracking()
            .Where(c => c.Numint == cuenta)
            .Select(c => c.Nombre)
            .FirstOrDefaultAsync(ct);

        return nombre?.Trim();
    }

    /// <summary>El nombre del usuario, igual que en el CRM.</summary>
    private static async Task<string> NombreUsuarioAsync(SabioDbContext.SabioDbContext db, short usuario, CancellationToken ct)
    {
        string nombre = await db.Usuarios.AsNoTracking()
            .Where(u => u.Numero == usuario)
            .Select(u => u.Nombre)
            .FirstOrDefaultAsync(ct);

        return nombre?.Trim();
    }

    /// <summary>
    /// Los datos de cliente: el motor, la fecha de salida y el CUIT. Lo que no se carga no se
    /// valida; lo que se carga tiene que valer.
    /// </summary>
    private static string Validar(ImplementacionGuardarDTO datos)
    {
        if (!string.IsNullOrWhiteSpace(datos.Motor) && !ImplementacionMotores.Vale(datos.Motor))
            return "El motor tiene que ser Firebird o Postgres.";

        // Only the year is checked, 2020 through 2100 inclusive; an empty date is allowed.
        if (datos.Salida is { } salida && (salida.Year < 2020 || salida.Year > 2100))
            return "La fecha de salida no vale.";

        if (!string.IsNullOrWhiteSpace(datos.Cuit) && !CuitHelper.EsCuitValido(datos.Cuit))
            return "El CUIT no vale: tienen que ser 11 dígitos y el último no coincide con los demás.";

        return null;
    }

    /// <summary>El CUIT solo con números, o nada si la cadena no es un CUIT válido.</summary>
    private static string CuitONulo(string cuit) =>
        CuitHelper.EsCuitValido(cuit) ? CuitHelper.SoloDigitos(cuit) : null;

    /// <summary>
    /// El CUIT de la cuenta, como está en el CRM, solo con números. Solo si es válido: uno mal
    /// escrito no va a la demo.
    /// </summary>
    private static async Task<string> CuitDeLaCuentaAsync(SabioDbContext.SabioDbContext db, int cuenta, CancellationToken ct)
    {
        string cuit = await db.Cuentas.AsNoTracking()
            .Where(c => c.Numint == cuenta)
            .Select(c => c.Cuit)
            .FirstOrDefaultAsync(ct);

        return CuitONulo(cuit);
    }

    /// <summary>El número de usuario, si cabe en un short; si no, nada.</summary>
    private static short? UsuarioONulo(int usuario) =>
        usuario is > 0 and <= short.MaxValue ? (short)usuario : null;

    /// <summary>
    /// Junta los espacios de más en uno solo. Con <paramref name="conservarRenglones"/> se
    /// conservan los saltos de renglón y se sacan los renglones vacíos. Lo que pasa del tope se
    /// recorta con puntos suspensivos.
    /// </summary>
    private static string Limpiar(string texto, int tope, bool conservarRenglones = false)
    {
        // With line breaks kept, each line is collapsed on its own and empty lines removed;
        // otherwise all whitespace, newlines included, becomes single spaces.
        string s = conservarRenglones
            ? string.Join('\n', (texto ?? string.Empty).Split('\n').Select(r => string.Join(' ', r.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries)))
                .Where(r => r.Length > 0))
            : string.Join(' ', (texto ?? string.Empty).Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries));

        // An all-whitespace or null input returns null rather than an empty string.
        return s.Length == 0 ? null : Recortar(s, tope);
    }

    /// <summary>
    /// The result is exactly tope characters when cut, e.g. tope 10 keeps 7 characters plus "...";
    /// tope must be at least 3 or the range throws.
    /// </summary>
    private static string Recortar(string texto, int tope) =>
        texto.Length > tope ? texto[..(tope - 3)] + "..." : texto;

    /// <summary>
    /// Conecta o desconecta UNA pieza en la base de la demo y lo anota en la implementación. Lo
    /// que tiene datos y no se puede desarmar queda OCULTO.
    /// </summary>
    private async Task<ImplementacionRelevamientoDTO> ConectarPiezaAsync(string alias, int numero, string pieza, bool conectar, int usuario, CancellationToken ct)
    {
        try
        {
            await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);

            ImplementacionesModel fila = await db.Implementaciones.AsNoTracking()
                .FirstOrDefaultAsync(i => i.Numero == numero, ct);

            if (fila == null)
                return FallaRelevamiento(CreateNotFoundError($"No hay una implementación {numero}."));

            // Closed implementations are refused before any demo database is touched.
            if (!ImplementacionEstados.Abierta(fila.Estado))
                return FallaRelevamiento(CreateParameterError("La implementación está cerrada: sus piezas ya no se cambian."));

            RubroPiezas rubro = RubroDe(fila.Plantilla);
            Pieza def = CatalogoPiezas.Todas(rubro).FirstOrDefault(p =>
                string.Equals(p.Id, pieza?.Trim(), StringComparison.OrdinalIgnoreCase));

            if (def == null)
                return FallaRelevamiento(CreateNotFoundError($"No conozco la pieza «{pieza}»."));

            // Solo las piezas con una conexión escrita se conectan desde acá; las demás se
            // configuran a mano en la base y se anota cómo quedaron.
            if (!PlaygroundPiezas.SeConectaSola(def.Id))
                return FallaRelevamiento(CreateParameterError(
                    $"«{def.Nombre}» todavía no se conecta sola: se configura a mano y acá se anota cómo quedó."));

            // Sin una demo creada o vinculada no hay base donde tocar.
            string enBase = BaseViva(fila, Demos());

            if (enBase == null)
                return FallaRelevamiento(CreateParameterError(
                    "Esta implementación no tiene una base donde conectar: creá o vinculá su demo."));

            bool EnEstaBase(Impl_PiezasModel p) =>
                string.Equals(p.Base?.Trim(), enBase, StringComparison.OrdinalIgnoreCase);

            // Las respuestas del cuestionario de la implementación, con las que se conecta la pieza.
            List<Impl_RespuestasModel> filasResp = await db.Impl_Respuestas.AsNoTracking()
                .Where(r => r.Implem == numero).ToListAsync(ct);

            // Blank answers are dropped and questions are matched case-insensitively; when a
            // question repeats, the first row read wins.
            System.Collections.Generic.Dictionary<string, string> respuestas = filasResp
                .Select(r => (Key: r.Pregunta.Trim(), Valor: Leida(r.Respuesta)))
                .Where(r => r.Valor.Length > 0)
                .GroupBy(r => r.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ElementAt(0).Item2, StringComparer.OrdinalIgnoreCase);

            var filas = await db.Impl_Piezas.Where(p => p.Implem == numero).ToListAsync(ct);
            // Every piece not CONNECTED in this same base counts as disconnected, including pieces
            // recorded against another base; this list is passed to the disconnect call.
            var desconectadas = filas.Where(p => !EnEstaBase(p) || ImplementacionPiezaEstados.Normalizar(p.Estado) != "CONECTADA")
                .Select(p => p.Pieza.Trim()).ToList();

            string operador = usuario.ToString();

            PlaygroundPiezas.Resultado res = conectar
                ? await piezas.ConectarAsync(enBase, def, respuestas, operador, ct)
                : await piezas.DesconectarAsync(enBase, def, rubro, desconectadas, respuestas, operador, ct);

            // A null Estado leaves the piece row and the event untouched; what was applied in the
            // demo is still recorded below.
            if (res.Estado != null)
            {
                Impl_PiezasModel pieza2 = filas.FirstOrDefault(p => p.Pieza.Trim() == def.Id);
                bool nueva = pieza2 == null;
                pieza2 ??= new Impl_PiezasModel { Implem = numero, Pieza = def.Id, Estado = "DESCONECTADA" };
                // A state recorded against another base does not count here, so the prior state is
                // treated as DISCONNECTED.
                string antes = EnEstaBase(pieza2) ? ImplementacionPiezaEstados.Normalizar(pieza2.Estado) : "DESCONECTADA";

                // A change of base also clears the test even when the state text matches, since
                // the earlier test was run against a different database.
                if (antes != res.Estado || !EnEstaBase(pieza2))
                {
                    // Cambió el estado o la base: la prueba ya no es la verificada.
                    pieza2.Prueba = null;
                    pieza2.Pruebafec = null;
                }

                pieza2.Estado = res.Estado;
                pieza2.Base = enBase;
                pieza2.Fecha = DateTime.Now;
                // Numbers outside 1..short.MaxValue store a null user rather than overflowing the
                // short column.
                pieza2.Usuari = UsuarioONulo(usuario);

                if (nueva)
                    db.Impl_Piezas.Add(pieza2);

                string detalle = res.Estado switch
                {
                    "CONECTADA" => $"El sistema conectó la pieza «{def.Nombre}» en «{enBase}».",
                    "OCULTA"    => $"El sistema ocultó la pieza «{def.Nombre}» en «{enBase}»: tiene datos y no se desarma.",
                    _           => $"El sistema desconectó la pieza «{def.Nombre}» en «{enBase}».",
                };

                await AgregarEventoAsync(db, numero, "PIEZA", detalle, usuario, ct);
                await db.SaveChangesAsync(ct);
            }

            // Lo aplicado en la demo se anota aunque la pieza no haya quedado con un estado.
            if (res.Aplicadas.Count > 0)
                await AplicadasEnLaDemoAsync(alias, enBase, res.Aplicadas, usuario, ct);

            ImplementacionRelevamientoDTO ficha = await ConFichaAsync(alias, numero, ct);
            ficha.Resultado = new ImplementacionPiezaResultadoDTO
            {
                Pieza = def.Id,
                Nombre = def.Nombre,
                Conectar = conectar,
                Estado = res.Estado,
                Hechos = res.Hechos,
                Fallas = res.Fallas,
                Pendientes = res.Pendientes,
            };
            return ficha;
        }
        catch (Exception ex) when (VersionesService.TablaFalta(ex))
        {
            return FallaRelevamiento(CreateParameterError(MsgSinTablas));
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Implementaciones: no se pudo {Accion} la pieza {Pieza} de la {Numero} de {Alias}", conectar ? "conectar" : "desconectar", pieza, numero, alias);
            return FallaRelevamiento(CreateGenericError(conectar ? "No se pudo conectar la pieza." : "No se pudo desconectar la pieza.", ex));
        }
    }

    /// <summary>
    /// El plan de la cuenta en el Planner — el tipo, las tareas y cómo vienen — de un jalón, para
    /// la ficha. Si la cuenta no está vinculada no hay plan; si el Planner no responde, el plan
    /// vuelve con el aviso de por qué.
    /// </summary>
    private async Task<ImplementacionPlanDTO> PlanAsync(string alias, ImplementacionesModel fila, CancellationToken ct)
    {
        ImplementacionPlanDTO plan = new() { Tipo = fila.Tipoplan };

        // Without both a linked account and a plan type there is nothing to query, so only Tipo is
        // returned.
        if (fila.Cuenta is not > 0 || fila.Tipoplan is not > 0)
            return plan;

        try
        {
            List<CrmOportunidadDTO> tareas = await comercial.ListarAsync(alias,
                new CrmOportunidadesFiltroDTO { Cuenta = fila.Cuenta, Tipo = fila.Tipoplan, IncluirRealizadas = true, Max = 2000 }, ct);

            List<CrmOportunidadDTO> abiertas = tareas.Where(t => t.Realizada == null).ToList();

            // Open tasks with no due date sort last, so the next task is the earliest dated one
            // when any exists.
            CrmOportunidadDTO proxima = abiertas.OrderBy(t => t.Vencimiento ?? DateTime.MaxValue).FirstOrDefault();
            string tipo = tareas.FirstOrDefault()?.TipoNombre;

            plan.TipoNombre = string.IsNullOrEmpty(tipo) ? null : CrmEtapas.SinPrefijo(tipo);
            plan.Tareas = tareas.Count;
            // Done tasks are those with a Realizada date; the listing includes finished ones so
            // this count is complete, up to the 2000 cap.
            plan.Hechas = tareas.Count - abiertas.Count;
            plan.Vencidas = abiertas.Count(t => t.Vencida);
            plan.Proxima = proxima?.Titulo;
            plan.ProximaVence = proxima?.Vencimiento;
            plan.PrimeraTarea = tareas.Count > 0 ? tareas.Min(t => t.Numero) : null;  // la menor de todas
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or KeyNotFoundException)
        {
            plan.Aviso = ex.Message;
        }

        return plan;
    }

    /// <summary>
    /// Arma el plan de la cuenta en el Planner: fija el tipo de la cuenta y crea una tarea de
    /// cabecera y las tareas de la plantilla, cada una con su checklist.
    /// </summary>
    /// <remarks>
    /// Si la cuenta ya tiene tareas en ese tipo, las TOMA como su plan y no crea ninguna. Y si el
    /// armado se corta a mitad, las que alcanzó a crear quedan tomadas como el plan.
    /// </remarks>
    public async Task<ImplementacionFichaDTO> ArmarPlanAsync(string alias, int numero, ImplementacionPlanArmarDTO pedido, int usuario, CancellationToken ct = default)
    {
        int creadas = 0;

        try
        {
            await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);

            ImplementacionesModel fila = await db.Implementaciones.FirstOrDefaultAsync(i => i.Numero == numero, ct);

            if (fila == null)
                return Falla(CreateNotFoundError($"No hay una implementación {numero}."));

            if (!ImplementacionEstados.Abierta(fila.Estado))
                return Falla(CreateParameterError("La implementación está cerrada."));

            if (fila.Cuenta is not > 0)
                return Falla(CreateParameterError("Vinculá primero su cuenta del CRM: el plan es de una cuenta."));

            // Once Tipoplan is positive the plan counts as built, including a plan left half done
            // by an interrupted run.
            if (fila.Tipoplan is > 0)
                return Falla(CreateParameterError("El plan ya está armado: abrilo en el Planner."));

            CrmComercialCatalogosDTO catalogos = await comercial.ObtenerCatalogosAsync(alias, ct);
            CrmComercialTipoDTO tipo = catalogos.Tipos.FirstOrDefault(t => t.Numero == pedido.Tipo);

            if (tipo == null)
                return Falla(CreateParameterError("Elegí en qué tipo del Planner va el plan."));

            string nombreTipo = CrmEtapas.SinPrefijo(tipo.Nombre);
            int arranque = CrmEtapas.Primera(catalogos, tipo.Numero);

            // Tasks are created in the type's first stage; a type with no stages yields zero or
            // less and is refused before anything is written.
            if (arranque <= 0)
                return Falla(CreateParameterError(
                    $"«{nombreTipo}» no tiene etapas cargadas en el Planner: pedile a quien dirige los planes que las arme."));

            // Si la cuenta ya tiene tareas en ese tipo, se toman como el plan.
            List<CrmOportunidadDTO> yaHechas = await comercial.ListarAsync(alias,
                new CrmOportunidadesFiltroDTO { Cuenta = fila.Cuenta, Tipo = tipo.Numero, IncluirRealizadas = true, Max = 2000 }, ct);

            // Existing tasks of this type are adopted as the plan instead of creating more, so
            // running this against a partly built plan never duplicates it; only Tipoplan and an
            // event are written.
            if (yaHechas.Count > 0)
            {
                fila.Tipoplan = tipo.Numero;
                await AgregarEventoAsync(db, numero, "PLAN",
                    $"Tomó como plan las {yaHechas.Count} tareas que la cuenta ya tenía en el Planner ({nombreTipo}).", usuario, ct);
                await db.SaveChangesAsync(ct);
                return await FichaAsync(alias, numero, ct);
            }

            CrmPlannerPermisosDTO permisos = await accesoPlanner.PermisosAsync(alias, ct);
            // A positive Responsable is used as is; failing that, the user number is passed
            // negated, and with neither the tasks cannot be assigned, so nothing is created.
            int? responsable = permisos.Responsable > 0 ? permisos.Responsable
                             : permisos.Usuario > 0 ? -permisos.Usuario : null;

            if (responsable == null)
                return Falla(CreateParameterError("No se pudo saber a nombre de quién cargar las tareas del plan."));

            DateTime hoy = DateTime.Now;
            // One header task plus the template tasks; with a template of 8 tasks, total is 9, and
            // any creadas below that marks the plan as left half done.
            int total = ImplementacionesPlantillaPlan.Tareas.Count + 1;  // la carta + las tareas

            // Si se corta a mitad, lo que alcanzó a crearse queda como el plan y el evento avisa
            // que quedó a medias.
            try
            {
                CrmOportunidadDTO carta = await comercial.CrearAsync(alias, new CrmOportunidadGuardarDTO
                {
                    Tipo = tipo.Numero,
                    Cuenta = fila.Cuenta.Value,
                    Estado = arranque,
                    Responsable = responsable.Value,
                    Motivo = 0,
                    Problema = CrmPlanner.Unir($"Implementación de {fila.Nombre.Trim()}", VisionGeneral(fila)),

                    // El plazo vence a las 18 del día de salida.
                    Vencimiento = fila.Fecsalida is null ? null : fila.Fecsalida.Value.Date.AddHours(18)
                }, ct);
                creadas++;
                await planner.AnotarAsync(alias, carta.Numero, "creó la tarea desde Implementaciones", ct);

                // Cada tarea cuenta apenas se crea: si se corta, el finally toma las que haya.
                foreach (ImplementacionesPlantillaPlan.Tarea tarea in ImplementacionesPlantillaPlan.Tareas)
                {
                    CrmOportunidadDTO creada = await comercial.CrearAsync(alias, new CrmOportunidadGuardarDTO
                    {
                        Tipo = tipo.Numero,
                        Cuenta = fila.Cuenta.Value,
                        Estado = arranque,
                        Responsable = responsable.Value,
                        Motivo = 0,
                        Problema = CrmPlanner.Unir(ImplementacionesPlantillaPlan.TituloEnPlanner(tarea), tarea.Descripcion),
                        Vencimiento = ImplementacionesPlantillaPlan.Vence(tarea.Paso, hoy, fila.Fecsalida)
                    }, ct);
                    creadas++;
                    await planner.AnotarAsync(alias, creada.Numero, "creó la tarea desde Implementaciones", ct);

                    foreach (string paso in tarea.Checklist)
                        await planner.AgregarPasoAsync(alias, creada.Numero, paso, ct);
                }
            }
            finally
            {
                // TODAS las que alcanzaron a crearse son el plan, carta inclusive, y ninguna se pierde.
                if (creadas > 0)
                {
                    fila.Tipoplan = tipo.Numero;
                    await AgregarEventoAsync(db, numero, "PLAN",
                        creadas == total
                            ? $"Armó el plan en el Planner: {creadas} tareas ({nombreTipo})."
                            : $"El plan quedó a medias: se crearon {creadas} de {total} tareas ({nombreTipo}). Completalo en el Planner.", usuario, ct);
                    await db.SaveChangesAsync(ct);
                }
            }

            return await FichaAsync(alias, numero, ct);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or KeyNotFoundException)
        {
            // creadas is declared outside the try so every catch can report how many tasks already
            // exist in the Planner even though the call failed.
            return Falla(CreateParameterError(creadas > 0
                ? $"El plan quedó a medias ({creadas} tareas creadas): {ex.Message}"
                : ex.Message));
        }
        catch (Exception ex) when (VersionesService.TablaFalta(ex))
        {
            return Falla(CreateParameterError(MsgSinTablas));
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Implementaciones: no se pudo armar el plan de la {Numero} de {Alias}", numero, alias);
            return Falla(CreateGenericError(
                creadas > 0 ? $"El plan quedó a medias: se crearon {creadas} tareas." : "No se pudo armar el plan.", ex));
        }
    }
}
