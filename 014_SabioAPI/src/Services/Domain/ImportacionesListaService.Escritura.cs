using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using SabioAPI.Interfaces;
using SabioAPI.RalbeTia;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

/// <summary>
/// La escritura sale de una propuesta ya analizada y ya revisada. Los
/// precios se escriben en una transacción junto con su historial y el
/// registro de auditoría: si algo falla, queda como estaba. La forma de
/// leer el archivo de cada proveedor se guarda una vez y se reutiliza.
/// </summary>
public sealed partial class ImportacionesListaService : ServiceErrorBase
{
    private async Task<ListaPreciosAccionDTO> AplicarUnaVezAsync(
        String alias, String usuario, String id,
        Int16 usuari,
        CancellationToken cancellationToken)
    {
        ListaPreciosPropuestaDTO? dto = _propuestas.Recuperar<ListaPreciosPropuestaDTO>(alias, usuario, "lista_precios", id);
        if (dto == null)
            return new ListaPreciosAccionDTO { Ok = false, Mensaje = "El borrador ya no está. Pedilo de nuevo en el chat." };
        // An applied proposal returns success with zero updates, so repeating the same request
        // does not write twice.
        if (dto.Aplicado)
            return new ListaPreciosAccionDTO { Ok = true, Mensaje = "Esos cambios ya se aplicaron.", Actualizados = 0 };
        // Sin usuario identificado no se escribe: cada cambio queda
        // registrado a su nombre.
        if (usuari <= 0)
            return new ListaPreciosAccionDTO { Ok = false, Mensaje = "No se identificó el usuario. No se escribió nada." };

        String campo = (dto.CampoDestino ?? "").Trim().ToUpperInvariant();
        if (ValidarCampo(campo) != null)
            return new ListaPreciosAccionDTO { Ok = false, Mensaje = "El campo de destino no es válido." };

        // Lo que la encargada dejó marcado y es un cambio de verdad.
        List<ListaPreciosFilaDTO> candidatas = Candidatas(dto);
        Boolean hay_articulos_nuevos = NuevosACrear(dto).Count > 0;
        if (candidatas.Count == 0 && !hay_articulos_nuevos)
            return new ListaPreciosAccionDTO { Ok = false, Mensaje = "No hay filas que cambien ni artículos para crear." };

        // Un artículo repetido en el borrador corta todo antes de escribir.
        var repetidas = candidatas.GroupBy(f => f.CodigoInterno.Trim(), StringComparer.OrdinalIgnoreCase)
                                  .FirstOrDefault(g => g.Count() > 1);
        if (repetidas != null)
            return new ListaPreciosAccionDTO { Ok = false, Mensaje = $"El artículo {repetidas.Key} aparece más de una vez en el borrador. Pedí el borrador de nuevo. No se escribió nada." };

        // Antes que nada: si hay un precio que no va a caber en el campo,
        // se corta acá y no se aplica nada.
        foreach (ListaPreciosFilaDTO f in candidatas)
        {
            // Despues always has a value here because Candidatas only keeps rows where it does.
            String? rechazado = PrecioInvalido(campo, f.Despues!.Value);
            if (rechazado != null)
                return new ListaPreciosAccionDTO { Ok = false, Mensaje = $"El precio de {f.CodigoInterno} {rechazado}. Pedí el borrador de nuevo. No se escribió nada." };
        }

        await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);

        // Sin el historial no hay nada que escribir.
        if (!await _precios.DisponibleAsync(db, cancellationToken))
            return new ListaPreciosAccionDTO { Ok = false, Mensaje = "Esta base todavía no tiene las tablas del historial de precios (MOVPRECIOS). Actualizá la estructura de la base antes de aplicar: sin historial no se podría revertir. No se escribió nada." };

        // Los artículos nuevos se crean antes que los precios.
        CreacionNuevos creacion = await CrearNuevos(alias, dto, usuari, cancellationToken);
        // Creation errors stop the apply only when not a single item was created; partial creation
        // still goes on to write prices and reports the failures.
        if (creacion.Error != null && creacion.Creados == 0)
            return new ListaPreciosAccionDTO { Ok = false, Mensaje = creacion.Error, Fallas = creacion.Fallas, TablasCreadas = creacion.Tablas };
        // With only new items and no price changes, no transaction is opened and the proposal is
        // still marked applied if something was created.
        if (candidatas.Count == 0)
            return Resultado(dto, alias, usuario, id, creacion, [], 0, 0, 0, null);

        IExecutionStrategy estrategia = db.Database.CreateExecutionStrategy();
        List<ListaPreciosFilaDTO> escritas = [];
        Int32 faltan = 0, yaEstaban = 0, movidas = 0;
        Int32? numeroVersion = null;

        // The execution strategy may run this lambda more than once on transient failures, so
        // every counter and list it fills is reset first; otherwise a retry would double-count
        // rows.
        await estrategia.ExecuteAsync(async () =>
        {
            // Clearing here is what keeps the result consistent after a retry: a failed attempt
            // rolls back its transaction, so nothing it collected may survive into the next one.
            escritas.Clear(); faltan = 0; yaEstaban = 0; movidas = 0; numeroVersion = null;
            db.ChangeTracker.Clear();
            await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync(cancellationToken);
            // Se cuentan las filas que ya no están, las que ya tenían el
            // valor y las que se movieron desde el borrador.
            Dictionary<String, PrecioVivo> vivos = await GetPreciosPorCodigoAsync(candidatas.Select(f => f.CodigoInterno), db, cancellationToken, campo);
            foreach (ListaPreciosFilaDTO f in candidatas)
            {
                if (!vivos.TryGetValue(f.CodigoInterno, out PrecioVivo? vivo))
                { faltan++; continue; }
                if (MismoValor(vivo.Valor, f.Despues))
                { yaEstaban++; continue; }
                // A row whose current price differs from both the proposal's "before" and "after"
                // is still written with the file's value; it is only counted so the message can
                // say the previous value stays in the history.
                if (!MismoValor(vivo.Valor, f.Antes)) movidas++;

                // Attaching a stub with only the code marks just the assigned field as modified,
                // so the update touches that one column and needs no prior load of the whole item.
                var art = new ArticulosModel { Codigo = f.CodigoInterno };
                db.Attach(art);
                Asignar(art, campo, f.Despues!.Value);
                escritas.Add(f);
            }
            // With nothing to write no commit is made; the transaction is disposed and rolled
            // back, and no history version or audit row is created.
            if (escritas.Count > 0)
            {
                await RecordarCruceAsync(db, dto, cancellationToken);
                // Cada cambio queda asentado en la misma transacción.
                await _log.AgregarPendientesAsync(db, usuari, CasoAuditoria, FilasAuditoriaAplicar(dto, campo, escritas, vivos, escritas.Count), cancellationToken);
                // The history version is registered before SaveChanges so the price change, its
                // history and the audit rows commit together or not at all.
                numeroVersion = await _precios.RegistrarAsync(db, AltaLista(dto, usuari, campo, escritas, vivos), cancellationToken);
                await db.SaveChangesAsync(cancellationToken);
                await tx.CommitAsync(cancellationToken);
            }
        });

        return Resultado(dto, alias, usuario, id, creacion, escritas, yaEstaban, faltan, movidas, numeroVersion);
    }

    /// <summary>
    /// Las filas que cambian y están incluidas, más las ambiguas por cada
    /// código que eligió la persona cuando su precio es distinto.
    /// </summary>
    private static List<ListaPreciosFilaDTO> Candidatas(ListaPreciosPropuestaDTO dto)
    {
        // Only rows marked "cambia", included, with an internal code and a new price qualify; any
        // other state is ignored.
        List<ListaPreciosFilaDTO> candidatas = dto.Filas
            .Where(f => f.Estado == "cambia" && f.Incluida && !String.IsNullOrWhiteSpace(f.CodigoInterno) && f.Despues.HasValue)
            .ToList();

        foreach (ListaPreciosFilaDTO fila in dto.Filas.Where(f => f.Estado == "ambiguo" && f.Incluida && f.Despues.HasValue && f.Elegidos is { Count: > 0 }))
        {
            foreach (String elegido in fila.Elegidos!)
            {
                ListaPreciosCandidatoDTO? candidato = fila.Candidatos?.FirstOrDefault(c => String.Equals(c.Codigo, elegido, StringComparison.OrdinalIgnoreCase));
                // Chosen codes that are not among the row's candidates are dropped silently, as
                // are those whose price already equals the new one.
                if (candidato != null && !MismoValor(candidato.Valor, fila.Despues))
                    candidatas.Add(new ListaPreciosFilaDTO
                    {
                        CodigoProveedor = fila.CodigoProveedor, CodigoInterno = candidato.Codigo, Descripcion = candidato.Descripcion,
                        Estado = "cambia", Antes = candidato.Valor, Despues = fila.Despues, UnidoPor = "elegido por la persona"
                    });
            }
        }
        return candidatas;
    }

    /// <summary>
    /// Lo que se aplicó. Sin escribir, la propuesta sigue lista para
    /// reintentar.
    /// </summary>
    private ListaPreciosAccionDTO Resultado(
        ListaPreciosPropuestaDTO dto, String alias, String usuario, String id,
        CreacionNuevos creacion, List<ListaPreciosFilaDTO> escritas, Int32 yaEstaban,
        Int32 faltan, Int32 movidas, Int32? numeroVersion)
    {
        var nota = new StringBuilder();
        if (yaEstaban > 0) nota.Append($" {yaEstaban} ya tenían ese valor y no se tocaron.");
        if (faltan > 0) nota.Append($" {faltan} ya no están en artículos.");
        if (movidas > 0) nota.Append($" {movidas} habían cambiado desde el borrador: quedó el valor del archivo y el anterior está en Versiones.");
        if (creacion.Fallas.Count > 0) nota.Append($" {creacion.Fallas.Count}{(creacion.Fallas.Count == 1 ? " artículo nuevo no se pudo crear." : " artículos nuevos no se pudieron crear.")}");
        if (creacion.Error != null) nota.Append($" {creacion.Error}");

        // When nothing was written or created the proposal is not saved as applied, so it can be
        // retried as is.
        if (escritas.Count == 0 && creacion.Creados == 0)
            return new ListaPreciosAccionDTO { Ok = false, Mensaje = "No se escribió ningún precio." + nota, Fallas = creacion.Fallas };

        dto.Aplicado = true;
        _propuestas.Guardar(alias, usuario, "lista_precios", dto, id);

        var partes = new List<String>();
        // Counts use the EsAr culture, so 1234 is shown as "1.234".
        if (escritas.Count > 0) partes.Add($"se actualizaron {escritas.Count.ToString("#,0", EsAr)} artículos en {dto.CampoEtiqueta}");
        if (creacion.Creados > 0) partes.Add($"se crearon {creacion.Creados.ToString("#,0", EsAr)} artículos nuevos" + (creacion.Tablas > 0 ? (creacion.Tablas == 1 ? " y un subrubro" : $" y {creacion.Tablas} subrubros") : ""));

        return new ListaPreciosAccionDTO
        {
            Ok = true, Version = numeroVersion, Actualizados = escritas.Count,
            Creados = creacion.Creados, TablasCreadas = creacion.Tablas, VersionAltas = creacion.Version,
            Mensaje = Capitalizar(UnirConY(partes)) + "." + nota, Fallas = creacion.Fallas
        };
    }

    /// <summary>
    /// Dos precios son el mismo si difieren en menos de una diezmilésima.
    /// </summary>
    private static Boolean MismoValor(Decimal? a, Decimal? b)
    {
        // Two nulls count as equal; a null against any number never does.
        if (a == null || b == null) return a == null && b == null;
        // The tolerance is 0.0001: 10.00005 and 10.0001 are the same price, 10.0000 and 10.0001
        // are not.
        return Math.Abs(a.Value - b.Value) < 0.0001m;
    }

    /// <summary>
    /// Un precio que no entra en el campo no llega a la base. Un costo o un
    /// precio de lista tienen que ser positivos.
    /// </summary>
    private static String? PrecioInvalido(String campo, Decimal valor)
    {
        // BONIFI only accepts magnitudes below 10,000; every other field accepts up to just under
        // 100,000,000,000. The limit applies to the absolute value, so large negatives are
        // rejected too.
        Decimal tope = campo == "BONIFI" ? 10_000m : 100_000_000_000m;
        if (Math.Abs(valor) >= tope)
            return "no entra en el campo";
        // Only COSREP and PRELIS must be positive; other fields accept zero or negative values.
        if ((campo == "COSREP" || campo == "PRELIS") && valor <= 0)
            return "es cero o negativo";
        return null;
    }

    /// <summary>
    /// La forma de importar de cada proveedor se aprende una vez: la
    /// primera lista deja guardados el archivo, la importación y sus
    /// campos, y en las listas siguientes se reutilizan los mismos.
    /// </summary>
    private async Task<String?> AsegurarDefinicionAsync(
        SabioDbContext.SabioDbContext db, ListaPreciosPropuestaDTO dto,
        MemoriaProveedor? memoria, CancellationToken cancellationToken)
    {
        // Once the proposal carries a definition number, nothing is looked up or written again.
        if (dto.ImportacionNumero is > 0) return "La forma de leer este archivo ya estaba guardada para este proveedor.";

        // The semaphore serialises definition creation so two concurrent imports do not both
        // compute the same MAX+1 numbers.
        await PuertaDefinicion.WaitAsync(cancellationToken);
        try { return await AsegurarDefinicionEnFilaAsync(db, dto, memoria, cancellationToken); }
        finally { PuertaDefinicion.Release(); }
    }

    private async Task<String?> AsegurarDefinicionEnFilaAsync(
        SabioDbContext.SabioDbContext db, ListaPreciosPropuestaDTO dto,
        MemoriaProveedor? memoria, CancellationToken cancellationToken)
    {
        Int16 usuari = UsuariActual();
        // Lo que ya se aprendió se reutiliza, y se completan el nombre y la
        // descripción de la importación si difieren.
        Int32? existente = memoria?.Definicion ?? await BuscarDefinicionAsync(db, dto, cancellationToken);
        if (existente != null)
        {
            Int32 numero = existente.Value;
            dto.ImportacionNumero = numero;
            // FirstAsync throws if the remembered number no longer exists in Importaciones.
            ImportacionesModel imp = await db.Importaciones.FirstAsync(i => i.Numero == numero, cancellationToken);
            String nombre = NombreDefinicion(dto);
            Boolean falta_nombre = !String.Equals((imp.Nombre ?? "").Trim(), nombre, StringComparison.OrdinalIgnoreCase);
            String proveedor = ProveedorDe(imp.Nombre, imp.Descri);
            String descri = DescriDefinicion(proveedor, LeerCruce(imp.Descri));
            // The description is compared case-sensitively, unlike the name, so a change in case
            // alone is also rewritten.
            Boolean falta_descri = !String.Equals((imp.Descri ?? "").Trim(), descri, StringComparison.Ordinal);
            if (falta_nombre) imp.Nombre = nombre;
            if (falta_descri) imp.Descri = descri;
            if (falta_nombre || falta_descri)
            {
                // The audit row is added only with an identified user, but the name and
                // description are saved either way.
                if (usuari > 0)
                    await _log.AgregarPendientesAsync(db, usuari, CasoAuditoria,
                        [new LogAuditoriaFila(TextoAuditoria($"Reutilizó la importación {numero} para el archivo nuevo. No escribió precios.", dto, numero, null), numero, null, null, null)],
                        cancellationToken);
                await db.SaveChangesAsync(cancellationToken);
            }
            return proveedor.Length > 0
                ? $"Usé la forma de leer las listas de {proveedor} que ya estaba guardada."
                : "Usé la forma de leer este archivo que ya estaba guardada.";
        }

        // Una sola transacción: si algo falla, la definición no queda a
        // medias y la próxima lista vuelve a intentarlo entera.
        IExecutionStrategy estrategia = db.Database.CreateExecutionStrategy();
        Int32 creado = 0;
        Boolean reintento = false;
        await estrategia.ExecuteAsync(async () =>
        {
            // A repeated attempt starts without the entities tracked by the rolled-back one.
            if (reintento) db.ChangeTracker.Clear();
            reintento = true;
            await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync(cancellationToken);
            // New numbers are MAX+1 of each table, or 1 when it is empty; this relies on the
            // semaphore and the transaction to avoid collisions.
            Int32 nArc = (await db.Archivosimp.MaxAsync(a => (Int32?)a.Numero, cancellationToken) ?? 0) + 1;
            Int32 nImp = (await db.Importaciones.MaxAsync(i => (Int32?)i.Numero, cancellationToken) ?? 0) + 1;
            Int32 nDet = (await db.Detimportaciones.MaxAsync(d => (Int32?)d.Numero, cancellationToken) ?? 0) + 1;
            // nCamp keeps the current maximum without +1 because two fields are added, at nCamp+1
            // and nCamp+2.
            Int32 nCamp = await db.Camposimp.MaxAsync(c => (Int32?)c.Numero, cancellationToken) ?? 0;

            db.Archivosimp.Add(new ArchivosimpModel { Numero = nArc, Nombre = "lista", Tipo = "EXCEL", Concab = 1, Filacab = 0, Filacom = 0 });

            db.Importaciones.Add(new ImportacionesModel
            {
                Numero = nImp, Nombre = NombreDefinicion(dto), Descri = DescriDefinicion(NombreProveedor(dto.Archivo, dto.Rubro), null), Sistema = 0, Tiprep = 2
            });
            // The header and the file are saved before the detail that refers to them, and the
            // detail before its fields, so each row exists when the next one is inserted.
            await db.SaveChangesAsync(cancellationToken);

            db.Detimportaciones.Add(new DetimportacionesModel { Numero = nDet, Numimp = nImp, Numarc = nArc, Tabla = "ARTICULOS", Accion = "UPDATE", Orden = 1 });
            await db.SaveChangesAsync(cancellationToken);

            // La clave primaria es el código; el otro campo es el precio
            // en el campo de destino.
            db.Camposimp.Add(new CamposimpModel { Numero = nCamp + 1, Detimp = nDet, Campo = "CODIGO", Campdb = "CODIGO", Espk = 1, Escons = 0 });
            db.Camposimp.Add(new CamposimpModel { Numero = nCamp + 2, Detimp = nDet, Campo = "PRECIO", Campdb = dto.CampoDestino!, Espk = 0, Escons = 0 });
            // El alta de la definición también queda registrada.
            if (usuari > 0)
                await _log.AgregarPendientesAsync(db, usuari, CasoAuditoria,
                    [new LogAuditoriaFila(TextoAuditoria("Guardó la definición de la lista. No escribió precios ni creó un caso de uso.", dto, nImp, null), nImp, null, null, null)],
                    cancellationToken);
            await db.SaveChangesAsync(cancellationToken);

            await tx.CommitAsync(cancellationToken);

            // The number is stored only after commit; if the transaction fails the proposal keeps
            // no number and the next list tries again.
            creado = nImp;
        });

        dto.ImportacionNumero = creado;
        return "Dejé guardada la forma de leer este archivo para la próxima lista de este proveedor.";
    }

    /// <summary>
    /// Busca una definición ya guardada para el mismo campo: primero la del
    /// mismo proveedor; si no la hay, la única de un solo proveedor en el
    /// mismo rubro.
    /// </summary>
    private static async Task<Int32?> BuscarDefinicionAsync(
        SabioDbContext.SabioDbContext db, ListaPreciosPropuestaDTO dto, CancellationToken cancellationToken)
    {
        String campo = (dto.CampoDestino ?? "").Trim().ToUpperInvariant();
        if (campo.Length == 0) return null;
        // Only definitions for the same destination field, compared case-insensitively, are
        // considered.
        List<Curada> curadas = (await ListarCuradasAsync(db, cancellationToken)).Where(c => String.Equals(c.Campo, campo, StringComparison.OrdinalIgnoreCase)).ToList();

        String proveedor = NombreProveedor(dto.Archivo, dto.Rubro);

        // A definition from the same supplier wins over any from the same category.
        Curada? misma = curadas.FirstOrDefault(c => MismoProveedor(c.Proveedor, proveedor));
        if (misma != null) return misma.Numero;

        if (dto.RubroNumero is not { } rubro) return null;
        var de_lista = curadas.Where(c => c.Cruce?.Rubro == rubro).ToList();

        // Cuando las hay de varios proveedores, no se elige ninguna.
        return de_lista.Select(c => c.Proveedor).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1
            ? de_lista[0].Numero : null;
    }

}
