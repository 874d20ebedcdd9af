using System.Buffers;
using System.Text.Json;
using System.Text.RegularExpressions;
using Comunes;
using QuataTia.DTOs.Importaciones;

namespace SabioAPI.Services.Domain;

internal static partial class ImportacionesSubidas
{
    public const long MaxBytes = 4L * 1024 * 1024 * 1024;
    private const long Margen = 512L * 1024 * 1024;
    private static readonly TimeSpan Vida = TimeSpan.FromDays(1);
    private static readonly string Raiz = Path.Combine(Path.GetTempPath(), "sabio-importaciones", "subidas");

    public sealed record Subida(string Alias, short Usuario, int Numero, string Nombre, long Bytes, int Partes);

    public static ImportacionSubidaDTO Iniciar(string alias, short usuario, ImportacionSubidaRequestDTO pedido)
    {
        if (pedido.Bytes <= 0)
        {
            throw new InvalidOperationException("El archivo está vacío.");
        }

        if (pedido.Bytes > MaxBytes)
        {
            throw new InvalidOperationException($"El archivo pesa {pedido.Bytes / 1024 / 1024} MB; el máximo es {MaxBytes / 1024 / 1024} MB.");
        }

        Directory.CreateDirectory(Raiz);
        // Abandoned uploads are cleared before free space is measured, so the space they release
        // counts.
        LimpiarViejas();
        var libre = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Raiz))!).AvailableFreeSpace;
        // The upload must fit with 512 MB to spare. For example, a 4 GB file needs at least 4.5 GB
        // free.
        if (libre < pedido.Bytes + Margen)
        {
            throw new InvalidOperationException("El servidor no tiene lugar en el disco para este archivo.");
        }

        var id = Guid.NewGuid().ToString("N");
        var carpeta = Carpeta(id);
        Directory.CreateDirectory(Path.Combine(carpeta, "partes"));
        using (var fs = new FileStream(Datos(id), FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            // Preallocating the full length lets every part be written at its own offset, in any
            // order and concurrently.
            fs.SetLength(pedido.Bytes);
        }

        // Only the file name is kept; any directory part sent by the client is dropped.
        var subida = new Subida(alias, usuario, pedido.Numero, Path.GetFileName(pedido.Nombre), pedido.Bytes,
            ImportacionesSubida.Partes(pedido.Bytes));
        File.WriteAllText(Path.Combine(carpeta, "subida.json"), JsonSerializer.Serialize(subida));

        // This size must match the 8 MB used to compute offsets when saving parts.
        return new ImportacionSubidaDTO { Id = id, TamanoParte = 8 * 1024 * 1024, Partes = subida.Partes };
    }

    public static async Task GuardarParteAsync(string alias, short usuario, string id, int indice, Stream cuerpo, CancellationToken ct)
    {
        var subida = Leer(alias, usuario, id);
        if (indice < 0 || indice >= subida.Partes)
        {
            throw new InvalidOperationException("Parte fuera del archivo.");
        }

        var desde = indice * (8L * 1024 * 1024);
        // Only the last part is shorter. For a 20 MB file, parts 0 and 1 carry 8 MB each and part
        // 2 carries the remaining 4 MB.
        var largo = (int)Math.Min(8L * 1024 * 1024, subida.Bytes - desde);
        // The pool may return a larger array; only the first largo + 1 bytes are used.
        var buffer = ArrayPool<byte>.Shared.Rent(largo + 1);
        try
        {
            // La nube entrega el cuerpo como le llega, no del tirón: se pide hasta llenar la parte, con un byte de
            // sobra para enterarse si llegó más de lo que declaró el encabezado.
            var leidos = 0;
            int n;
            // The loop stops once more than largo bytes have arrived, so at most largo + 1 bytes
            // are read. A body longer than declared then fails the length check below, just like a
            // short one.
            while (leidos <= largo && (n = await cuerpo.ReadAsync(buffer.AsMemory(leidos, largo + 1 - leidos), ct)) > 0)
            {
                leidos += n;
            }

            if (leidos != largo)
            {
                throw new InvalidOperationException($"La parte {indice + 1} llegó incompleta.");
            }

            // ReadWrite sharing lets several part requests hold the data file open at the same
            // time.
            using (var handle = File.OpenHandle(Datos(id), FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
            {
                await RandomAccess.WriteAsync(handle, buffer.AsMemory(0, largo), desde, ct);
            }
            // La marca por archivo —y no un campo compartido— porque las partes llegan de a varias a la vez y no
            // hay candado entre requests casi iguales: escribir todas en subida.json se las tragaría.
            await File.WriteAllBytesAsync(Path.Combine(Carpeta(id), "partes", indice.ToString()), [], ct);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Devuelve la subida solo si están todas las partes, y el archivo armado es el que tiene que ser.
    /// </summary>
    public static (Subida, string Datos) Archivo(string alias, short usuario, string id, int numero)
    {
        var subida = Leer(alias, usuario, id);
        if (subida.Numero != numero)
        {
            throw new InvalidOperationException("El archivo se subió para otra importación.");
        }

        // Each part leaves one marker file named by its index. A repeated part overwrites its own
        // marker, so the count never exceeds the number of distinct parts received.
        var hechas = Directory.GetFiles(Path.Combine(Carpeta(id), "partes")).Length;
        if (hechas < subida.Partes)
        {
            throw new InvalidOperationException($"El archivo todavía se está subiendo ({hechas} de {subida.Partes} partes).");
        }

        return (subida, Datos(id));
    }

    public static void Borrar(string alias, short usuario, string id)
    {
        // Reading the upload first checks ownership before anything is deleted.
        Leer(alias, usuario, id);
        BorrarCarpeta(Carpeta(id));
    }

    private static Subida Leer(string alias, short usuario, string id)
    {
        // Ids must be 32 lowercase hex characters, the form produced by Guid "N". This keeps the
        // id from carrying path separators out of Raiz.
        if (!IdValido().IsMatch(id ?? ""))
        {
            throw new InvalidOperationException("La subida no existe.");
        }

        var archivo = Path.Combine(Carpeta(id), "subida.json");
        if (!File.Exists(archivo))
        {
            throw new InvalidOperationException("La subida no existe o venció. Elegí el archivo de nuevo.");
        }

        var subida = JsonSerializer.Deserialize<Subida>(File.ReadAllText(archivo))
            ?? throw new InvalidOperationException("La subida no existe.");
        // Con el id no alcanza: también tiene que ser de la misma empresa y del mismo usuario.
        if (!string.Equals(subida.Alias, alias, StringComparison.OrdinalIgnoreCase) || subida.Usuario != usuario)
        {
            // An upload owned by someone else gets the same message as a missing one, so the two
            // cases look alike to the caller.
            throw new InvalidOperationException("La subida no existe.");
        }

        return subida;
    }

    /// <summary>
    /// Tira las que se quedaron a mitad y llevan un día sin tocarse: se abortó la subida y nadie volvió. Una que
    /// todavía se está escribiendo se mueve, y esa no se toca aunque lleve más de un día.
    /// </summary>
    private static void LimpiarViejas()
    {
        foreach (var carpeta in Directory.EnumerateDirectories(Raiz))
        {
            // The folder's own timestamp is a cheap first filter. Its files are checked only when
            // the folder looks old.
            if (DateTime.UtcNow - Directory.GetLastWriteTimeUtc(carpeta) <= Vida)
            {
                continue;
            }

            if (Directory.EnumerateFiles(carpeta, "*", SearchOption.AllDirectories)
                    .All(f => DateTime.UtcNow - File.GetLastWriteTimeUtc(f) > Vida))
            {
                BorrarCarpeta(carpeta);
            }
        }
    }

    private static void BorrarCarpeta(string carpeta)
    {
        try
        {
            Directory.Delete(carpeta, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MyLogger.logger.Warning(ex, "Importaciones: no se pudo borrar la subida {Carpeta}.", carpeta);
        }
    }

    private static string Carpeta(string id) => Path.Combine(Raiz, id);

    private static string Datos(string id) => Path.Combine(Raiz, id, "datos.bin");

    [GeneratedRegex("^[0-9a-f]{32}$")]
    private static partial Regex IdValido();
}
