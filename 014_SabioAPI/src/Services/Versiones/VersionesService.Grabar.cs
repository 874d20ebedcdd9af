using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Comunes;
using SabioDbContext;

namespace SabioAPI.Services.Versiones;

public sealed partial class VersionesService
{
    /// <summary>
    /// ¿La base tiene las tablas de versiones? Se prueba leyendo la cabecera: una base sin ellas
    /// sigue grabando sus cambios, sin versión.
    /// </summary>
    public async Task<bool> DisponibleAsync(SabioDbContext.SabioDbContext db, CancellationToken cancellationToken = default)
    {
        try
        {
            await db.Versiones.AsNoTracking().Select(v => v.Numero).FirstOrDefaultAsync(cancellationToken);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Graba la cabecera de la versión (número del generador), sus renglones y sus archivos en
    /// <paramref name="db"/>; devuelve el número, o null si no hay nada que guardar.
    /// </summary>
    public async Task<int?> GrabarAsync(string? alias, SabioDbContext.SabioDbContext db, VersionEnCurso version, CancellationToken cancellationToken = default)
    {
        if (version.Renglones.Count == 0 && version.Archivos.Count == 0) return null;
        int numero = await _pk.GetNextByNameAsync(db, Generador, cancellationToken);
        DateTime ahora = DateTime.Now;
        db.Versiones.Add(new VersionesModel
        {
            Numero = numero,
            Fecha = ahora.Date,
            Hora = ahora.ToString("HH:mm:ss"),
            Usuari = version.Usuario ?? 0,
            Origen = Recortar(version.Origen ?? OrigenDeLaAccion.Actual?.Origen ?? OrigenDeLaAccion.Pantalla, 10),
            Modelo = Recortar(version.Modelo, 60),
            Tipo = Recortar(version.Tipo, 20) ?? "",
            Accion = "APLICA",
            Casous = Recortar(version.CasoDeUso, 10),
            Numimp = version.Importacion,
            Titulo = Recortar(version.Titulo, 120) ?? numero.ToString(),
            Proveed = Recortar(version.Proveedor, 40),
            Rubro = version.Rubro,
            Pedido = Recortar(version.Pedido, 10000),
            Charla = Recortar(version.Charla, 40),
            Borrador = Recortar(version.Borrador, 40),
            Cantid = version.Cantidad ?? CantidadRegistros(version)
        });
        // La cabecera va primero: los renglones y archivos llevan su número.
        await db.SaveChangesAsync(cancellationToken);
        AgregarRenglones(db, numero, version.Renglones, 0);
        AgregarArchivos(db, numero, version, 0);
        await db.SaveChangesAsync(cancellationToken);
        return numero;
    }

    /// <summary>
    /// Suma los renglones y archivos de <paramref name="version"/> a la versión
    /// <paramref name="numero"/> ya grabada (las tandas de un mismo grabado); sin número, o si ya
    /// no está, la graba nueva. Devuelve el número de la versión.
    /// </summary>
    public async Task<int?> SumarAsync(string? alias, SabioDbContext.SabioDbContext db, int? numero, VersionEnCurso version, CancellationToken cancellationToken = default)
    {
        VersionesModel? cab = numero is int n ? await db.Versiones.FirstOrDefaultAsync(v => v.Numero == n, cancellationToken) : null;
        if (cab is null) return await GrabarAsync(alias, db, version, cancellationToken);
        if (version.Renglones.Count == 0 && version.Archivos.Count == 0) return cab.Numero;

        int orden = await db.Versiones_Det.Where(d => d.Numver == cab.Numero).Select(d => (int?)d.Orden).MaxAsync(cancellationToken) ?? 0;
        short ordenArc = await db.Versiones_Arc.Where(a => a.Numver == cab.Numero).Select(a => (short?)a.Orden).MaxAsync(cancellationToken) ?? 0;
        AgregarRenglones(db, cab.Numero, version.Renglones, orden);
        AgregarArchivos(db, cab.Numero, version, ordenArc);
        cab.Cantid += version.Cantidad ?? CantidadRegistros(version);
        await db.SaveChangesAsync(cancellationToken);
        return cab.Numero;
    }

    /// <summary>
    /// Graba la versión en un contexto propio, por la estrategia de reintentos de EF y en una
    /// transacción; si falla, lo deja en el log y devuelve null.
    /// </summary>
    public async Task<int?> GrabarAparteAsync(string? alias, VersionEnCurso version, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(alias) || (version.Renglones.Count == 0 && version.Archivos.Count == 0)) return null;
        try
        {
            await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
            if (!await DisponibleAsync(db, cancellationToken)) return null;
            IExecutionStrategy estrategia = db.Database.CreateExecutionStrategy();
            return await estrategia.ExecuteAsync(async () =>
            {
                db.ChangeTracker.Clear();
                await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);
                int? numero = await GrabarAsync(alias, db, version, cancellationToken);
                await tx.CommitAsync(cancellationToken);
                return numero;
            });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            MyLogger.logger.Error(ex, "Versiones de {Alias}: no se pudo grabar la versión de «{Titulo}»", alias, version.Titulo);
            return null;
        }
    }

    /// <summary>Los renglones de la versión, numerados a partir de <paramref name="orden"/>.</summary>
    private static void AgregarRenglones(SabioDbContext.SabioDbContext db, int numero, IEnumerable<VersionRenglon> renglones, int orden)
    {
        foreach (VersionRenglon r in renglones)
            db.Versiones_Det.Add(new Versiones_DetModel
            {
                Numver = numero,
                Orden = ++orden,
                Tabla = Recortar(r.Tabla, 31) ?? "",
                Clave = Recortar(r.Clave, 40) ?? "",
                Operac = Recortar(r.Operac, 4) ?? "",
                Campo = Recortar(r.Campo, 31),
                Antnum = r.AntNum,
                Desnum = r.DesNum,
                Anttex = Recortar(r.AntTex, 1000),
                Destex = Recortar(r.DesTex, 1000),
                Foto = r.Foto
            });
    }

    private static void AgregarArchivos(SabioDbContext.SabioDbContext db, int numero, VersionEnCurso version, short orden)
    {
        foreach (VersionArchivo a in version.Archivos.Where(a => a.Contenido is { Length: > 0 }))
            db.Versiones_Arc.Add(new Versiones_ArcModel
            {
                Numver = numero,
                Orden = ++orden,
                Nombre = Recortar(a.Nombre, 250) ?? "archivo",
                Tipo = Recortar(a.Tipo, 20),
                Data = a.Contenido
            });
    }

    /// <summary>Cuántos registros distintos toca la versión.</summary>
    private static int CantidadRegistros(VersionEnCurso version) => version.Renglones.Select(r => (r.Tabla, r.Clave)).Distinct().Count();

    /// <summary>El texto sin espacios a los costados y cortado a <paramref name="largo"/>; null si viene vacío.</summary>
    private static string? Recortar(string? texto, int largo)
    {
        if (string.IsNullOrWhiteSpace(texto)) return null;
        texto = texto.Trim();
        return texto.Length <= largo ? texto : texto[..largo];
    }
}
