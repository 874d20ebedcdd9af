using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services.Mcp;
using SabioAPI.Services.WhatsApp;
using QuataTia.DTOs.CRM;
using SabioDbContext;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SabioAPI.Services.CRM;

/// <summary>
/// Lo propio del Planner sobre cada tarea del CRM —etiquetas, prioridad, checklist,
/// comentarios, adjuntos, grabaciones, actividad— va en un documento de <c>CRM_DOCUMENTOS</c>
/// por tarea, <c>planner:&lt;número&gt;</c>, con JSON adentro.
/// Cada cambio se publica en vivo con <i>quién</i> lo hizo.
/// </summary>
public partial class CrmPlannerService : ServiceErrorBase, ICrmPlannerService
{
    public const int TopeAdjuntoBytes = 15728640;
    private const int TopeTexto = 4000;
    private const int TopeActividad = 200;
    private const int DiasPlanReciente = 120;

    public CrmPlannerService(
        ISabioDbContextFactory dbFactory,
        IHttpContextAccessor http,
        CrmPlannerEnVivo enVivo,
        ICrmPlannerAccesoService acceso)
    {
        _dbFactory = dbFactory;
        _http = http;
        _enVivo = enVivo;
        _acceso = acceso;
    }

    private Task ExigirEditarAsync(string alias, int numero, CancellationToken ct) =>
        _acceso.ExigirEditarAsync(alias, numero, ct);

    /// <summary><b>El extra propio de una tarea</b> — etiquetas, checklist, comentarios,
    /// adjuntos, actividad. Sin nada todavía, vacío: la tarea de siempre, sin extras.</summary>
    public async Task<CrmPlannerExtraDTO> ObtenerAsync(string alias, int numero, CancellationToken ct = default)
    {
        // Sin acceso a la cuenta, la tarea ni se ve.
        await _acceso.ExigirUsarAsync(alias, ct);
        await using var db = _dbFactory.CreateDbContext(alias);
        var (extra, _) = await LeerAsync(db, numero, ct);
        return extra;
    }

    /// <summary>Cuánto va con el checklist, los comentarios y los adjuntos, por tarea —
    /// para que la lista muestre de un vistazo lo que cuesta abrirla. Se lee de los
    /// documentos de las tareas, en lotes.</summary>
    public async Task<Dictionary<int, CrmPlannerResumenDTO>> ResumenesAsync(
        string alias, IReadOnlyCollection<int> numeros, CancellationToken ct = default)
    {
        var resumenes = new Dictionary<int, CrmPlannerResumenDTO>();
        if (numeros.Count == 0) return resumenes;

        await using var db = _dbFactory.CreateDbContext(alias);

        // Duplicates are removed, then the names are queried 500 at a time so the IN list stays
        // bounded. Example: 1,203 distinct numbers make 3 queries.
        var distintos = numeros.Distinct().ToList();
        const int lote = 500;
        for (var i = 0; i < distintos.Count; i += lote)
        {
            var cuentas = distintos.Skip(i).Take(lote).ToList();
            var nombres = cuentas.Select(Nombre).ToList();

            var docs = await db.Crm_Documentos.AsNoTracking()
                .Where(d => d.Nombre != null && nombres.Contains(d.Nombre))
                .Select(d => new { d.Nombre, d.Data })
                .ToListAsync(ct);

            foreach (var d in docs)
            {
                var nombre = d.Nombre!;
                var n = "planner:".Length;
                // Only names that are exactly "planner:<int>" parse here. Attachment names have a
                // second colon, so TryParse fails and they are skipped. Example: "planner:42"
                // becomes 42.
                if (!int.TryParse(nombre[n..], out var numero)) continue;
                var extra = Deserializar(d.Data);
                resumenes[numero] = new CrmPlannerResumenDTO
                {
                    Etiquetas = extra.Etiquetas,
                    Prioridad = extra.Prioridad,
                    ChecklistHechos = extra.Checklist.Count(x => x.Hecho),
                    ChecklistTotal = extra.Checklist.Count,
                    Comentarios = extra.Comentarios.Count,
                    Adjuntos = extra.Adjuntos.Count,
                    // Lo último que pasó en la tarea: un comentario o una línea de actividad.
                    UltimaNovedad = extra.Comentarios.Select(c => (DateTime?)c.Fecha)
                        .Concat(extra.Actividad.Select(a => (DateTime?)a.Fecha)).Max()
                };
            }
        }

        return resumenes;
    }

    public async Task<CrmPlannerExtraDTO> ComentarAsync(string alias, int numero, string texto, CancellationToken ct = default)
    {
        await _acceso.ExigirUsarAsync(alias, ct);
        return await CambiarAsync(alias, numero, (extra, yo) =>
        {
            var limpio = Limpiar(texto) ?? throw new InvalidOperationException("Escribí el comentario.");
            extra.Comentarios.Add(new CrmPlannerComentarioDTO
            {
                Id = Guid.NewGuid().ToString("N")[..12],
                Usuario = yo.Numero,
                Autor = yo.Nombre,
                Texto = limpio,
                Fecha = DateTime.Now,
                Asistente = SabioAPI.Services.Mcp.McpTokenService.Asistente(_http.HttpContext)
            });
        }, ct);
    }

    /// <summary>Un comentario de Sabio en el chat de la tarea. Sin texto, no hace nada.</summary>
    public async Task ComentarComoSabioAsync(string alias, int numero, string texto, CancellationToken ct = default)
    {
        var limpio = Limpiar(texto);
        if (limpio is null) return;
        await CambiarAsync(alias, numero, (extra, _) => extra.Comentarios.Add(new CrmPlannerComentarioDTO
        {
            Id = Guid.NewGuid().ToString("N")[..12],
            Usuario = 0,
            Autor = "Sabio",
            Texto = limpio,
            Fecha = DateTime.Now,
        }), ct);
    }

    public async Task<CrmPlannerExtraDTO> EditarComentarioAsync(string alias, int numero, string id, string texto, CancellationToken ct = default)
    {
        await _acceso.ExigirUsarAsync(alias, ct);
        return await CambiarAsync(alias, numero, (extra, yo) =>
        {
            var c = extra.Comentarios.FirstOrDefault(x => x.Id == id)
                ?? throw new KeyNotFoundException("El comentario ya no está.");
            // Only the author may edit. Saving blank text deletes the comment instead of storing
            // it empty.
            if (c.Usuario != yo.Numero)
                throw new UnauthorizedAccessException("Sólo quien escribió el comentario lo puede cambiar.");
            var limpio = Limpiar(texto);
            if (limpio is null) extra.Comentarios.Remove(c);
            else { c.Texto = limpio; c.Editado = true; }
        }, ct);
    }

    /* ------------------------------------------------------------------ */
    /* Checklist                                                           */
    /* ------------------------------------------------------------------ */

    public async Task<CrmPlannerExtraDTO> AgregarPasoAsync(string alias, int numero, string texto, CancellationToken ct = default)
    {
        await ExigirEditarAsync(alias, numero, ct);
        return await CambiarAsync(alias, numero, (extra, _) =>
        {
            var limpio = Limpiar(texto) ?? throw new InvalidOperationException("Escribí el paso.");
            extra.Checklist.Add(new CrmPlannerItemDTO
            {
                Id = Guid.NewGuid().ToString("N")[..12],
                Texto = limpio,
            });
        }, ct);
    }

    public async Task<CrmPlannerExtraDTO> MarcarPasoAsync(string alias, int numero, string id,
        bool hecho, bool borrar, CancellationToken ct = default)
    {
        await ExigirEditarAsync(alias, numero, ct);
        return await CambiarAsync(alias, numero, (extra, yo) =>
        {
            var paso = extra.Checklist.FirstOrDefault(p => p.Id == id)
                ?? throw new KeyNotFoundException("El paso ya no está.");
            // Deleting a step does not log activity. Only completing one does.
            if (borrar) { extra.Checklist.Remove(paso); return; }
            paso.Hecho = hecho;
            paso.HechoPor = hecho ? yo.Nombre : null;
            paso.HechoEn = hecho ? DateTime.Now : null;
            if (hecho) Anotar(extra, yo.Nombre, "completó «" + Recortar(paso.Texto, 60) + "»");
        }, ct);
    }

    /* ------------------------------------------------------------------ */
    /* Etiquetas y prioridad                                               */
    /* ------------------------------------------------------------------ */

    /// <summary>Las etiquetas y la prioridad van en el documento de la tarea. Sólo quedan
    /// las etiquetas de la configuración; una prioridad fuera de 1 a 4 queda en 3.</summary>
    public async Task<CrmPlannerExtraDTO> MarcarAsync(string alias, int numero, CrmPlannerMarcasDTO marcas, CancellationToken ct = default)
    {
        await ExigirEditarAsync(alias, numero, ct);
        var validas = LeerConfig(alias).Etiquetas.Select(x => x.Id).ToHashSet(StringComparer.Ordinal);
        return await CambiarAsync(alias, numero, (extra, yo) =>
        {
            // Labels not in the current configuration are dropped silently, and repeats are
            // collapsed. A null list clears all labels.
            var etiquetas = (marcas.Etiquetas ?? new()).Where(validas.Contains).Distinct().ToList();
            // Any priority outside 1 to 4, including null, becomes 3. Activity is only logged when
            // the final value differs from the stored one.
            var prioridad = marcas.Prioridad is >= 1 and <= 4 ? marcas.Prioridad : 3;
            if (prioridad != extra.Prioridad)
                Anotar(extra, yo.Nombre, "le puso prioridad " + CrmPlanner.NombrePrioridad(prioridad).ToLowerInvariant());
            extra.Etiquetas = etiquetas;
            extra.Prioridad = prioridad;
        }, ct);
    }

    /* ------------------------------------------------------------------ */
    /* Archivos                                                            */
    /* ------------------------------------------------------------------ */

    public async Task<CrmPlannerExtraDTO> AdjuntarAsync(
        string alias, int numero, string nombre, string tipo, byte[] contenido, CancellationToken ct = default,
        bool exigirPermiso = true)
    {
        // Desde afuera se controla el permiso; desde adentro lo controla quien llama.
        if (exigirPermiso) await ExigirEditarAsync(alias, numero, ct);
        if (contenido.Length == 0) throw new InvalidOperationException("El archivo está vacío.");
        if (contenido.Length > TopeAdjuntoBytes)
            throw new InvalidOperationException("El archivo pasa de 15 MB.");
        var archivo = Path.GetFileName(string.IsNullOrWhiteSpace(nombre) ? "archivo" : nombre.Trim());

        int numeroNuevo;
        // This context is disposed before the bytes are written. The insert has to be saved first
        // so that numeroNuevo exists for the ExecuteUpdate below.
        await using (var db = _dbFactory.CreateDbContext(alias))
        {
            var cuenta = await CuentaDeAsync(db, numero, ct);
            using (await CrmNumeracionCandado.TomarAsync(alias, ct))
            {
                var tipomedia = await TipoDocumentoAsync(db, ct);
                // The next document number is read as max+1, so this read and the insert must stay
                // inside the numbering lock; two uploads outside it could take the same number.
                numeroNuevo = (await db.Crm_Documentos.MaxAsync(d => (int?)d.Numero, ct) ?? 0) + 1;
                db.Crm_Documentos.Add(new Crm_DocumentosModel
                {
                    Numero = numeroNuevo,
                    Cuenta = cuenta,
                    Nombre = Recortar(Nombre(numero) + ":" + FirebirdIso88591Text.Sanear(archivo), 100),
                    Tipomedia = tipomedia,
                    Data = [],
                    Interno = 1,
                    Fechahora = DateTime.Now,
                });
                await db.SaveChangesAsync(ct);
            }
        }

        // El alta va sin el archivo; los bytes se escriben aparte. Si algo falla de acá
        // en adelante, el documento recién creado se borra.
        try
        {
            await using (var db = _dbFactory.CreateDbContext(alias))
            {
                await db.Crm_Documentos
                    .Where(d => d.Numero == numeroNuevo)
                    .ExecuteUpdateAsync(s => s.SetProperty(d => d.Data, contenido), ct);
            }

            return await CambiarAsync(alias, numero, (extra, yo) =>
            {
                extra.Adjuntos.Add(new CrmPlannerAdjuntoDTO
                {
                    Id = numeroNuevo,
                    Nombre = archivo,
                    Bytes = contenido.Length,
                    Tipo = string.IsNullOrWhiteSpace(tipo) ? "application/octet-stream" : tipo,
                    Autor = yo.Nombre,
                    Usuario = yo.Numero,
                    Fecha = DateTime.Now,
                });
                Anotar(extra, yo.Nombre, "adjuntó " + archivo);
            }, ct);
        }
        catch
        {
            try
            {
                await using var limpieza = _dbFactory.CreateDbContext(alias);
                await limpieza.Crm_Documentos
                    .Where(d => d.Numero == numeroNuevo)
                    .ExecuteDeleteAsync(CancellationToken.None);
            }
            catch (Exception err)
            {
                MyLogger.logger.Warning(err, "CRM Planner: quedó un adjunto huérfano ({Documento}) en {Alias}",
                    numeroNuevo, alias);
            }
            // The original exception is rethrown even if the cleanup worked. A failed cleanup is
            // only logged.
            throw;
        }
    }

    /// <summary>El adjunto crudo, para sacarlo del CRM —los bytes, el nombre y el tipo con
    /// los que se subió. Sale de la tarea, así que sólo se atiende a quien puede usar la cuenta.</summary>
    public async Task<(byte[] Contenido, string Nombre, string Tipo)?> BajarAdjuntoAsync(
        string alias, int numero, int adjunto, CancellationToken ct = default)
    {
        await _acceso.ExigirUsarAsync(alias, ct);
        await using var db = _dbFactory.CreateDbContext(alias);
        var extra = (await LeerAsync(db, numero, ct)).Extra;
        var rel = extra.Adjuntos.FirstOrDefault(a => a.Id == adjunto);
        if (rel is null) return null;
        // Sólo si el documento es de esta tarea.
        var prefijo = Nombre(numero) + ":";
        // The StartsWith check means an id in the task's JSON can only return a document whose
        // name belongs to this task. A listed id that points at another task's document gives
        // null.
        var data = await db.Crm_Documentos.AsNoTracking()
            .Where(d => d.Numero == adjunto && d.Nombre != null && d.Nombre.StartsWith(prefijo))
            .Select(d => d.Data)
            .FirstOrDefaultAsync(ct);
        // El registro de la tarea puede sobrevivirle a lo que hay en la BD.
        return data == null ? null : (data, rel.Nombre, rel.Tipo ?? "application/octet-stream");
    }

    /// <summary>Suma una grabación al extra de la tarea (o, con el mismo id, la reemplaza).
    /// Después la completa <c>ActualizarGrabacionAsync</c>.</summary>
    public Task<CrmPlannerExtraDTO> SumarGrabacionAsync(string alias, int numero, CrmPlannerGrabacionDTO grabacion, CancellationToken ct = default) =>
        CambiarAsync(alias, numero, (extra, yo) =>
        {
            // Removing by Id first makes this an upsert. The same id never appears twice, and the
            // entry moves to the end.
            extra.Grabaciones.RemoveAll(g => g.Id == grabacion.Id);
            grabacion.Autor = yo.Nombre;
            grabacion.Usuario = yo.Numero;
            grabacion.Fecha = DateTime.Now;
            extra.Grabaciones.Add(grabacion);
            Anotar(extra, yo.Nombre, "subió la grabación " + Recortar(grabacion.Nombre, 80));
        }, ct);

    /// <summary>Saca una grabación de la tarea y la devuelve.
    /// La sacan quien la subió o quien dirige el plan.</summary>
    public async Task<(CrmPlannerExtraDTO extra, CrmPlannerGrabacionDTO grabacion)> QuitarGrabacionAsync(
        string alias, int numero, string id, CancellationToken ct = default)
    {
        await ExigirEditarAsync(alias, numero, ct);
        bool dirige;
        await using (var db = _dbFactory.CreateDbContext(alias))
        {
            var tarea = await db.Mov_Relaciones.AsNoTracking().Where(m => m.Numero == numero)
                .Select(m => new { Cuenta = (int?)m.Cuenta, Tipo = (short?)m.Tiprel })
                .FirstOrDefaultAsync(ct);
            // A missing task means "does not direct". Null Cuenta or Tipo are passed on as 0.
            dirige = tarea != null && await _acceso.DirigeAsync(alias, tarea.Cuenta ?? 0, tarea.Tipo ?? 0, ct);
        }

        CrmPlannerGrabacionDTO? sacada = null;
        var extra = await CambiarAsync(alias, numero, (e, yo) =>
        {
            var g = e.Grabaciones.FirstOrDefault(x => x.Id == id) ?? throw new KeyNotFoundException("La grabación ya no está.");
            // Whether the user directs the plan is worked out before the turn. The per-item
            // ownership check happens inside the turn, against the JSON as read there.
            if (!dirige && g.Usuario != yo.Numero)
                throw new UnauthorizedAccessException("La saca quien la subió o quien dirige el plan.");
            e.Grabaciones.Remove(g);
            Anotar(e, yo.Nombre, "sacó la grabación " + Recortar(g.Nombre, 80));
            sacada = g;
        }, ct);
        // sacada is set whenever CambiarAsync returns, because the lambda either assigns it or
        // throws.
        return (extra, sacada!);
    }

    /// <summary>Cambia una grabación que ya está en la tarea. Si el cambio devuelve un texto,
    /// queda como línea de actividad a nombre de Sabio. Devuelve si la grabación estaba.</summary>
    public async Task<bool> ActualizarGrabacionAsync(string alias, int numero, string id, Func<CrmPlannerGrabacionDTO, string?> cambio, CancellationToken ct = default)
    {
        var esta = false;
        await CambiarAsync(alias, numero, (e, _) =>
        {
            var g = e.Grabaciones.FirstOrDefault(x => x.Id == id);
            // A recording that is missing is not an error. The document is still rewritten and a
            // change is still published.
            if (g is null) return;
            esta = true;
            // The callback runs inside the task's turn, so it must not call CambiarAsync on the
            // same task; the lock is per key and would wait on itself.
            var registro = cambio(g);                    // si lo que cambió merece una línea de actividad
            if (registro is not null) Anotar(e, "Sabio", registro);
        }, ct);
        return esta;
    }

    /// <summary>Saca un adjunto de la tarea, y su documento. Lo saca quien lo subió o quien
    /// dirige el plan.</summary>
    public async Task<CrmPlannerExtraDTO> QuitarAdjuntoAsync(
        string alias, int numero, int adjunto, CancellationToken ct = default)
    {
        await ExigirEditarAsync(alias, numero, ct);
        bool dirige;
        await using (var db = _dbFactory.CreateDbContext(alias))
        {
            var tarea = await db.Mov_Relaciones.AsNoTracking().Where(m => m.Numero == numero)
                .Select(m => new { Cuenta = (int?)m.Cuenta, Tipo = (short?)m.Tiprel })
                .FirstOrDefaultAsync(ct);
            dirige = tarea != null && await _acceso.DirigeAsync(alias, tarea.Cuenta ?? 0, tarea.Tipo ?? 0, ct);
        }

        var extra = await CambiarAsync(alias, numero, (e, yo) =>
        {
            var rel = e.Adjuntos.FirstOrDefault(a => a.Id == adjunto)
                ?? throw new KeyNotFoundException("El adjunto ya no está.");
            // En registros viejos no quedó el Usuario: se cae al Autor.
            var propio = rel.Usuario > 0 ? rel.Usuario == yo.Numero
                : string.Equals(rel.Autor, yo.Nombre, StringComparison.OrdinalIgnoreCase);
            if (!dirige && !propio)
                throw new UnauthorizedAccessException("Lo saca quien lo subió o quien dirige el plan.");
            e.Adjuntos.Remove(rel);
            Anotar(e, yo.Nombre, "sacó " + rel.Nombre);
        }, ct);

        // El documento, sólo si es de esta tarea.
        await using (var db = _dbFactory.CreateDbContext(alias))
        {
            var prefijo = Nombre(numero) + ":";
            await db.Crm_Documentos
                .Where(d => d.Numero == adjunto && d.Nombre != null && d.Nombre.StartsWith(prefijo))
                .ExecuteDeleteAsync(CancellationToken.None);
        }
        return extra;
    }

    /// <summary>Anota en la actividad de la tarea lo que hizo el asistente. Si no se puede,
    /// queda en el log y se avisa igual a quien tenga la tarea abierta.</summary>
    public async Task AnotarAsync(string alias, int numero, string texto, CancellationToken ct = default)
    {
        try
        {
            await CambiarAsync(alias, numero, (extra, yo) => Anotar(extra, yo.Nombre, texto), ct);
        }
        catch (Exception err) when (err is not OperationCanceledException)
        {
            // Ej.: la tarea se borró y la actividad ya no tiene adónde.
            MyLogger.logger.Warning(err, "CRM Planner: no se pudo anotar la actividad de la tarea {Numero} ({Alias})", numero, alias);
            Avisar(alias, numero);
        }
    }

    /// <summary>Una tarea nueva propuesta mirando un mail: le pone prioridad, etiquetas,
    /// pasos y contexto, y deja el mail de origen enganchado.</summary>
    public Task<CrmPlannerExtraDTO> IniciarDesdeMailAsync(string alias, int numero, CrmPlannerTareaPropuestaDTO tarea, CrmPlannerOrigenMailDTO origen, string? contexto, CancellationToken ct = default)
    {
        var validas = LeerConfig(alias).Etiquetas.Select(x => x.Id).ToHashSet(StringComparer.Ordinal);
        return CambiarAsync(alias, numero, (extra, yo) =>
        {
            extra.Prioridad = tarea.Prioridad is >= 1 and <= 4 ? tarea.Prioridad : 3;
            extra.Etiquetas = (tarea.Etiquetas ?? new()).Where(validas.Contains).Distinct().ToList();
            // Blank steps are dropped before the first 15 are taken, so up to 15 non-empty steps
            // are kept.
            foreach (var paso in (tarea.Pasos ?? new()).Select(Limpiar).OfType<string>().Take(15))
                extra.Checklist.Add(new CrmPlannerItemDTO { Id = Guid.NewGuid().ToString("N")[..12], Texto = paso });
            var resumen = Limpiar(contexto);
            if (resumen is not null)
                extra.Comentarios.Add(new CrmPlannerComentarioDTO
                {
                    Id = Guid.NewGuid().ToString("N")[..12],
                    Usuario = yo.Numero,
                    Autor = yo.Nombre,
                    Texto = resumen,
                    Fecha = DateTime.Now,
                });
            extra.Mail = origen;
            // Prioridad and Etiquetas are overwritten, not merged. Steps, the comment and activity
            // are appended to whatever the task already has.
            Anotar(extra, yo.Nombre, "la creó con Selrovik desde el mail «" + Recortar(origen.Asunto, 80) + "»");
        }, ct);
    }

    /// <summary>Suma un mail a una tarea que ya existe, con un comentario. El mail de
    /// origen, si la tarea no tenía uno, pasa a ser éste.</summary>
    public async Task<CrmPlannerExtraDTO> SumarMailAsync(string alias, int numero, CrmPlannerOrigenMailDTO origen, string? contexto, CancellationToken ct = default)
    {
        await _acceso.ExigirUsarAsync(alias, ct);
        // Without context, the comment is built from the subject, plus the sender when there is
        // one.
        var texto = Limpiar(contexto)
            ?? $"Se sumó el mail «{origen.Asunto}»{(string.IsNullOrWhiteSpace(origen.Remitente) ? "" : " de " + origen.Remitente)}.";
        return await CambiarAsync(alias, numero, (extra, yo) =>
        {
            extra.Comentarios.Add(new CrmPlannerComentarioDTO
            {
                Id = Guid.NewGuid().ToString("N")[..12],
                Usuario = yo.Numero,
                Autor = yo.Nombre,
                Texto = texto,
                Fecha = DateTime.Now,
            });
            // The first mail stays the origin. Later mails only add a comment and an activity
            // line.
            extra.Mail ??= origen;
            Anotar(extra, yo.Nombre, "sumó el mail «" + Recortar(origen.Asunto, 80) + "»");
        }, ct);
    }

    /// <summary>Las tareas de una cuenta que ya tienen enganchado un mail de esta
    /// conversación — para saber si un mail nuevo va a una tarea que ya existe. Se mira
    /// dentro del JSON de cada documento.</summary>
    public async Task<List<int>> TareasDeConversacionAsync(string alias, int cuenta, string conversacion, CancellationToken ct = default)
    {
        if (cuenta <= 0 || string.IsNullOrWhiteSpace(conversacion)) return [];

        await using var db = _dbFactory.CreateDbContext(alias);
        var docs = await db.Crm_Documentos.AsNoTracking()
            .Where(d => d.Cuenta == cuenta && d.Nombre != null && d.Nombre.StartsWith("planner:"))
            .Select(d => new { d.Numero, d.Nombre })
            .ToListAsync(ct);
        // Los adjuntos («planner:<número>:<archivo>») no son un número y quedan afuera.
        var pares = docs
            .Select(d => (Documento: d.Numero, Tarea: int.TryParse(d.Nombre!["planner:".Length..], out var n) ? n : 0))
            .Where(d => d.Tarea > 0)
            .ToList();
        if (pares.Count == 0) return [];

        var ids = pares.Select(p => p.Documento).ToList();
        // Data is loaded in a second query only for the task documents, so attachment bytes are
        // never pulled. Deserializing every one of them is still linear in the number of tasks in
        // the account.
        var datos = await db.Crm_Documentos.AsNoTracking()
            .Where(d => ids.Contains(d.Numero))
            .Select(d => new { d.Numero, d.Data })
            .ToListAsync(ct);
        var tareaDe = pares.ToDictionary(p => p.Documento, p => p.Tarea);
        return datos
            .Where(d => string.Equals(Deserializar(d.Data).Mail?.Conversacion, conversacion, StringComparison.Ordinal))
            .Select(d => tareaDe[d.Numero])
            .Distinct()
            .ToList();
    }

    /* ------------------------------------------------------------------ */
    /* Planes                                                              */
    /* ------------------------------------------------------------------ */

    /// <summary>Los planes: las cuentas con tareas abiertas, o cerradas en los últimos
    /// <see cref="DiasPlanReciente"/> días, con su avance; de un tipo, si viene.</summary>
    public async Task<List<CrmPlannerPlanDTO>> PlanesAsync(string alias, int? tipo, CancellationToken ct = default)
    {
        await _acceso.ExigirUsarAsync(alias, ct);
        await using var db = _dbFactory.CreateDbContext(alias);
        var query = db.Mov_Relaciones.AsNoTracking();
        // Tipo 0 or null means every type.
        if (tipo is > 0) { var t = (short)tipo.Value; query = query.Where(m => m.Tiprel == t); }

        var desde = DateTime.Today.AddDays(-DiasPlanReciente);
        var cuentas = await query.Where(m => m.Fecrea == null || m.Fecrea >= desde)
            .Select(m => m.Cuenta).Distinct().ToListAsync(ct);
        if (cuentas.Count == 0) return [];

        var tareas = await query.Where(m => cuentas.Contains(m.Cuenta))
            .Select(m => new { m.Cuenta, m.Tiprel, m.Respon, m.Fecalt, m.Fecven, m.Fecrea })
            .ToListAsync(ct);
        var nombres = await db.Cuentas.AsNoTracking().Where(c => cuentas.Contains(c.Numint))
            .Select(c => new { c.Numint, c.Nombre }).ToDictionaryAsync(c => c.Numint, c => c.Nombre, ct);
        var tipos = await db.Tipo_Relaciones.AsNoTracking()
            .Select(t => new { t.Numero, t.Nombre }).ToDictionaryAsync(t => (int)t.Numero, t => t.Nombre, ct);
        var responsables = await db.Responsables_Relaciones.AsNoTracking()
            .Select(r => new { r.Numero, r.Nombre }).ToDictionaryAsync(r => (int)r.Numero, r => r.Nombre, ct);

        var hoy = DateTime.Today;
        return tareas.GroupBy(m => m.Cuenta)
            .Select(g =>
            {
                var abiertas = g.Where(m => m.Fecrea == null).ToList();
                return new CrmPlannerPlanDTO
                {
                    Cuenta = g.Key,
                    CuentaNombre = nombres.GetValueOrDefault(g.Key)?.Trim() is { Length: > 0 } n ? n : $"Cuenta {g.Key}",
                    Abiertas = abiertas.Count,
                    Completadas = g.Count(m => m.Fecrea != null),
                    Vencidas = abiertas.Count(m => m.Fecven != null && m.Fecven < hoy),
                    UltimaAlta = g.Max(m => m.Fecalt),
                    Tipos = abiertas.Select(m => tipos.GetValueOrDefault(m.Tiprel)?.Trim())
                        .Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList()!,
                    Responsables = abiertas.Select(m => responsables.GetValueOrDefault(m.Respon)?.Trim())
                        .Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList()!,
                };
            })
            .OrderByDescending(p => p.Abiertas > 0).ThenByDescending(p => p.UltimaAlta).ThenBy(p => p.CuentaNombre)
            .ToList();
    }

    /// <summary>La configuración del Planner de la cuenta: las etiquetas con su nombre y color.</summary>
    public CrmPlannerConfigDTO LeerConfig(string alias) => CrmPlannerConfigStore.Leer(_dbFactory, alias);

    public async Task<CrmPlannerConfigDTO> GuardarConfigAsync(string alias, CrmPlannerConfigDTO config, CancellationToken ct = default)
    {
        // Cambiar las etiquetas del tablero es de quien dirige.
        await _acceso.ExigirDirigirTodoAsync(alias, "cambiar las etiquetas", ct);
        // Entries with a blank Id or Nombre are dropped. The first one wins for each trimmed Id,
        // at most 25 are kept, and an invalid color becomes gray.
        var etiquetas = (config.Etiquetas ?? []).Where(e => !string.IsNullOrWhiteSpace(e.Id) && !string.IsNullOrWhiteSpace(e.Nombre))
            .Select(e => new CrmPlannerEtiquetaDTO
            {
                Id = e.Id.Trim(),
                Nombre = Recortar(string.IsNullOrWhiteSpace(e.Nombre) ? e.Id : e.Nombre.Trim(), 30),
                Color = Regex.IsMatch(e.Color ?? "", @"^#[0-9a-fA-F]{6}$") ? e.Color : "#6b7280",
            })
            .DistinctBy(e => e.Id).Take(25).ToList();
        var guardada = await CrmPlannerConfigStore.CambiarAsync(_dbFactory, alias, c =>
        {
            // An empty result puts the default labels back instead of saving an empty set.
            c.Etiquetas = etiquetas.Count > 0 ? etiquetas : CrmPlanner.EtiquetasPorDefecto();
        }, ct);
        // Numero 0 means a change for the whole alias, not for one task.
        Avisar(alias, 0);
        return guardada;
    }

    /// <summary>Borra una tarea del CRM con lo que el Planner guarda de ella. La borra
    /// quien dirige el plan; devuelve el título de la tarea.</summary>
    public async Task<string> EliminarAsync(string alias, int numero, CancellationToken ct = default)
    {
        // Hace falta poder usar la cuenta, y además dirigir el plan de la tarea.
        await _acceso.ExigirUsarAsync(alias, ct);
        await using var db = _dbFactory.CreateDbContext(alias);
        var tarea = await db.Mov_Relaciones.AsNoTracking().Where(m => m.Numero == numero)
            .Select(m => new { m.Cuenta, m.Tiprel, m.Despro })
            .FirstOrDefaultAsync(ct)
            ?? throw new KeyNotFoundException("La tarea ya no está.");
        if (!await _acceso.DirigeAsync(alias, tarea.Cuenta, tarea.Tiprel, ct))
            throw new UnauthorizedAccessException("Elimina tareas quien dirige el plan.");
        await BorrarTareasAsync(db, alias, [numero], ct);
        return CrmPlanner.Titulo(tarea.Despro ?? "");
    }

    /// <summary>Borra todas las tareas de un plan: las de la cuenta y, si viene, sólo las de
    /// ese tipo. Devuelve cuántas borró.</summary>
    public async Task<int> EliminarPlanAsync(string alias, int cuenta, int? tipo, CancellationToken ct = default)
    {
        await _acceso.ExigirUsarAsync(alias, ct);
        await using var db = _dbFactory.CreateDbContext(alias);
        var query = db.Mov_Relaciones.AsNoTracking().Where(m => m.Cuenta == cuenta);
        // Tipo 0 or null means every type in the account.
        if (tipo is > 0) { var t = (short)tipo.Value; query = query.Where(m => m.Tiprel == t); }
        var tareas = await query
            .Select(m => new { m.Numero, m.Tiprel })
            .ToListAsync(ct);
        // An empty plan is an error, not a count of 0.
        if (tareas.Count == 0) throw new KeyNotFoundException("Ese plan no tiene tareas.");
        // Borrar un plan entero es de quien lo dirige —y se controla antes de borrar nada,
        // para que un rechazo no deje el plan a medias.
        foreach (var tipoId in tareas.Select(x => x.Tiprel).Distinct())
            if (!await _acceso.DirigeAsync(alias, cuenta, tipoId, ct))
                throw new UnauthorizedAccessException("Elimina el plan quien lo dirige.");
        await BorrarTareasAsync(db, alias, tareas.Select(x => x.Numero).ToList(), ct);
        return tareas.Count;
    }

    public async Task<int> CerrarVencidasAsync(string alias, CrmPlannerCerrarVencidasDTO pedido, CancellationToken ct = default)
    {
        // Cerrar en tanda es masivo: es de quien dirige.
        await _acceso.ExigirDirigirTodoAsync(alias, "cerrar tareas en tanda", ct);
        var antes = pedido.Antes.Date;
        // Only the date is compared. The range is strictly before that date, and only open tasks
        // (Fecrea null) are affected.
        if (antes > DateTime.Today)
            throw new InvalidOperationException("La fecha tiene que ser de hoy para atrás.");

        await using var db = _dbFactory.CreateDbContext(alias);
        var query = db.Mov_Relaciones.Where(m => m.Fecrea == null && m.Fecven != null && m.Fecven < antes);
        if (pedido.Cuenta is > 0) { var cuenta = pedido.Cuenta.Value; query = query.Where(m => m.Cuenta == cuenta); }
        if (pedido.Tipo is > 0) { var tipo = (short)pedido.Tipo.Value; query = query.Where(m => m.Tiprel == tipo); }

        // La tarea se cierra con la fecha y la hora de cierre, en un solo UPDATE. Con
        // resultado, también se escribe (saneado y recortado); sin resultado no se pisa
        // lo que la tarea ya tiene escrito.
        var ahora = DateTime.Now;
        // The result is trimmed after sanitizing. An empty result keeps the Dessol the task
        // already has.
        var resultado = FirebirdIso88591Text.Sanear(pedido.Resultado ?? string.Empty).Trim();
        var cerradas = resultado.Length == 0
            ? await query.ExecuteUpdateAsync(s => s
                .SetProperty(m => m.Fecrea, ahora.Date)
                .SetProperty(m => m.Horrea, ahora.TimeOfDay), ct)
            : await query.ExecuteUpdateAsync(s => s
                .SetProperty(m => m.Fecrea, ahora.Date)
                .SetProperty(m => m.Horrea, ahora.TimeOfDay)
                .SetProperty(m => m.Dessol, Recortar(resultado, 2500)), ct);
        // Un solo aviso para toda la tanda: la app recarga.
        Avisar(alias, 0);
        return cerradas;
    }

    /* ------------------------------------------------------------------ */
    /* Núcleo                                                              */
    /* Cada cambio que pasa por acá se publica en vivo.                    */
    /* ------------------------------------------------------------------ */

    public void Avisar(string alias, int numero)
    {
        var (numeroYo, login) = UsuarioActual();
        // The display name is only used if YoAsync has cached it before. Otherwise the login claim
        // is published.
        var nombre = Nombres.TryGetValue($"{alias.Trim().ToLowerInvariant()}|{numeroYo}", out var conocido)
            ? conocido : login;
        _enVivo.Publicar(alias, new CrmPlannerEventoDTO { Numero = numero, Autor = nombre, Usuario = numeroYo });
    }

    public IAsyncEnumerable<CrmPlannerEventoDTO> SuscribirseAsync(string alias, CancellationToken ct) => _enVivo.SuscribirseAsync(alias, ct);

    /// <summary>Lee el extra, aplica <c>cambio</c> y lo guarda, todo adentro del turno de la
    /// tarea; después publica el cambio y devuelve el extra cambiado.</summary>
    private async Task<CrmPlannerExtraDTO> CambiarAsync(
        string alias, int numero, Action<CrmPlannerExtraDTO, (int Numero, string Nombre)> cambio,
        CancellationToken ct)
    {
        CrmPlannerExtraDTO extra;
        (int Numero, string Nombre) yo;
        // Everything from the read to the save runs under one turn per alias and task. Without it,
        // two changes to the same task could each read the same JSON, and the second save would
        // wipe out the first.
        using (await Turnos.TomarAsync($"{alias}|{numero}", ct))
        {
            await using var db = _dbFactory.CreateDbContext(alias);
            yo = await YoAsync(db, alias, ct);
            var (leido, existente) = await LeerAsync(db, numero, ct);

            cambio(leido, yo);
            // The activity list keeps only the newest 200 lines, cut from the front. Example:
            // after 203 lines, the first 3 are dropped.
            if (leido.Actividad.Count > TopeActividad)
                leido.Actividad.RemoveRange(0, leido.Actividad.Count - TopeActividad);

            var data = System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(leido, Json));
            if (existente != null)
            {
                // Un solo UPDATE del lado del servidor, sin traer la fila.
                await db.Crm_Documentos.Where(d => d.Numero == existente)
                    .ExecuteUpdateAsync(s => s.SetProperty(d => d.Data, data)
                        .SetProperty(d => d.Fechahora, DateTime.Now), ct);
            }
            else
            {
                var cuenta = await CuentaDeAsync(db, numero, ct);
                // Número y alta a una sola mano: dos altas a la vez se habrían pisado el número.
                using (await CrmNumeracionCandado.TomarAsync(alias, ct))
                {
                    var tipomedia = await TipoDocumentoAsync(db, ct);
                    // Same max+1 numbering as in AdjuntarAsync, so it needs the same alias-wide
                    // lock. The per-task turn above is not enough, because other tasks of the same
                    // alias also add documents.
                    var numeroDoc = (await db.Crm_Documentos.MaxAsync(d => (int?)d.Numero, ct) ?? 0) + 1;
                    db.Crm_Documentos.Add(new Crm_DocumentosModel
                    {
                        Numero = numeroDoc,
                        Cuenta = cuenta,
                        Nombre = Nombre(numero),
                        Tipomedia = tipomedia,
                        Data = data,
                        Interno = 1,
                        Fechahora = DateTime.Now,
                    });
                    await db.SaveChangesAsync(ct);
                }
            }
            extra = leido;
        }
        // Sin pedido HTTP el cambio lo hizo el asistente.
        var desdeAsistente = _http.HttpContext is null;
        _enVivo.Publicar(alias, new CrmPlannerEventoDTO
        {
            Numero = numero,
            Autor = desdeAsistente ? "Sabio" : yo.Nombre,
            Usuario = desdeAsistente ? -1 : yo.Numero,
        });
        return extra;
    }

    /// <summary>El número y el nombre de quien está haciendo el cambio.</summary>
    private async Task<(int Numero, string Nombre)> YoAsync(SabioDbContext.SabioDbContext db, string alias, CancellationToken ct)
    {
        var (numero, login) = UsuarioActual();
        // Without a numeric UserId claim the name is not cached, and the login, or "Alguien", is
        // used.
        if (numero <= 0) return (0, login);

        // El nombre se guarda por alias y usuario: no se vuelve a pedir.
        var clave = $"{alias.Trim().ToLowerInvariant()}|{numero}";
        if (Nombres.TryGetValue(clave, out var conocido)) return (numero, conocido);

        // El nombre del CRM; si no hay, el login.
        var nombre = (await db.Usuarios.AsNoTracking().Where(u => u.Numero == numero).Select(u => u.Nombre).FirstOrDefaultAsync(ct))?.Trim();
        nombre = string.IsNullOrWhiteSpace(nombre) ? login : nombre!;
        // Cached for the life of the process, so a name changed in Usuarios is not seen until
        // restart.
        Nombres[clave] = nombre;
        return (numero, nombre);
    }

    /// <summary>El extra del documento <c>planner:&lt;número&gt;</c> y el número del
    /// documento, si existe.</summary>
    private static async Task<(CrmPlannerExtraDTO Extra, int? Documento)> LeerAsync(SabioDbContext.SabioDbContext db, int numero, CancellationToken ct)
    {
        var nombre = Nombre(numero);
        var doc = await db.Crm_Documentos.AsNoTracking()
            .Where(d => d.Nombre == nombre)
            .OrderBy(d => d.Numero)
            .Select(d => new { d.Numero, d.Data })
            .FirstOrDefaultAsync(ct);
        // A missing document means an empty extra. The first change creates it.
        if (doc == null) return (new CrmPlannerExtraDTO(), null);
        return (Deserializar(doc.Data), doc.Numero);
    }

    /// <summary>El cliente de la tarea: sin tarea o sin cliente no hay dónde colgar el documento.</summary>
    private static async Task<int> CuentaDeAsync(SabioDbContext.SabioDbContext db, int numero, CancellationToken ct)
    {
        var cuenta = await db.Mov_Relaciones.AsNoTracking()
            .Where(m => m.Numero == numero)
            .Select(m => (int?)m.Cuenta)
            .FirstOrDefaultAsync(ct);
        // Null, 0 or negative Cuenta all count as no client.
        if (cuenta is not > 0)
            throw new KeyNotFoundException($"La tarea #{numero} no existe o no tiene cliente.");
        return cuenta.Value;
    }

    /// <summary>El tipo «documento» de <c>CRM_TIPOMEDIA</c> (sin usar el 1), creándolo la
    /// primera vez que hace falta.</summary>
    private static async Task<int> TipoDocumentoAsync(SabioDbContext.SabioDbContext db, CancellationToken ct)
    {
        var existente = await db.Crm_Tipomedia.AsNoTracking()
            .Where(t => t.Numero != 1 && t.Nombre.ToLower() == "documento").Select(t => t.Numero)
            .FirstOrDefaultAsync(ct);
        if (existente > 0) return existente;

        // The new number is at least 2, so 1 is never used even in an empty table. It is not under
        // a lock here. The callers shown here call it inside the numbering lock.
        var numero = Math.Max(await db.Crm_Tipomedia.MaxAsync(t => (int?)t.Numero, ct) ?? 0, 1) + 1;
        db.Crm_Tipomedia.Add(new Crm_TipomediaModel { Numero = numero, Nombre = "documento" });
        await db.SaveChangesAsync(ct);
        return numero;
    }

    /// <summary>El extra guardado; vacío si no hay nada o no se puede leer.</summary>
    private static CrmPlannerExtraDTO Deserializar(byte[]? data)
    {
        // Missing, empty or unreadable JSON all come back as an empty extra. The next save then
        // overwrites what was stored.
        if (data == null || data.Length <= 0) return new CrmPlannerExtraDTO();
        try
        {
            return JsonSerializer.Deserialize<CrmPlannerExtraDTO>((ReadOnlySpan<byte>)data, Json) ?? new CrmPlannerExtraDTO();
        }
        catch (JsonException err)
        {
            MyLogger.logger.Warning(err, "CRM Planner: un documento de tarea no se pudo leer");
            return new CrmPlannerExtraDTO();
        }
    }

    private static string Nombre(int numero) => $"planner:{numero}";

    /// <summary>Borra las tareas y lo que el Planner guarda de cada una: su documento, sus
    /// adjuntos y sus grabaciones.</summary>
    private async Task BorrarTareasAsync(SabioDbContext.SabioDbContext db, string alias, List<int> numeros, CancellationToken ct)
    {
        foreach (var numero in numeros)
        {
            var nombre = Nombre(numero);
            var prefijo = nombre + ":";
            await db.Crm_Documentos
                .Where(d => d.Nombre != null && (d.Nombre == nombre || d.Nombre.StartsWith(prefijo)))
                .ExecuteDeleteAsync(ct);
        }
        await db.Mov_Relaciones.Where(m => numeros.Contains(m.Numero)).ExecuteDeleteAsync(ct);
        foreach (var numero in numeros)
            CrmPlannerGrabacionesService.BorrarDeTarea(alias, numero);
        Avisar(alias, 0);
    }

    private (int Numero, string Login) UsuarioActual()
    {
        var usuario = _http.HttpContext?.User;
        // A missing or non-numeric UserId claim gives 0.
        var numero = int.TryParse(usuario?.FindFirst("UserId")?.Value, out var n) ? n : 0;
        var login = usuario?.FindFirst("User")?.Value;
        return (numero, string.IsNullOrWhiteSpace(login) ? "Alguien" : login.Trim());
    }

    private static void Anotar(CrmPlannerExtraDTO extra, string autor, string texto) =>
        extra.Actividad.Add(new CrmPlannerActividadDTO { Fecha = DateTime.Now, Autor = autor, Texto = texto });

    private static string? Limpiar(string? texto)
    {
        var limpio = texto?.Trim();
        // Whitespace-only text becomes null. Longer text is cut to 4000 characters.
        return string.IsNullOrEmpty(limpio) ? null : Recortar(limpio, TopeTexto);
    }

    private static string Recortar(string texto, int largo) =>
        texto.Length <= largo ? texto : texto[..largo];

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Un turno por tarea: los cambios de una misma tarea van de a uno.</summary>
    private static readonly SabioAPI.Services.WhatsApp.CandadoPorClave Turnos = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>El nombre de cada usuario, por alias, para no pedirlo cada vez.</summary>
    private static readonly ConcurrentDictionary<string, string> Nombres = new(StringComparer.OrdinalIgnoreCase);
    private readonly IHttpContextAccessor _http;
    private readonly SabioAPI.Interfaces.CRM.ICrmPlannerAccesoService _acceso;
    private readonly CrmPlannerEnVivo _enVivo;
    private readonly ISabioDbContextFactory _dbFactory;
}
