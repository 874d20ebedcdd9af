/*
 * Saves, deletes and imports cube designs for the OLAP cubes screen, and prepares the data, schema
 * and layout that a pivot query runs on. Each public method first resolves the request context and
 * refuses to act when the request came through a shortcut (NroVista set). Saving and deleting then
 * run one transaction inside the database execution strategy, touching the Detcubos design row,
 * its Usecase shortcut and, on delete, its Parametros mail entry. After the commit, node and
 * permission caches are invalidated only when a shortcut was involved, and an audit entry is
 * written. Checks that fail, and InvalidOperationException thrown in the transaction, come back as
 * user errors through Fallar; any other exception is logged with Registrar and returned as a
 * generic error.
 */
using QuataTia.DTOs.Cubos;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SabioAPI.Services.Cubos;

public sealed partial class CubosService
{
    /// <summary>
    /// Creates a new design, or overwrites the name and blob of design number Reemplazar when that
    /// is set. Every validation returns before any write. The result carries the design number and
    /// the shortcut code when the design has one.
    /// </summary>
    public async Task<CuboGuardarDisenoDTO> GuardarDisenoAsync(CuboGuardarDisenoRequestDTO request)
    {
        var dto = new CuboGuardarDisenoDTO();
        try
        {
            var (ctx, error) = await ResolverContextoAsync();
            if (ctx is null)
                return Fallar(dto, error);

            if (ctx.NroVista is not null)
                return Fallar(dto, CreateUnauthorizedError(
                    "Desde un acceso directo no se pueden guardar diseños. Para guardar cambios, entrá por Cubos OLAP en el menú."));

            // A null name becomes empty and outer spaces are dropped before the length checks, so
            // "   " is rejected as empty and the trimmed name is the one stored and audited.
            var nombre = (request.Nombre ?? string.Empty).Trim();
            if (nombre.Length == 0)
                return Fallar(dto, CreateParameterError("Poné un nombre para el diseño."));
            if (nombre.Length > MaxNombre)
                return Fallar(dto, CreateParameterError($"El nombre puede tener hasta {MaxNombre} caracteres."));

            var cubos = await CubosAsync(ctx.Alias);
            // The cube code must equal, with exact ordinal comparison, the Codigo of one
            // configured cube of this alias.
            if (cubos.All(c => c.Codigo != request.Cubo))
                return Fallar(dto, CreateNotFoundError(
                    $"El cubo {request.Cubo} ya no existe en la configuración. Actualizá la pantalla y elegí otro."));

            if (request.Layout is null)
                return Fallar(dto, CreateParameterError("No hay nada para guardar: consultá el cubo y armá el diseño primero."));

            await using var db = contextFactory.CreateDbContext(ctx.Alias);

            var nombreMayus = nombre.ToUpper();
            // Runs before the transaction. Names are compared trimmed and upper-cased, so "Ventas
            // " and "VENTAS" collide. The design being replaced is left out by its number. When
            // creating, the comparison is against -1, so every row whose number is not -1 takes
            // part.
            var duplicado = await db.Detcubos.AsNoTracking().AnyAsync(d =>
                d.Nombre.Trim().ToUpper() == nombreMayus && d.Numero != (request.Reemplazar ?? -1));
            if (duplicado)
                return Fallar(dto, CreateParameterError("Ya existe un diseño con ese nombre. Por favor elegí otro."));

            // The layout is serialized once, outside the retried block. acceso and accesoNuevo are
            // set inside the lambda and read after it to choose the cache invalidation, the audit
            // text and the result.
            var blob = CuboDisenoFormato.Serializar(request.Layout);
            string? acceso = null;
            var accesoNuevo = false;

            // A transaction opened by hand has to run inside ExecuteAsync so that a retrying
            // strategy can replay the whole unit. The lambda returns the design number, either the
            // replaced one or the new one.
            var strategy = db.Database.CreateExecutionStrategy();
            var numero = await strategy.ExecuteAsync(async () =>
            {
                await using var tx = await db.Database.BeginTransactionAsync();

                int numero;
                if (request.Reemplazar is int reemplazo)
                {
                    // Both checks throw InvalidOperationException, which leaves the transaction
                    // uncommitted and is reported by the outer catch as a parameter error. The
                    // stored cube is trimmed and compared with the request without regard to case.
                    var fila = await db.Detcubos.FirstOrDefaultAsync(d => d.Numero == reemplazo)
                        ?? throw new InvalidOperationException(
                            $"El diseño que querías reemplazar (N° {reemplazo}) ya no existe. Guardalo como uno nuevo.");
                    if (!string.Equals(fila.Cubo.Trim(), request.Cubo, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException(
                            "El diseño que querías reemplazar es de otro cubo. Guardalo como uno nuevo o elegí un diseño de este cubo.");
                    fila.Nombre = nombre;
                    fila.Diseno = blob;
                    numero = fila.Numero;
                }
                else
                {
                    // A new number is max plus one, or 1 for an empty table: with designs 3 and 7
                    // the new one gets 8. Numbers whose shortcut still exists (kept hidden after
                    // deleting its design) are skipped. It is computed inside the transaction next
                    // to the insert.
                    numero = (await db.Detcubos.MaxAsync(d => (int?)d.Numero) ?? 0) + 1;
                    while (true)
                    {
                        // Example: with a maximum of 7 and a leftover shortcut for number 8, the
                        // loop tests 8, finds it in Usecase, and settles on 9 if no shortcut
                        // exists for that code.
                        var codigoPrevio = CodigoAcceso(numero);
                        if (!await db.Usecase.AnyAsync(u => u.Codigo == codigoPrevio))
                            break;
                        numero++;
                    }
                    db.Detcubos.Add(new DetcubosModel
                    {
                        Numero = numero,
                        Cubo = request.Cubo,
                        Nombre = nombre,
                        Diseno = blob
                    });
                }

                // This lookup runs for both new and replaced designs. An existing shortcut is
                // refreshed and made visible again whether or not AccesoDirecto was requested. A
                // new one is created only when it was requested.
                var codigoAcceso = CodigoAcceso(numero);
                var uc = await db.Usecase.FirstOrDefaultAsync(u => u.Codigo == codigoAcceso);
                if (uc is not null)
                {
                    // El diseño ya tiene su acceso directo: se mantiene y se actualiza título y texto,
                    // sin tocar los permisos de nadie.
                    uc.Label = Recortar(nombre, MaxDescri);
                    uc.Descri = Recortar(nombre, MaxDescri);
                    uc.Formul = FormularioCubos;
                    uc.Parame = $"NroVista={numero}";
                    uc.Oculta = false;
                    acceso = codigoAcceso;
                }
                else if (request.AccesoDirecto)
                {
                    db.Usecase.Add(new UsecaseModel
                    {
                        Codigo = codigoAcceso,
                        Descri = Recortar(nombre, MaxDescri),
                        Label = Recortar(nombre, MaxDescri),
                        Bloque = false,
                        Rama = ctx.Rama,
                        Esnodo = true,
                        Nodo = codigoAcceso,
                        Formul = FormularioCubos,
                        Parame = $"NroVista={numero}",
                        Oculta = false
                    });
                    // This flushes the new design and shortcut inside the open transaction before
                    // the permission row is prepared. Nothing becomes visible to others until the
                    // commit below.
                    await db.SaveChangesAsync();
                    await HabilitarAlUsuarioAsync(db, ctx.Alias, codigoAcceso);
                    acceso = codigoAcceso;
                    accesoNuevo = true;
                }

                // This second save writes the Perusuarios row added by HabilitarAlUsuarioAsync, or
                // the changes to an existing shortcut. If anything throws before CommitAsync,
                // disposing tx without a commit discards every change, including the earlier
                // flush.
                await db.SaveChangesAsync();
                await tx.CommitAsync();
                return numero;
            });

            if (acceso is not null)
            {
                // Solo si cambió el Usecase (alta o título): el resto del sistema y otros usuarios
                // no pisan sus cachés con cada guardado.
                await sistemaConfig.InvalidateNodosCacheAsync(ctx.Alias);
                await sistemaConfig.InvalidatePermisosCacheAsync(ctx.Alias);
            }

            var parteAcceso = acceso is null ? string.Empty
                : accesoNuevo ? $" Generó el acceso directo {acceso}." : $" Actualizó el acceso directo {acceso}.";
            // The audit runs only after a successful commit, so a failed save leaves no entry. The
            // verb depends on whether Reemplazar was sent, and parteAcceso adds the shortcut
            // sentence or nothing.
            await AuditarAsync(ctx.Alias,
                $"Cubos OLAP: {(request.Reemplazar is not null ? "modificó" : "creó")} el diseño «{nombre}» " +
                $"(N° {numero}) del cubo {request.Cubo}.{parteAcceso}",
                numero, request.Cubo);

            // TieneAccesoDirecto is true both for a shortcut created in this call and for an
            // existing one that was refreshed.
            dto.Diseno = new CuboDisenoResumenDTO
            {
                Numero = numero,
                Cubo = request.Cubo,
                Nombre = nombre,
                TieneAccesoDirecto = acceso is not null
            };
            dto.AccesoDirecto = acceso;
            return dto;
        }
        catch (InvalidOperationException ex)
        {
            // Carrera entre usuarios: otro borró el diseño después de listarlo. Es de usuario.
            return Fallar(dto, CreateParameterError(ex.Message));
        }
        catch (Exception ex)
        {
            // The log line keeps the raw request values: the untrimmed name, the replaced number
            // or "-", the shortcut flag and a summary of the layout.
            Registrar(ex, "guardar diseño",
                $"cubo {request.Cubo}, nombre «{request.Nombre}», reemplaza {request.Reemplazar?.ToString() ?? "-"}, acceso directo {request.AccesoDirecto}, {Resumen(request.Layout)}");
            return Fallar(dto, CreateGenericError(
                $"No se pudo guardar el diseño «{request.Nombre}»; no se cambió nada. Probá de nuevo. Si vuelve a pasar, " +
                $"avisale al administrador del sistema: el detalle quedó registrado.", ex, MaxFilasPrueba));
        }
    }

    // El diseño con acceso directo sólo le sirve al usuario actual si él puede abrirlo: se le da el
    // permiso en Perusuarios. Al supervisor no se le agrega.
    private async Task HabilitarAlUsuarioAsync(SabioDbContext.SabioDbContext db, string alias, string codigo)
    {
        // The permission row is only added to the context here. The caller's next SaveChangesAsync
        // writes it inside its transaction.
        if (await sistemaConfig.EsUsuarioSupervisorAsync(alias))
            return;

        // The user comes from the "UserId" claim. A missing claim, text that is not a number, a
        // value outside the short range, or zero or less skips the grant without error.
        var idStr = httpContextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;
        if (!short.TryParse(idStr, out short usuario) || usuario <= 0)
            return;

        // An existing permission for this code and user is left as it is, so saving twice does not
        // duplicate the row.
        var ya = await db.Perusuarios.AnyAsync(p => p.Casous == codigo && p.Usuari == usuario);
        if (!ya)
            db.Perusuarios.Add(new PerusuariosModel { Casous = codigo, Usuari = usuario, Habili = true });
    }

    // Borra un diseño. Si tenía acceso directo, lo oculta (con uso registrado) o lo borra, y quita
    // su envío programado por mail.
    public async Task<ResponseModelDTO> EliminarDisenoAsync(int numero)
    {
        // On success the response is returned with no error set.
        var dto = new ResponseModelDTO();
        try
        {
            var (ctx, error) = await ResolverContextoAsync();
            if (ctx is null)
                return Fallar(dto, error);
            if (ctx.NroVista is not null)
                return Fallar(dto, CreateUnauthorizedError(
                    "Desde un acceso directo no se pueden eliminar diseños. Entrá por Cubos OLAP en el menú."));

            await using var db = contextFactory.CreateDbContext(ctx.Alias);
            var strategy = db.Database.CreateExecutionStrategy();
            // The lambda returns whether a shortcut existed, which decides the cache invalidation,
            // and the audit description, which is built before the row is removed.
            var (hayAcceso, borrado) = await strategy.ExecuteAsync(async () =>
            {
                await using var tx = await db.Database.BeginTransactionAsync();

                var fila = await db.Detcubos.FirstOrDefaultAsync(d => d.Numero == numero)
                    ?? throw new InvalidOperationException(
                        $"El diseño N° {numero} ya no existe: puede que otro usuario lo haya eliminado.");

                var codigoAcceso = CodigoAcceso(numero);
                var uc = await db.Usecase.FirstOrDefaultAsync(u => u.Codigo == codigoAcceso);
                var textoAcceso = string.Empty;
                if (uc is not null)
                {
                    // Con uso registrado no se borra físicamente (la trazabilidad de LOGS lo referencia):
                    // se oculta del menú. Sin uso, se borra.
                    var conUso = await db.Logs.AnyAsync(l => l.Casous == codigoAcceso);
                    if (conUso)
                    {
                        uc.Oculta = true;
                        textoAcceso = $" El acceso directo {codigoAcceso} quedó oculto del menú (tiene uso registrado en LOGS).";
                    }
                    else
                    {
                        db.Usecase.Remove(uc);
                        textoAcceso = $" Borró el acceso directo {codigoAcceso}.";
                    }
                }

                var codigoEnvio = CodigoEnvio(numero);
                // The scheduled mail setting is keyed by CodigoEnvio(numero) and is removed in the
                // same transaction, even when the design had no shortcut.
                var envio = await db.Parametros.FirstOrDefaultAsync(p => p.Codigo == codigoEnvio);
                if (envio is not null)
                {
                    db.Parametros.Remove(envio);
                    textoAcceso += " Quitó su envío programado por mail.";
                }

                // The trimmed name and cube are read before Remove, so the audit text still
                // describes the deleted row.
                var descripcion = $"«{fila.Nombre.Trim()}» (N° {numero}) del cubo {fila.Cubo.Trim()}.{textoAcceso}";
                db.Detcubos.Remove(fila);

                await db.SaveChangesAsync();
                await tx.CommitAsync();
                return (hayAcceso: uc is not null, borrado: descripcion);
            });

            // A shortcut that was hidden or removed changes the menu and the permissions, so both
            // caches are cleared. Deleting a design without a shortcut leaves them alone.
            if (hayAcceso)
            {
                await sistemaConfig.InvalidateNodosCacheAsync(ctx.Alias);
                await sistemaConfig.InvalidatePermisosCacheAsync(ctx.Alias);
            }

            await AuditarAsync(ctx.Alias, $"Cubos OLAP: eliminó el diseño {borrado}", numero, null);
            return dto;
        }
        catch (InvalidOperationException ex)
        {
            // Carrera entre dos usuarios: otro borró el diseño entre listar y eliminar. No es un error
            // técnico, es de usuario.
            return Fallar(dto, CreateNotFoundError(ex.Message));
        }
        catch (Exception ex)
        {
            Registrar(ex, "eliminar diseño", $"diseño N° {numero}");
            return Fallar(dto, CreateGenericError(
                $"No se pudo eliminar el diseño; no se borró nada. Probá de nuevo. Si vuelve a pasar, " +
                $"avisale al administrador del sistema: el detalle quedó registrado.", ex, MaxFilasPrueba));
        }
    }

    // Lee un .cubo del cliente y devuelve el layout ya leído y adaptado al esquema del cubo
    // consultado. No persiste nada.
    public async Task<CuboDisenoDTO> ImportarDisenoAsync(CuboImportarDisenoRequestDTO request)
    {
        // Nothing is written here. The returned layout and the warnings in Avisos are for the
        // client to apply.
        var dto = new CuboDisenoDTO();
        try
        {
            var (ctx, error) = await ResolverContextoAsync();
            if (ctx is null)
                return Fallar(dto, error);

            if (ctx.NroVista is not null)
                return Fallar(dto, CreateUnauthorizedError(
                    "Desde un acceso directo no se pueden importar diseños. Entrá por Cubos OLAP en el menú."));

            byte[] contenido;
            try
            {
                // A null payload becomes an empty string, which decodes to an empty array and goes
                // on to Leer. Only text that is not valid base64 is rejected at this point.
                contenido = Convert.FromBase64String(request.ContenidoBase64 ?? string.Empty);
            }
            catch (FormatException)
            {
                return Fallar(dto, CreateParameterError(
                    "El archivo no se pudo leer. Elegí un .cubo exportado desde la web o desde el escritorio."));
            }

            // El diseño se adapta a los campos del cubo ya consultado con el período pedido.
            var (codigo, mensajeClave, errorClave) = await ClaveAsync(ctx.Alias, request.Cubo, request.Desde, request.Hasta);
            if (errorClave is not null)
                return Fallar(dto, errorClave);
            // Import only looks in the cache and never loads data. A cube and period that were
            // never queried, or are no longer cached, give null here.
            var datos = datosCache.Buscar(codigo!);
            if (datos is null)
                return Fallar(dto, CreateParameterError(
                    "Primero consultá el cubo (con el período que quieras) y después importá el diseño: " +
                    "se adapta a los campos de ese cubo."));

            var esquema = await EsquemaAsync(ctx.Alias, request.Cubo, datos);
            // Leer adds its warnings to dto.Avisos and returns null for an unreadable file.
            // Normalizar then appends its own warnings to the same list, so the client receives
            // both.
            var layout = CuboDisenoFormato.Leer(contenido, esquema, datos, dto.Avisos);
            if (layout is null)
                return Fallar(dto, CreateParameterError(
                    "Ese archivo no es un diseño de cubo que se pueda leer. " +
                    "Tiene que ser un .cubo exportado desde la web o desde el escritorio."));

            Normalizar(layout, esquema, dto.Avisos);
            dto.Layout = layout;
            return dto;
        }
        catch (Exception ex)
        {
            Registrar(ex, "importar diseño",
                $"cubo {request.Cubo}, archivo de {((request.ContenidoBase64?.Length ?? 0) * 3 / 4):N0} bytes");
            return Fallar(dto, CreateGenericError(
                "No se pudo importar el diseño del archivo. Si vuelve a pasar, " +
                "avisale al administrador del sistema: el detalle quedó registrado.", ex, MaxFilasPrueba));
        }
    }

    // Resuelve de qué cubo salen los datos de una petición: el del diseño pedido (o el del acceso
    // directo) o, si no hay, el del request. Con cubo fijo sólo se consulta ese cubo. Devuelve los
    // datos, el esquema y el layout ya normalizado.
    private async Task<(CuboDatos? Datos, CuboEsquema Esquema, PivotLayoutDTO Layout, string Codigo, ErrorModelDTO? Error)>
        PrepararAsync(PivotConsultaRequestDTO consulta, CancellationToken ct)
    {
        // On every error path the schema and layout are returned as null!, so callers must check
        // Error before using them.
        var (ctx, error) = await ResolverContextoAsync();
        if (ctx is null)
            return (null, null!, null!, string.Empty, error);

        // Desde un acceso directo sólo se abre el diseño de ese acceso.
        var nroAbrir = consulta.Diseno ?? ctx.NroVista;
        if (ctx.NroVista is not null && nroAbrir != ctx.NroVista)
            return (null, null!, null!, string.Empty, CreateUnauthorizedError(MsgSoloSuDiseno));

        var codigo = consulta.Cubo;
        // If a design number is given but DisenoAsync returns null, the cube from the request is
        // used.
        CubosService.DetcubosInfo? info = nroAbrir is int nro ? await DisenoAsync(ctx.Alias, nro) : null;
        if (info is not null)
            codigo = info.Cubo;
        // The fixed-cube check runs after the design's cube has been resolved, so opening a design
        // that belongs to another cube is refused too.
        if (ctx.CuboFijo is not null && !string.Equals(codigo, ctx.CuboFijo, StringComparison.OrdinalIgnoreCase))
            return (null, null!, null!, codigo, CreateUnauthorizedError(MsgSoloSuCubo));

        var carga = await DatosAsync(ctx.Alias, codigo, consulta.Desde, consulta.Hasta, false, ct, false);
        // EnProceso set means the data for this cube and period is still loading. The caller is
        // asked to wait, not shown an error from the load.
        if (carga.EnProceso is not null)
            return (null, null!, null!, codigo, CreateParameterError(MsgCargando));
        if (carga.Datos is null)
            return (null, null!, null!, codigo, carga.Error);

        var esquema = await EsquemaAsync(ctx.Alias, codigo, carga.Datos);
        // Without a layout in the request, the schema's initial layout is used. Normalizar's
        // warnings go to a list that is then discarded, so they do not reach the caller here.
        var layout = consulta.Layout ?? esquema.LayoutInicial();
        Normalizar(layout, esquema, new List<string>());
        return (carga.Datos, esquema, layout, codigo, null);
    }
}
