/*
 * Reads and creates client implementations for one database alias, and checks a CUIT against ARCA
 * to suggest questionnaire answers. Each database-backed method opens its own context from the
 * factory and returns a DTO with Success and Error instead of throwing. A missing-table failure
 * becomes a parameter error carrying MsgSinTablas, and any other failure is logged and returned as
 * a 500. ListarAsync and FichaAsync both pass rows through ArmarAsync, which fetches steps,
 * accounts and users in batches. CrearAsync writes the new row through GrabarNuevaAsync, then
 * re-reads it through FichaAsync so the caller gets the same shape as a normal read.
 */
using Comunes;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Drawing.Wordprocessing;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using SabioAPI.Interfaces;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services.Afip;
using SabioAPI.Services.CRM;
using SabioAPI.Services.Playground;
using SabioAPI.Services.Versiones;
using QuataTia.DTOs.CRM;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Implementaciones;
using QuataTia.DTOs.Playground;
using QuataTia.Implementaciones;
using QuataTia.Tools;
using SabioDbContext;
using Serilog;
using SkiaSharp;
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace SabioAPI.Services.Implementaciones;

public sealed partial class ImplementacionesService : ServiceErrorBase, IImplementacionesService
{
    /// <summary>
    /// Collaborators, assigned in the constructor.
    /// </summary>
    private ISabioDbContextFactory dbFactory;
    private IPkSequenceService pk;
    private IPlaygroundService playground;
    private ICrmComercialService comercial;
    private ICrmPlannerService planner;
    private ICrmPlannerAccesoService accesoPlanner;
    private IConfiguration configuracion;
    private IConfiguracionEmpresasService empresas;
    private IAfipConstanciaService constancia;
    private PlaygroundPiezas piezas;

    private const int DiasAvisoVencimiento = 5;
    private const int TopeEventos = 200;
    /// <summary>
    /// Shared text returned by every TablaFalta catch below, so the caller sees the same hint
    /// whichever operation hit the missing tables.
    /// </summary>
    private const string MsgSinTablas = "La base todavía no tiene las tablas de Implementaciones: se crean solas cuando se actualiza la API.";
    private const int TopeTareasPlan = 2000;
    private const int TopeRespuesta = 2000;

    /// <summary>
    /// Expone a la ficha lo que ARCA tiene de la cuenta: los datos con los que se abre, las
    /// respuestas que se pueden sugerir y con qué fuerza.
    /// </summary>
    /// <remarks>
    /// Consultar no toca nada: solo lee la ficha y las respuestas ya cargadas.
    /// </remarks>
    public async Task<ImplementacionArcaDTO> ConsultarArcaAsync(
        string alias, int numero, string cuit, CancellationToken ct = default)
    {
        // The CUIT is checked before any context is opened, so bad input returns early without
        // touching the database or ARCA.
        if (!CuitHelper.EsCuitValido(cuit))
        {
            return FallaArca(CreateParameterError("Ingresá un CUIT o CUIL de 11 dígitos: el que vino no vale."));
        }

        try
        {
            await using var db = dbFactory.CreateDbContext(alias);
            var fila = await db.Implementaciones.AsNoTracking()
                .FirstOrDefaultAsync(i => i.Numero == numero, ct);
            // The implementation must exist before ARCA is queried, so an unknown number never
            // costs a remote call.
            if (fila is null)
            {
                return FallaArca(CreateNotFoundError($"No hay una implementación {numero}."));
            }

            // ARCA receives only the digits of the CUIT. On failure its own Error is preferred,
            // then its Mensaje, then a fixed text.
            var dato = await constancia.ConsultarPersonaAsync(CuitHelper.SoloDigitos(cuit), ct);
            if (!dato.Success)
            {
                return FallaArca(dato.Error ?? CreateParameterError(dato.Mensaje ?? "ARCA no devolvió la constancia."));
            }

            // Stored answers are keyed by trimmed question id, ignoring case. Ids must therefore
            // be unique under that comparison, or ToDictionary throws and the generic 500 branch
            // answers.
            var respondidas = (await db.Impl_Respuestas.AsNoTracking()
                    .Where(r => r.Implem == numero).ToListAsync(ct))
                .ToDictionary(r => r.Pregunta.Trim(), StringComparer.OrdinalIgnoreCase);
            // The catalogue sections are flattened into a single lookup, only to show each
            // suggestion's readable question text.
            var preguntas = PlaygroundCatalogo.Cuestionario()
                .SelectMany(s => s.Preguntas)
                .ToDictionary(p => p.Id, StringComparer.OrdinalIgnoreCase);
            var rubro = ImplementacionesArca.Rubro(dato);

            // In each suggestion, Texto falls back to the raw question id when the catalogue lacks
            // it. Actual stays null when nothing is stored, and r is then null, so
            // ActualConfirmada comes out false. RubroActual is filled only when the row has a
            // non-blank Plantilla that the catalogue can resolve.
            return new ImplementacionArcaDTO
            {
                Success = true,
                Constancia = dato,
                Sugerencias = ImplementacionesArca.Sugerir(dato)
                    .Select(s => new ImplementacionArcaSugerenciaDTO
                    {
                        Pregunta = s.Pregunta,
                        Texto = preguntas.TryGetValue(s.Pregunta, out var p) ? p.Texto : s.Pregunta,
                        Respuesta = s.Respuesta,
                        Motivo = s.Motivo,
                        Actual = respondidas.TryGetValue(s.Pregunta, out var r) ? r.Respuesta : null,
                        ActualConfirmada = r?.Confirmada == true
                    })
                    .ToList(),
                RubroSugerido = rubro?.Rubro,
                RubroMotivo = rubro?.Actividad,
                RubroActual = string.IsNullOrWhiteSpace(fila.Plantilla)
                    ? null : PlaygroundCatalogo.BuscarModelo(fila.Plantilla)?.Rubro,
            };
        }
        catch (Exception ex) when (VersionesService.TablaFalta(ex))
        {
            return FallaArca(CreateParameterError(MsgSinTablas));
        }
        catch (Exception ex)
        {
            // Failures here are logged with the number and alias, then returned as a 500 carrying
            // the exception.
            MyLogger.logger.Error(ex, "Implementaciones: no se pudo consultar a ARCA para la {Numero} de {Alias}", numero, alias);
            return FallaArca(CreateGenericError("No se pudo consultar a ARCA.", ex, 500));
        }
    }

    /// <summary>
    /// Builds the failed ARCA result, so every exit path shares one shape.
    /// </summary>
    private static ImplementacionArcaDTO FallaArca(ErrorModelDTO error) => new() { Success = false, Error = error };

    /// <summary>
    /// Las filas de la lista con sus pasos: la cuenta y el implementador con su nombre, la demo si
    /// sigue en el Playground y el paso en curso (el primero en CURSO; sin ninguno, el primero sin
    /// hacer; con todos hechos, el último).
    /// </summary>
    private static async Task<List<ImplementacionDTO>> ArmarAsync(SabioDbContext.SabioDbContext db,
        List<ImplementacionesModel> filas, Dictionary<string, PlaygroundDemoDTO> demos, CancellationToken ct)
    {
        // An empty input skips the three lookup queries below.
        if (filas.Count == 0) return [];
        var numeros = filas.Select(f => f.Numero).ToList();
        // All steps for every row come from one query. The lookup returns an empty sequence for a
        // number with no steps, so pasos[f.Numero] is safe.
        var pasos = (await db.Impl_Pasos.AsNoTracking().Where(p => numeros.Contains(p.Implem)).ToListAsync(ct))
            .ToLookup(p => p.Implem);
        // Cuenta > 0 drops both null and non-positive values. Distinct keeps the IN list short
        // when several rows share an account.
        var cuentas = filas.Where(f => f.Cuenta > 0).Select(f => f.Cuenta!.Value).Distinct().ToList();
        var deCuenta = (await db.Cuentas.AsNoTracking().Where(c => cuentas.Contains(c.Numint))
            .Select(c => new { c.Numint, c.Nombre, c.Cuit }).ToListAsync(ct)).ToDictionary(c => c.Numint);
        var usuarios = filas.Where(f => f.Implementador > 0).Select(f => f.Implementador!.Value).Distinct().ToList();
        // Null user names become an empty string, so a matched implementer never gets a null name.
        var deUsuario = (await db.Usuarios.AsNoTracking().Where(u => usuarios.Contains(u.Numero))
            .Select(u => new { u.Numero, u.Nombre }).ToListAsync(ct)).ToDictionary(u => u.Numero, u => (u.Nombre ?? string.Empty).Trim());

        return filas.Select(f =>
        {
            // A step unknown to ImplementacionPasos keeps its number as name and gets an empty
            // icon. The states are normalized before PasoActual compares them.
            var suyos = pasos[f.Numero].OrderBy(p => p.Paso).Select(p => new ImplementacionPasoDTO
            {
                Paso = p.Paso, Nombre = ImplementacionPasos.Buscar(p.Paso)?.Nombre ?? p.Paso.ToString(),
                Icono = ImplementacionPasos.Buscar(p.Paso)?.Icono ?? string.Empty,
                Estado = ImplementacionPasoEstados.Normalizar(p.Estado), Desde = p.Desde, Hasta = p.Hasta
            }).ToList();
            var alias = AliasDe(f);
            // cuenta is null both when the row has no account and when the account was not found,
            // so CuentaNombre falls back to "".
            var cuenta = f.Cuenta is int c && deCuenta.TryGetValue(c, out var dc) ? dc : null;
            // PasoActual picks the first EnCurso step. Failing that, it picks the first step not
            // yet Hecho, and with everything done the last one. For example, steps 1 and 2 Hecho
            // and step 3 pending give 3, and no steps at all give Prospecto. Min over nullable
            // dates ignores nulls, so Inicio falls back to Fecalta when no step has a Desde.
            return new ImplementacionDTO
            {
                Numero = f.Numero, Cliente = (f.Nombre ?? string.Empty).Trim(), Contacto = f.Contacto,
                Alta = f.Fecalta, FechaAlta = f.Fecalta, Salida = f.Fecsalida,
                Estado = ImplementacionEstados.Normalizar(f.Estado), Alias = alias,
                Cuenta = f.Cuenta, CuentaNombre = (cuenta?.Nombre ?? string.Empty).Trim(), CuentaCuit = CuitONulo(cuenta?.Cuit),
                Implementador = f.Implementador,
                ImplementadorNombre = f.Implementador is short u && deUsuario.TryGetValue(u, out var n) ? n : null,
                Demo = alias is not null && demos.TryGetValue(alias, out var d) ? d : null,
                Pasos = suyos,
                PasoActual = (suyos.FirstOrDefault(p => p.Estado == ImplementacionPasoEstados.EnCurso)
                    ?? suyos.FirstOrDefault(p => p.Estado != ImplementacionPasoEstados.Hecho)
                    ?? suyos.LastOrDefault())?.Paso ?? ImplementacionPasos.Prospecto,
                Inicio = suyos.Select(p => p.Desde).Min() ?? f.Fecalta,
            };
        }).ToList();
    }

    public ImplementacionesService(
        ISabioDbContextFactory dbFactory,
        IPkSequenceService pk,
        IPlaygroundService playground,
        ICrmComercialService comercial,
        ICrmPlannerService planner,
        ICrmPlannerAccesoService accesoPlanner,
        IConfiguration configuracion,
        IConfiguracionEmpresasService empresas,
        IAfipConstanciaService constancia,
        PlaygroundPiezas piezas)
    {
        this.dbFactory = dbFactory;
        this.pk = pk;
        this.playground = playground;
        this.comercial = comercial;
        this.planner = planner;
        this.accesoPlanner = accesoPlanner;
        this.configuracion = configuracion;
        this.empresas = empresas;
        this.constancia = constancia;
        this.piezas = piezas;
    }

    public async Task<ImplementacionesListaDTO> ListarAsync(string alias, CancellationToken ct = default)
    {
        try
        {
            await using var db = dbFactory.CreateDbContext(alias);
            // Every row of the alias is loaded with no filter, then shaped in one batch.
            var filas = await db.Implementaciones.AsNoTracking().ToListAsync(ct);
            var dtos = await ArmarAsync(db, filas, Demos(), ct);
            // PEDIDA rows come first, then those ImplementacionEstados counts as open, then the
            // rest, each group newest first. A PEDIDA row from last year still sorts above an open
            // row from today.
            return new ImplementacionesListaDTO
            {
                Success = true,
                Implementaciones = dtos
                    .OrderBy(i => i.Estado == "PEDIDA" ? 0 : ImplementacionEstados.Abierta(i.Estado) ? 1 : 2)
                    .ThenByDescending(i => i.Alta)
                    .ToList(),
            };
        }
        catch (Exception ex) when (VersionesService.TablaFalta(ex))
        {
            return new ImplementacionesListaDTO { Success = false, Error = CreateParameterError(MsgSinTablas) };
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Implementaciones: no se pudo leer la lista de {Alias}", alias);
            return new ImplementacionesListaDTO { Success = false, Error = CreateGenericError("No se pudieron leer las implementaciones.", ex, 500) };
        }
    }

    /// <summary>El uno a mano de una instancia: lo de la lista, más el demo y el plan.</summary>
    public async Task<ImplementacionFichaDTO> FichaAsync(string alias, int numero, CancellationToken ct = default)
    {
        try
        {
            await using var db = dbFactory.CreateDbContext(alias);
            var fila = await db.Implementaciones.AsNoTracking()
                .FirstOrDefaultAsync(i => i.Numero == numero, ct);
            if (fila is null)
            {
                return Falla(CreateNotFoundError($"No hay una implementación {numero}."));
            }

            var demos = Demos();
            // ArmarAsync returns one DTO per input row, so a one-row list makes dtos[0] safe.
            var dtos = await ArmarAsync(db, [fila], demos, ct);
            var dto = dtos[0];
            var eventos = await EventosAsync(db, numero, ct);
            var aliasDemo = AliasDe(fila);
            // The demo comes from the same Demos() snapshot passed to ArmarAsync, so the list
            // entry and the sheet agree.
            var demo = aliasDemo is not null && demos.TryGetValue(aliasDemo, out var d) ? ADemo(d, eventos) : null;
            var plan = await PlanAsync(alias, fila, ct);
            // Only the Avance part of the survey is kept here. It feeds the step details and
            // Faltantes.
            var avance = (await ArmarRelevamientoAsync(db, fila, BaseViva(fila, demos), ct)).Avance;
            // El avance se mide con lo que ya está respondido: los pasos 3 y 4 llevan su propio detalle acá.
            foreach (var paso in dto.Pasos)
            {
                // Step 3 shows answered over total questions, and has its detail cleared when
                // nothing is answered yet. Step 4 shows configured over to-configure only when
                // something needs configuring, and otherwise keeps its existing detail. For
                // example, 7 answered of 20 gives "7 de 20".
                paso.Detalle = paso.Paso switch
                {
                    3 when avance.Respondidas > 0 => $"{avance.Respondidas} de {avance.Preguntas}",
                    3 => null,
                    4 when avance.Configurar > 0 => $"{avance.Configuradas} de {avance.Configurar}",
                    _ => paso.Detalle,
                };
            }
            return new ImplementacionFichaDTO
            {
                Success = true,
                Implementacion = dto,
                Demo = demo,
                Plan = plan,
                Faltan = Faltantes(dto, demo, plan, avance),
                Eventos = eventos,
                Avance = avance,
            };
        }
        catch (Exception ex) when (VersionesService.TablaFalta(ex))
        {
            return Falla(CreateParameterError(MsgSinTablas));
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Implementaciones: no se pudo leer la ficha {Numero} de {Alias}", numero, alias);
            return Falla(CreateGenericError("No se pudo leer la implementación.", ex, 500));
        }
    }

    // --- abrir ------------------------------------------------------------------------

    /// <summary>Cuentas del CRM por nombre: el autocompletar del alta.</summary>
    public async Task<ImplementacionCuentasDTO> BuscarCuentasAsync(string alias, string texto, CancellationToken ct = default)
    {
        // Null text counts as empty. Fewer than two characters returns success with no query to
        // the CRM.
        var buscado = (texto ?? string.Empty).Trim();
        if (buscado.Length < 2)
        {
            return new ImplementacionCuentasDTO { Success = true };
        }

        try
        {
            return new ImplementacionCuentasDTO
            {
                Success = true,
                Cuentas = await comercial.BuscarCuentasAsync(alias, buscado, ct),
            };
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
        {
            return new ImplementacionCuentasDTO { Success = false, Error = CreateParameterError(ex.Message) };
        }
    }

    /// <summary>Da de alta una implementación nueva, atada o no a una cuenta del CRM.</summary>
    public async Task<ImplementacionFichaDTO> CrearAsync(
        string alias, ImplementacionGuardarDTO datos, int usuario, CancellationToken ct = default)
    {
        // The client name must survive Limpiar with at least three characters, or the request
        // fails before the database is touched.
        var nombre = Limpiar(datos.Nombre, 80, false);
        if (nombre is null || nombre.Length < 3)
        {
            return Falla(CreateParameterError("Falta el nombre del cliente."));
        }

        // Validar returns an error message, or null when the data is acceptable.
        var invalido = Validar(datos);
        if (invalido is not null)
        {
            return Falla(CreateParameterError(invalido));
        }

        try
        {
            await using var db = dbFactory.CreateDbContext(alias);
            // A null or non-positive Cuenta means the implementation is not tied to an account.
            var conCuenta = datos.Cuenta is > 0;
            // The open-implementation check runs before the existence check, so a duplicate is
            // reported by its name and number.
            var abierta = conCuenta ? await AbiertaDeCuentaAsync(db, datos.Cuenta!.Value, ct) : null;
            if (abierta is not null)
            {
                return Falla(CreateParameterError($"Esa cuenta ya tiene una implementación abierta: {abierta.Nombre.Trim()} (#{abierta.Numero})."));
            }

            if (conCuenta && !await db.Cuentas.AsNoTracking().AnyAsync(c => c.Numint == datos.Cuenta!.Value, ct))
            {
                return Falla(CreateParameterError("No encuentro esa cuenta en el CRM."));
            }

            var ahora = DateTime.Now;
            // The number comes from the sequence service for this model, on the same context that
            // will save the row.
            var numero = await pk.GetNextAsync<ImplementacionesModel>(db, ct);
            // An explicit CUIT wins, and otherwise the linked account's CUIT is used. New rows
            // always start in CURSO with origin EQUIPO. The implementer defaults to the creating
            // user, and Salida keeps only its date part.
            var nueva = new ImplementacionesModel
            {
                Numero = numero,
                Nombre = nombre,
                Cuenta = conCuenta ? datos.Cuenta : null,
                Cuit = CuitONulo(datos.Cuit)
                    ?? (datos.Cuenta is > 0 ? await CuitDeLaCuentaAsync(db, datos.Cuenta.Value, ct) : null),
                Contacto = Limpiar(datos.Contacto, 120, false),
                Estado = "CURSO",
                Origen = "EQUIPO",
                Plantilla = Limpiar(datos.Plantilla, 40, false),
                Motor = MotorElegido(datos.Motor),
                Implementador = datos.Implementador is > 0 ? (short?)datos.Implementador.Value : UsuarioONulo(usuario),
                Fecalta = ahora,
                Fecsalida = datos.Salida?.Date,
                Pedido = Limpiar(datos.Pedido, 1000, false),
                Usuari = UsuarioONulo(usuario),
            };
            // Saves the row together with an ALTA event recorded under the creating user.
            await GrabarNuevaAsync(db, nueva, "ALTA", "Dio de alta la implementación.", usuario, ct);
            // The sheet is re-read on a fresh context. If that read fails, FichaAsync reports its
            // own error even though the row was already saved.
            return await FichaAsync(alias, numero, ct);
        }
        catch (Exception ex) when (VersionesService.TablaFalta(ex))
        {
            return Falla(CreateParameterError(MsgSinTablas));
        }
        catch (Exception ex)
        {
            // The cleaned name is logged, so the entry shows which client failed.
            MyLogger.logger.Error(ex, "Implementaciones: no se pudo dar de alta {Nombre} en {Alias}", nombre, alias);
            return Falla(CreateGenericError("No se pudo dar de alta la implementación.", ex, 500));
        }
    }
}
