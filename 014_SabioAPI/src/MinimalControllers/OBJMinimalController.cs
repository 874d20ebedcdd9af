/*
 * Registers the generic CRUD endpoints under `obj/{entityName}`, where the entity is chosen by the
 * route value and all data work is passed to `IOBJGenericService`. Each handler first calls one of
 * two guards. The list, query, options and by-id endpoints use `RequireLecturaAbmAsync`, and the
 * next-key, create, update and delete endpoints use `RequirePermisoAbmAsync`. A guard returns null
 * to let the handler continue, or a ready `IResult` that the handler returns unchanged. Both
 * guards take the company alias from the user's claims and the use-case code from a request
 * header, and both end in `VerificarAlcanceAsync`, which opens a database context for that alias
 * to check the entity's scope. After the guard passes, handlers parse the id and any JSON body and
 * call the service. Exceptions become HTTP statuses: `ArgumentException` gives 400,
 * `InvalidOperationException` usually gives 404, and anything else gives a logged 500.
 */
using System.Text;
using System.Text.Json;
using Comunes;
using Microsoft.AspNetCore.Http;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using QuataTia.DTOs.OBJ;
using SabioDbContext;

namespace SabioAPI.MinimalControllers
{
    /// <summary>Motor ABM genérico (OBJ): seguridad por caso de uso y alcance de la entidad.</summary>
    public class OBJMinimalController
    {
        /// <summary>
        /// Requiere permiso <b>ALTA</b>/<b>MODI</b>/<b>ELIM</b> (código derivado del encabezado),
        /// bypass de supervisor incluido, con verificación de alcance del recurso.
        /// </summary>
        private static async Task<IResult?> RequirePermisoAbmAsync(HttpContext httpContext,
            ISistemaConfigService sistemaConfig, string prefijo, string accion, string entityName)
        {
            // The claims alias identifies the user's company and is used for every later lookup:
            // the supervisor flag, permissions and the per-alias database. A null or empty alias
            // stops the request with 401 before any header is read.
            var alias = ApiUseCaseAuthorization.GetAliasFromClaims(httpContext);
            if (string.IsNullOrEmpty(alias))
            {
                return Results.Json(new RespuestaAbm<bool, string>(false, "No se identificó la empresa del usuario."), statusCode: StatusCodes.Status401Unauthorized);
            }
            // The header code is normalized, and the permission code is derived from it plus the
            // prefix (`ALTA`, `MODI` or `ELIM`) passed by the endpoint. An empty derived code is
            // reported to the client as a missing use-case header (400), whatever the reason it
            // came out empty.
            var codigoUseCase = ApiUseCaseAuthorization.NormalizeCodigoUseCase10(UseCaseHeaderReader.GetUseCaseContextCode(httpContext));
            var permiso = ObjAbmPermisos.DerivarCodigo(prefijo, codigoUseCase);
            if (string.IsNullOrEmpty(permiso))
            {
                return Results.Json(new RespuestaAbm<bool, string>(false, "Falta la cabecera HTTP X-Sabio-UseCase-Context con el código del caso de uso del ABM."), statusCode: StatusCodes.Status400BadRequest);
            }

            // El alcance se verifica antes del bypass de supervisor.
            var notFoundAlcance = await VerificarAlcanceAsync(httpContext, alias, codigoUseCase, entityName, escritura: true, accion);
            // Because the scope check comes first, a supervisor is still refused with the scope's
            // 403 when the entity is out of scope. The supervisor flag only skips the permission
            // lookup below.
            if (notFoundAlcance != null)
            {
                return notFoundAlcance;
            }
            // A supervisor returns null here, so `CheckPermisosAsync` is never called for that
            // user on the write path.
            var esSupervisor = await sistemaConfig.EsUsuarioSupervisorAsync(alias);
            if (esSupervisor)
            {
                return null;
            }
            // Only the single derived code is requested. `GetValueOrDefault` treats a code that is
            // absent from the returned map as false, so a missing entry and an explicit denial
            // both give 403 with the code in the message.
            var permisos = await sistemaConfig.CheckPermisosAsync(alias, [permiso]);
            if (!permisos.GetValueOrDefault(permiso))
            {
                return Results.Json(new RespuestaAbm<bool, string>(false, $"No posee permisos para {accion} en este caso de uso ({permiso})."), statusCode: StatusCodes.Status403Forbidden);
            }
            return null;
        }

        /// <summary>Requiere lectura de ABM: permiso de consulta (o supervisor) + alcance de la entidad para lectura.</summary>
        private static async Task<IResult?> RequireLecturaAbmAsync(HttpContext httpContext, ISistemaConfigService sistemaConfig, string entityName)
        {
            // This mirrors the write guard but in a different order: header, then permission, then
            // scope. The permission it checks is the normalized use-case code itself, not a
            // derived `ALTA`/`MODI`/`ELIM` code.
            var alias = ApiUseCaseAuthorization.GetAliasFromClaims(httpContext);
            if (string.IsNullOrEmpty(alias))
            {
                return Results.Json(new RespuestaAbm<bool, string>(false, "No se identificó la empresa del usuario."), statusCode: StatusCodes.Status401Unauthorized);
            }
            var codigoUseCase = ApiUseCaseAuthorization.NormalizeCodigoUseCase10(UseCaseHeaderReader.GetUseCaseContextCode(httpContext));
            // Here the normalized code itself must be non-empty. The write guard instead tests the
            // code derived from it.
            if (string.IsNullOrEmpty(codigoUseCase))
            {
                return Results.Json(new RespuestaAbm<bool, string>(false, "Falta la cabecera HTTP X-Sabio-UseCase-Context con el código del caso de uso del ABM."), statusCode: StatusCodes.Status400BadRequest);
            }
            // Supervisors skip only the permission lookup. The scope check on the last line still
            // runs for them.
            var esSupervisor = await sistemaConfig.EsUsuarioSupervisorAsync(alias);
            if (!esSupervisor)
            {
                var permisos = await sistemaConfig.CheckPermisosAsync(alias, [codigoUseCase]);
                // As on the write path, a code missing from the returned map counts as no
                // permission and gives 403.
                if (!permisos.GetValueOrDefault(codigoUseCase))
                {
                    return Results.Json(new RespuestaAbm<bool, string>(false, $"No tiene permiso para el caso de uso {codigoUseCase}."), statusCode: StatusCodes.Status403Forbidden);
                }
            }
            // Scope is checked last, in read mode. Its result, null or a 403, becomes the guard's
            // result directly.
            return await VerificarAlcanceAsync(httpContext, alias, codigoUseCase, entityName, escritura: false, accion: "leer");
        }

        /// <summary>Verifica el alcance (empresa/sucursal/rol/usuario) de la entidad ABM; devuelve problema o null.</summary>
        private static async Task<IResult?> VerificarAlcanceAsync(HttpContext httpContext, string alias,
            string codigoUseCase, string entityName, bool escritura, string accion)
        {
            // The factory comes from the request's service provider, not from a handler parameter,
            // because these helpers are static.
            var factory = httpContext.RequestServices.GetRequiredService<ISabioDbContextFactory>();
            // A new context is created for the caller's alias on every check, and `await using`
            // disposes it when this method returns. That happens before the endpoint's own service
            // call, which does not reuse this context.
            await using var db = factory.CreateDbContext(alias);
            // `escritura` picks the write or the read scope rule. Either rule returns null when
            // access is allowed, or a reason string that becomes the 403 message.
            var motivo = escritura
                ? await ObjAlcanceAbm.VerificarEscrituraAsync(db, codigoUseCase, entityName)
                : await ObjAlcanceAbm.VerificarLecturaAsync(db, codigoUseCase, entityName);
            if (motivo == null)
            {
                return null;
            }
            // Scope rejections are logged as warnings with the alias and action. Permission and
            // header rejections in the guards are not logged.
            MyLogger.logger.Warning("OBJ rechazado: {Motivo} (alias {Alias}, acción {Accion})", motivo, alias, accion);
            return Results.Json(new RespuestaAbm<bool, string>(false, motivo), statusCode: StatusCodes.Status403Forbidden);
        }

        /// <summary>
        /// This must be called once while the app is being built. Every route also requires the
        /// `RequireInterno` authorization policy, which the framework checks before the handler's
        /// own guard runs.
        /// </summary>
        public static void Map(WebApplication app)
        {
            // Paging is used only when both `page` and `pageSize` are present. For example,
            // `?page=2&search=x` without `pageSize` takes the unpaged branch, and `search` is then
            // not passed to the service.
            app.MapGet("obj/{entityName}", async (string entityName, int? page, int? pageSize, string? search, HttpContext httpContext, ISistemaConfigService sistemaConfig, IOBJGenericService service) =>
            {
                try
                {
                    // The guard's result is non-null only for a 401, 400 or 403 response, which is
                    // returned as is.
                    var autorizacion = await RequireLecturaAbmAsync(httpContext, sistemaConfig, entityName);
                    if (autorizacion != null)
                    {
                        return autorizacion;
                    }
                    OBJGenericResponseDTO<object> resultado;
                    
                    // Si se proporcionan parámetros de paginación, usar paginación
                    if (page.HasValue && pageSize.HasValue)
                    {
                        resultado = await service.GetAllAsync(entityName, page.Value, pageSize.Value, search);
                    }
                    else
                    {
                        // Sin parámetros, usar el método sin paginación (retrocompatibilidad)
                        resultado = await service.GetAllAsync(entityName);
                    }
                    
                    return Results.Ok(resultado);
                }
                catch (ArgumentException ex)
                {
                    // Validation errors thrown by the service or the guards become 400 with the
                    // exception message.
                    return Results.BadRequest(new RespuestaAbm<bool, string>(false, ex.Message));
                }
                catch (InvalidOperationException ex)
                {
                    // On this endpoint every `InvalidOperationException` is taken to mean the
                    // entity was not found, so it becomes 404.
                    return Results.NotFound(new RespuestaAbm<bool, string>(false, ex.Message));
                }
                catch (Exception ex)
                {
                    // Unexpected errors are logged with the entity name, and the exception message
                    // is returned as the problem detail.
                    MyLogger.logger.Error(ex, "Error al obtener registros en GET obj/{EntityName}", entityName);
                    return Results.Problem(
                        detail: ex.Message,
                        statusCode: StatusCodes.Status500InternalServerError,
                        title: "Error al obtener registros");
                }
            })
            .WithName("OBJ_GetAll")
            .WithTags("OBJ - CRUD Genérico")
            .WithDescription("Obtiene todos los registros de una entidad con su metadata completa. Soporta paginación opcional mediante query parameters ?page=1&pageSize=50&search=termino")
            .Produces<OBJGenericResponseDTO<object>>(StatusCodes.Status200OK)
            .Produces<RespuestaAbm<bool, string>>(StatusCodes.Status400BadRequest)
            .Produces<RespuestaAbm<bool, string>>(StatusCodes.Status401Unauthorized)
            .Produces<RespuestaAbm<bool, string>>(StatusCodes.Status404NotFound)
            .Produces(StatusCodes.Status500InternalServerError)
            .RequireAuthorization("RequireInterno");

            // Query endpoint that takes a JSON body with paging and filters. It uses the same read
            // guard as the plain list.
            app.MapPost("obj/{entityName}/consulta", async (string entityName, OBJConsultaRequestDTO? request, HttpContext httpContext, ISistemaConfigService sistemaConfig, IOBJGenericService service) =>
            {
                try
                {
                    // Authorization runs before the request DTO is used, so an unauthorized caller
                    // gets 401/400/403 even with a malformed filter.
                    var autorizacion = await RequireLecturaAbmAsync(httpContext, sistemaConfig, entityName);
                    if (autorizacion != null)
                    {
                        return autorizacion;
                    }
                    // A missing or null body is replaced with a default-constructed request, so
                    // posting nothing runs the query with the DTO's default values.
                    var resultado = await service.ConsultarAsync(entityName, request ?? new OBJConsultaRequestDTO());
                    return Results.Ok(resultado);
                }
                catch (ArgumentException ex)
                {
                    return Results.BadRequest(new RespuestaAbm<bool, string>(false, ex.Message));
                }
                catch (InvalidOperationException ex)
                {
                    return Results.NotFound(new RespuestaAbm<bool, string>(false, ex.Message));
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "Error al consultar en POST obj/{EntityName}/consulta", entityName);
                    return Results.Problem(
                        detail: ex.Message,
                        statusCode: StatusCodes.Status500InternalServerError,
                        title: "Error al consultar registros");
                }
            })
            .WithName("OBJ_Consultar")
            .WithTags("OBJ - CRUD Genérico")
            .WithDescription("Consulta con paginación, búsqueda global y filtros por columna. Devuelve además los permisos ALTA/MODI/ELIM del caso de uso.")
            .Produces<OBJGenericResponseDTO<object>>(StatusCodes.Status200OK)
            .Produces<RespuestaAbm<bool, string>>(StatusCodes.Status400BadRequest)
            .Produces<RespuestaAbm<bool, string>>(StatusCodes.Status401Unauthorized)
            .Produces<RespuestaAbm<bool, string>>(StatusCodes.Status404NotFound)
            .Produces(StatusCodes.Status500InternalServerError)
            .RequireAuthorization("RequireInterno");

            // Options endpoint for combo lists. It uses the read guard.
            app.MapGet("obj/{entityName}/meta/opciones", async (string entityName, string? buscar, int? tope, HttpContext httpContext, ISistemaConfigService sistemaConfig, IOBJGenericService service) =>
            {
                try
                {
                    var autorizacion = await RequireLecturaAbmAsync(httpContext, sistemaConfig, entityName);
                    if (autorizacion != null)
                    {
                        return autorizacion;
                    }
                    // A missing `tope` is passed as 0. What 0 means is decided by `OpcionesAsync`.
                    var opciones = await service.OpcionesAsync(entityName, buscar, tope ?? 0);
                    return Results.Ok(opciones);
                }
                catch (ArgumentException ex)
                {
                    return Results.BadRequest(new RespuestaAbm<bool, string>(false, ex.Message));
                }
                catch (InvalidOperationException ex)
                {
                    return Results.NotFound(new RespuestaAbm<bool, string>(false, ex.Message));
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "Error al listar opciones en GET obj/{EntityName}/meta/opciones", entityName);
                    // Unlike the list and by-id endpoints, this 500 response has no `detail`, so
                    // the exception message is only logged.
                    return Results.Problem(statusCode: StatusCodes.Status500InternalServerError, title: "No se pudieron cargar las opciones");
                }
            })
            .WithName("OBJ_Opciones")
            .WithTags("OBJ - CRUD Genérico")
            .WithDescription("Opciones de combo (clave y descripción) de una tabla del ABM, con búsqueda y tope.")
            .RequireAuthorization("RequireInterno");

            // The proposed next key is protected by the write guard with the `ALTA` prefix, the
            // same check as create. A user with read permission only gets 403.
            app.MapGet("obj/{entityName}/meta/siguiente-clave", async (string entityName, HttpContext httpContext, ISistemaConfigService sistemaConfig, IOBJGenericService service) =>
            {
                try
                {
                    // The `agregar` action text appears in the 403 message and in the
                    // scope-rejection log.
                    var autorizacion = await RequirePermisoAbmAsync(httpContext, sistemaConfig, "ALTA", "agregar", entityName);
                    if (autorizacion != null)
                    {
                        return autorizacion;
                    }
                    var resultado = await service.SiguienteClaveAsync(entityName);
                    return Results.Ok(resultado);
                }
                catch (ArgumentException ex)
                {
                    return Results.BadRequest(new RespuestaAbm<bool, string>(false, ex.Message));
                }
                catch (InvalidOperationException ex)
                {
                    return Results.NotFound(new RespuestaAbm<bool, string>(false, ex.Message));
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "Error al calcular la próxima clave en GET obj/{EntityName}/meta/siguiente-clave", entityName);
                    // The 500 response here has no detail, like the options endpoint.
                    return Results.Problem(statusCode: StatusCodes.Status500InternalServerError, title: "No se pudo proponer la clave");
                }
            })
            .WithName("OBJ_SiguienteClave")
            .WithTags("OBJ - CRUD Genérico")
            .WithDescription("Máximo + 1 de la clave primaria numérica simple, para proponer en el alta.")
            .RequireAuthorization("RequireInterno");

            // Single-record read. The `{id}` segment can be a plain key or a JSON object for a
            // composite primary key.
            app.MapGet("obj/{entityName}/{id}", async (string entityName, string id, HttpContext httpContext, ISistemaConfigService sistemaConfig, IOBJGenericService service) =>
            {
                try
                {
                    var autorizacion = await RequireLecturaAbmAsync(httpContext, sistemaConfig, entityName);
                    if (autorizacion != null)
                    {
                        return autorizacion;
                    }
                    // Intentar deserializar como JSON por si es PK compuesta
                    object pkValue;
                    try
                    {
                        // A JSON object such as `{"a":1,"b":"x"}` becomes a dictionary whose
                        // values are `JsonElement`s. A plain value such as `15` cannot be read as
                        // a dictionary and throws, so the catch keeps the raw string `"15"`. The
                        // literal `null` deserializes to null, and `?? id` also falls back to the
                        // string.
                        var parsed = JsonSerializer.Deserialize<Dictionary<string, object>>(id);
                        pkValue = parsed ?? (object)id;
                    }
                    catch
                    {
                        // Any parse failure is swallowed on purpose, because non-JSON ids are the
                        // normal case.
                        pkValue = id;
                    }
                    
                    var resultado = await service.GetByIdAsync(entityName, pkValue);
                    
                    // The service signals "no match" with an empty `Data` collection, not with an
                    // exception, so the 404 is produced here.
                    if (resultado.Data.Count == 0)
                    {
                        return Results.NotFound(new RespuestaAbm<bool, string>(false, "No se encontró registro con ID: " + id));
                    }
                    
                    return Results.Ok(resultado);
                }
                catch (ArgumentException ex)
                {
                    return Results.BadRequest(new RespuestaAbm<bool, string>(false, ex.Message));
                }
                catch (InvalidOperationException ex)
                {
                    return Results.NotFound(new RespuestaAbm<bool, string>(false, ex.Message));
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "Error al obtener registro por ID en GET obj/{EntityName}/{Id}", entityName, id);
                    return Results.Problem(
                        detail: ex.Message,
                        statusCode: StatusCodes.Status500InternalServerError,
                        title: "Error al obtener registro por ID");
                }
            })
            .WithName("OBJ_GetById")
            .WithTags("OBJ - CRUD Genérico")
            .WithDescription("Obtiene un registro específico por su ID. Para PKs compuestas, enviar JSON en el ID")
            .Produces<OBJGenericResponseDTO<object>>(StatusCodes.Status200OK)
            .Produces<RespuestaAbm<bool, string>>(StatusCodes.Status400BadRequest)
            .Produces<RespuestaAbm<bool, string>>(StatusCodes.Status401Unauthorized)
            .Produces<RespuestaAbm<bool, string>>(StatusCodes.Status404NotFound)
            .Produces(StatusCodes.Status500InternalServerError)
            .RequireAuthorization("RequireInterno");

            // Create. The order is: entity name, write guard with `ALTA`, read the raw body, check
            // the JSON shape, then call the service.
            app.MapPost("obj/{entityName}", async (string entityName, HttpRequest request, HttpContext httpContext, ISistemaConfigService sistemaConfig, IOBJGenericService service) =>
            {
                try
                {
                    // Validar que entityName no esté vacío
                    if (string.IsNullOrWhiteSpace(entityName))
                    {
                        return Results.BadRequest(new RespuestaAbm<bool, string>(false, "El nombre de entidad no puede estar vacío"));
                    }
                    // The guard runs before the body is read, so unauthorized callers are rejected
                    // without the body being parsed.
                    var autorizacion = await RequirePermisoAbmAsync(httpContext, sistemaConfig, "ALTA", "agregar", entityName);
                    if (autorizacion != null)
                    {
                        return autorizacion;
                    }
                    // Leer el body del request
                    string bodyString;
                    // The body is read by hand as text so its JSON kind can be inspected before it
                    // reaches the service. `leaveOpen: true` keeps the request body stream open
                    // when the reader is disposed, and `bufferSize: -1` selects the reader's
                    // default buffer size.
                    try
                    {
                        using StreamReader reader = new StreamReader(
                            request.Body,
                            Encoding.UTF8,
                            detectEncodingFromByteOrderMarks: true,
                            bufferSize: -1,
                            leaveOpen: true);
                        bodyString = await reader.ReadToEndAsync();
                    }
                    catch (Exception ex)
                    {
                        MyLogger.logger.Error(ex, "Error al leer el body en POST obj/" + entityName + "");
                        return Results.BadRequest(new RespuestaAbm<bool, string>(false, "Error al leer el body de la solicitud: " + ex.Message));
                    }

                    // An empty or whitespace-only body is rejected here, before JSON parsing would
                    // fail on it with a less specific message.
                    if (string.IsNullOrWhiteSpace(bodyString))
                    {
                        return Results.BadRequest(new RespuestaAbm<bool, string>(false, "El body de la solicitud no puede estar vacío"));
                    }

                    object? data;
                    // The text is parsed twice: first into a `JsonElement` to check its kind, then
                    // again as `object`. With System.Text.Json, the `object` result is a boxed
                    // `JsonElement`, not a dictionary.
                    try
                    {
                        // Primero intentar deserializar como JsonElement para detectar el tipo
                        var jsonOptions = new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        };
                        
                        // Only a JSON object gets past the kind checks. Arrays, `null` and scalars
                        // each get their own 400. For example, a body of `42` is reported as `Tipo
                        // recibido: Number`.
                        var jsonElement = JsonSerializer.Deserialize<JsonElement>(bodyString, jsonOptions);
                        
                        // Verificar si es un array
                        if (jsonElement.ValueKind == JsonValueKind.Array)
                        {
                            return Results.BadRequest(new RespuestaAbm<bool, string>(false, "El body debe ser un objeto JSON, no un array. Use POST para crear un solo registro."));
                        }
                        
                        // Verificar si es null
                        if (jsonElement.ValueKind == JsonValueKind.Null)
                        {
                            return Results.BadRequest(new RespuestaAbm<bool, string>(false, "El body no puede ser null"));
                        }
                        
                        // Verificar si es un objeto
                        if (jsonElement.ValueKind != JsonValueKind.Object)
                        {
                            return Results.BadRequest(new RespuestaAbm<bool, string>(false, $"El body debe ser un objeto JSON. Tipo recibido: {jsonElement.ValueKind}"));
                        }
                        
                        // Deserializar como object para mantener la flexibilidad
                        data = JsonSerializer.Deserialize<object>(bodyString, jsonOptions);
                    }
                    catch (JsonException jsonEx)
                    {
                        // Malformed JSON is logged as a warning with at most the first 200
                        // characters of the body. A 500-character body logs 200 characters
                        // followed by `...`.
                        MyLogger.logger.Warning($"JSON inválido en POST obj/{entityName}: {jsonEx.Message}. " +
                            $"Body: {bodyString.Substring(0, Math.Min(200, bodyString.Length))}...");
                        return Results.BadRequest(new RespuestaAbm<bool, string>(false, "El body no es un JSON válido: " + jsonEx.Message));
                    }
                    catch (Exception ex)
                    {
                        // Any other failure during deserialization also becomes 400, not 500.
                        MyLogger.logger.Error(ex, "Error al deserializar JSON en POST obj/" + entityName + "");
                        return Results.BadRequest(new RespuestaAbm<bool, string>(false, "Error al procesar el JSON: " + ex.Message));
                    }
                    
                    // Validar que data no sea null o vacío
                    if (data is null)
                    {
                        // This is a final guard if the second deserialization returns null after
                        // the kind checks.
                        return Results.BadRequest(new RespuestaAbm<bool, string>(false, "No se pudo deserializar el body. Asegúrese de enviar un objeto JSON válido."));
                    }

                    // A body of `{}` passes the kind checks as an Object and is rejected here
                    // through the `JsonElement` branch, because `data` holds a `JsonElement`. An
                    // object with at least one property goes on to the service.
                    if ((data is Dictionary<string, object> dict && dict.Count == 0)
                        || (data is JsonElement element && element.ValueKind == JsonValueKind.Object && !element.EnumerateObject().Any()))
                    {
                        return Results.BadRequest(new RespuestaAbm<bool, string>(false, "El objeto no puede estar vacío. Debe contener al menos una propiedad."));
                    }

                    // `CreateAsync` returning false, without an exception, is reported as a
                    // generic 400 with no further detail.
                    var success = await service.CreateAsync(entityName, data);
                    if (success)
                    {
                        return Results.Ok(new RespuestaAbm<bool, string>(true, "Registro creado exitosamente"));
                    }
                    return Results.BadRequest(new RespuestaAbm<bool, string>(false, "No se pudo crear el registro"));
                }
                catch (ArgumentException ex)
                {
                    // Validation failures are logged as warnings with the entity name before the
                    // 400 is returned.
                    MyLogger.logger.Warning("Error de validación en POST obj/" + entityName + ": " + ex.Message);
                    return Results.BadRequest(new RespuestaAbm<bool, string>(false, ex.Message));
                }
                catch (InvalidOperationException ex)
                {
                    // The status depends on the message text. Any message containing `No se
                    // encontró` gives 404, and every other `InvalidOperationException`, such as a
                    // constraint failure, gives 400.
                    MyLogger.logger.Warning("Error de operación en POST obj/" + entityName + ": " + ex.Message);
                    // Verificar si es un error de entidad no encontrada
                    if (ex.Message.Contains("No se encontró la entidad") || ex.Message.Contains("No se encontró"))
                    {
                        return Results.NotFound(new RespuestaAbm<bool, string>(false, ex.Message));
                    }
                    return Results.BadRequest(new RespuestaAbm<bool, string>(false, ex.Message));
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "Error inesperado en POST obj/" + entityName + "");
                    return Results.Problem(
                        detail: ex.Message,
                        statusCode: StatusCodes.Status500InternalServerError,
                        title: "Error al crear registro");
                }
            })
            .WithName("OBJ_Create")
            .WithTags("OBJ - CRUD Genérico")
            .WithDescription("Crea un nuevo registro en la entidad especificada. Requiere el permiso ALTA del caso de uso. Valida Foreign Keys, campos requeridos y constraints automáticamente.")
            .Produces<RespuestaAbm<bool, string>>(StatusCodes.Status200OK)
            .Produces<RespuestaAbm<bool, string>>(StatusCodes.Status400BadRequest)
            .Produces<RespuestaAbm<bool, string>>(StatusCodes.Status401Unauthorized)
            .Produces<RespuestaAbm<bool, string>>(StatusCodes.Status403Forbidden)
            .Produces<RespuestaAbm<bool, string>>(StatusCodes.Status404NotFound)
            .Produces(StatusCodes.Status500InternalServerError)
            .RequireAuthorization("RequireInterno");

            // Update. Entity and id are checked first, then the write guard with `MODI`, then the
            // body, handled as in create, then the id, then the service.
            app.MapPut("obj/{entityName}/{id}", async (string entityName, string id, HttpRequest request, HttpContext httpContext, ISistemaConfigService sistemaConfig, IOBJGenericService service) =>
            {
                try
                {
                    // Validar que entityName e id no estén vacíos
                    if (string.IsNullOrWhiteSpace(entityName))
                    {
                        return Results.BadRequest(new RespuestaAbm<bool, string>(false, "El nombre de entidad no puede estar vacío"));
                    }
                    
                    // A whitespace-only id, for example `%20`, is rejected here before
                    // authorization runs.
                    if (string.IsNullOrWhiteSpace(id))
                    {
                        return Results.BadRequest(new RespuestaAbm<bool, string>(false, "El ID no puede estar vacío"));
                    }
                    // The `modificar` action text appears in the 403 message and in the
                    // scope-rejection log.
                    var autorizacion = await RequirePermisoAbmAsync(httpContext, sistemaConfig, "MODI", "modificar", entityName);
                    if (autorizacion != null)
                    {
                        return autorizacion;
                    }
                    // Leer el body del request
                    string bodyString;
                    // The body is read the same way as in create, and the request stream is left
                    // open.
                    try
                    {
                        using StreamReader reader = new StreamReader(
                            request.Body,
                            Encoding.UTF8,
                            detectEncodingFromByteOrderMarks: true,
                            bufferSize: -1,
                            leaveOpen: true);
                        bodyString = await reader.ReadToEndAsync();
                    }
                    catch (Exception ex)
                    {
                        MyLogger.logger.Error(ex, "Error al leer el body en PUT obj/" + entityName + "/" + id);
                        return Results.BadRequest(new RespuestaAbm<bool, string>(false, "Error al leer el body de la solicitud: " + ex.Message));
                    }

                    // An empty body gives 400 even when the id is valid, because an update needs
                    // at least one field.
                    if (string.IsNullOrWhiteSpace(bodyString))
                    {
                        return Results.BadRequest(new RespuestaAbm<bool, string>(false, "El body de la solicitud no puede estar vacío"));
                    }

                    object? data;
                    // Same two-pass parse as create: check the kind on a `JsonElement`, then
                    // deserialize as `object`.
                    try
                    {
                        // Primero intentar deserializar como JsonElement para detectar el tipo
                        var jsonOptions = new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        };
                        
                        // The kind checks match create's, except that the array message names PUT.
                        var jsonElement = JsonSerializer.Deserialize<JsonElement>(bodyString, jsonOptions);
                        
                        // Verificar si es un array
                        if (jsonElement.ValueKind == JsonValueKind.Array)
                        {
                            return Results.BadRequest(new RespuestaAbm<bool, string>(false, "El body debe ser un objeto JSON, no un array. Use PUT para actualizar un solo registro."));
                        }
                        
                        // Verificar si es null
                        if (jsonElement.ValueKind == JsonValueKind.Null)
                        {
                            return Results.BadRequest(new RespuestaAbm<bool, string>(false, "El body no puede ser null"));
                        }
                        
                        // Verificar si es un objeto
                        if (jsonElement.ValueKind != JsonValueKind.Object)
                        {
                            return Results.BadRequest(new RespuestaAbm<bool, string>(false, $"El body debe ser un objeto JSON. Tipo recibido: {jsonElement.ValueKind}"));
                        }
                        
                        // Deserializar como object para mantener la flexibilidad
                        data = JsonSerializer.Deserialize<object>(bodyString, jsonOptions);
                    }
                    catch (JsonException jsonEx)
                    {
                        // Invalid JSON is logged with the entity, the id and a body preview of at
                        // most 200 characters.
                        MyLogger.logger.Warning($"JSON inválido en PUT obj/{entityName}/{id}: {jsonEx.Message}. " +
                            $"Body: {bodyString.Substring(0, Math.Min(200, bodyString.Length))}...");
                        return Results.BadRequest(new RespuestaAbm<bool, string>(false, "El body no es un JSON válido: " + jsonEx.Message));
                    }
                    catch (Exception ex)
                    {
                        MyLogger.logger.Error(ex, "Error al deserializar JSON en PUT obj/" + entityName + "/" + id);
                        return Results.BadRequest(new RespuestaAbm<bool, string>(false, "Error al procesar el JSON: " + ex.Message));
                    }
                    
                    // Validar que data no sea null o vacío
                    if (data is null)
                    {
                        return Results.BadRequest(new RespuestaAbm<bool, string>(false, "No se pudo deserializar el body. Asegúrese de enviar un objeto JSON válido."));
                    }

                    // `{}` is rejected, so an update always carries at least one property.
                    if ((data is Dictionary<string, object> dict && dict.Count == 0)
                        || (data is JsonElement element && element.ValueKind == JsonValueKind.Object && !element.EnumerateObject().Any()))
                    {
                        return Results.BadRequest(new RespuestaAbm<bool, string>(false, "El objeto no puede estar vacío. Debe contener al menos una propiedad para actualizar."));
                    }

                    // Intentar deserializar ID como JSON para PKs compuestas
                    object pkValue;
                    // The id is parsed only after the body has been validated, so a bad body is
                    // reported whatever the id is. The fallback works as in the GET by id: a JSON
                    // object becomes a dictionary, and anything else stays the raw string.
                    try
                    {
                        var parsed = JsonSerializer.Deserialize<Dictionary<string, object>>(id);
                        pkValue = parsed ?? (object)id;
                    }
                    catch
                    {
                        pkValue = id;
                    }
                    
                    // `UpdateAsync` returning false is read as "no such record" and becomes 404.
                    var success = await service.UpdateAsync(entityName, pkValue, data);
                    if (success)
                    {
                        return Results.Ok(new RespuestaAbm<bool, string>(true, "Registro actualizado exitosamente"));
                    }
                    return Results.NotFound(new RespuestaAbm<bool, string>(false, "No se encontró el registro con ID: " + id));
                }
                catch (ArgumentException ex)
                {
                    MyLogger.logger.Warning($"Error de validación en PUT obj/{entityName}/{id}: {ex.Message}");
                    return Results.BadRequest(new RespuestaAbm<bool, string>(false, ex.Message));
                }
                catch (InvalidOperationException ex)
                {
                    // As in create, any message containing `No se encontró` becomes 404. Other
                    // operation errors become 400.
                    MyLogger.logger.Warning($"Error de operación en PUT obj/{entityName}/{id}: {ex.Message}");
                    // Si es un error de registro no encontrado, retornar 404
                    if (ex.Message.Contains("No se encontró registro") || ex.Message.Contains("No se encontró"))
                    {
                        return Results.NotFound(new RespuestaAbm<bool, string>(false, ex.Message));
                    }
                    return Results.BadRequest(new RespuestaAbm<bool, string>(false, ex.Message));
                }
                catch (Exception ex)
                {
                    // The log message is built by string concatenation, unlike the templated logs
                    // in the GET handlers.
                    MyLogger.logger.Error(ex, "Error inesperado en PUT obj/" + entityName + "/" + id);
                    return Results.Problem(
                        detail: ex.Message,
                        statusCode: StatusCodes.Status500InternalServerError,
                        title: "Error al actualizar registro");
                }
            })
            .WithName("OBJ_Update")
            .WithTags("OBJ - CRUD Genérico")
            .WithDescription("Actualiza un registro existente en la entidad especificada. Requiere el permiso MODI del caso de uso.")
            .Produces<RespuestaAbm<bool, string>>(StatusCodes.Status200OK)
            .Produces<RespuestaAbm<bool, string>>(StatusCodes.Status400BadRequest)
            .Produces<RespuestaAbm<bool, string>>(StatusCodes.Status401Unauthorized)
            .Produces<RespuestaAbm<bool, string>>(StatusCodes.Status403Forbidden)
            .Produces<RespuestaAbm<bool, string>>(StatusCodes.Status404NotFound)
            .Produces(StatusCodes.Status500InternalServerError)
            .RequireAuthorization("RequireInterno");

            // Delete. It uses the write guard with `ELIM` and has no body. The id is parsed like
            // in GET by id and PUT.
            app.MapDelete("obj/{entityName}/{id}", async (string entityName, string id, HttpContext httpContext, ISistemaConfigService sistemaConfig, IOBJGenericService service) =>
            {
                try
                {
                    // The `eliminar` action text appears in the 403 message and in the
                    // scope-rejection log.
                    var autorizacion = await RequirePermisoAbmAsync(httpContext, sistemaConfig, "ELIM", "eliminar", entityName);
                    if (autorizacion != null)
                    {
                        return autorizacion;
                    }
                    // Intentar deserializar ID como JSON para PKs compuestas
                    object pkValue;
                    try
                    {
                        // A composite key is sent as a JSON object in the path. A non-JSON id
                        // falls back to the raw string.
                        var parsed = JsonSerializer.Deserialize<Dictionary<string, object>>(id);
                        pkValue = parsed ?? (object)id;
                    }
                    catch
                    {
                        pkValue = id;
                    }
                    
                    // `DeleteAsync` returning false is read as "no matching record" and becomes
                    // 404.
                    var success = await service.DeleteAsync(entityName, pkValue);
                    if (success)
                    {
                        return Results.Ok(new RespuestaAbm<bool, string>(true, "Registro eliminado exitosamente"));
                    }
                    return Results.NotFound(new RespuestaAbm<bool, string>(false, "No se encontró el registro con ID: " + id));
                }
                catch (ArgumentException ex)
                {
                    return Results.BadRequest(new RespuestaAbm<bool, string>(false, ex.Message));
                }
                catch (InvalidOperationException ex)
                {
                    // Unlike the other endpoints, every `InvalidOperationException` here becomes
                    // 400, with no check of the message for not-found text.
                    return Results.BadRequest(new RespuestaAbm<bool, string>(false, ex.Message));
                }
                catch (Exception ex)
                {
                    // The log records both the entity and the id, using a structured template.
                    MyLogger.logger.Error(ex, "Error al eliminar registro en DELETE obj/{EntityName}/{Id}", entityName, id);
                    return Results.Problem(
                        detail: ex.Message,
                        statusCode: StatusCodes.Status500InternalServerError,
                        title: "Error al eliminar registro");
                }
            })
            .WithName("OBJ_Delete")
            .WithTags("OBJ - CRUD Genérico")
            .WithDescription("Elimina un registro específico por su ID. Requiere el permiso ELIM del caso de uso.")
            .Produces<RespuestaAbm<bool, string>>(StatusCodes.Status200OK)
            .Produces<RespuestaAbm<bool, string>>(StatusCodes.Status400BadRequest)
            .Produces<RespuestaAbm<bool, string>>(StatusCodes.Status401Unauthorized)
            .Produces<RespuestaAbm<bool, string>>(StatusCodes.Status403Forbidden)
            .Produces<RespuestaAbm<bool, string>>(StatusCodes.Status404NotFound)
            .Produces(StatusCodes.Status500InternalServerError)
            .RequireAuthorization("RequireInterno");
        }
    }
}
