using System.Collections.Concurrent;
using Comunes;

namespace SabioAPI.RalbeTia;

/// <summary>
/// Adjuntos grandes que la pantalla sube por trozos antes de preguntar: se abre la subida con
/// nombre, tipo y tamaño (contra el tope por adjunto), se agregan trozos desde un desplazamiento
/// y al final se completa. El turno después lo pide por su id, solo el mismo alias y usuario.
/// </summary>
public sealed class AdjuntosSubidosStore
{
    private sealed class Subida
    {
        public string Alias = "";
        public string Usuario = "";
        public string Nombre = "";
        public string Tipo = "";
        public long Tamano;
        public long Recibido;
        public bool Completa;
        public DateTime Creada;
        public readonly SemaphoreSlim Puerta = new(1, 1);
    }

    private static readonly TimeSpan Vigencia = TimeSpan.FromHours(6);
    private readonly ConcurrentDictionary<string, Subida> _subidas = new(StringComparer.Ordinal);

    /// <summary>Abre una subida; null con el motivo si el tamaño no entra.</summary>
    public string? Abrir(string alias, string usuario, string nombre, string tipo, long tamano, long maximo, out string mensaje)
    {
        Purgar();
        if (tamano <= 0)
        {
            mensaje = "El adjunto está vacío.";
            return null;
        }
        if (tamano > maximo)
        {
            mensaje = $"El adjunto pesa {tamano / 1024 / 1024} MB y el tope es {maximo / 1024 / 1024} MB.";
            return null;
        }
        var id = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Raiz());
        File.WriteAllBytes(Ruta(id), []);
        _subidas[id] = new Subida { Alias = alias, Usuario = usuario, Nombre = nombre, Tipo = tipo, Tamano = tamano, Creada = DateTime.UtcNow };
        mensaje = string.Empty;
        return id;
    }

    /// <summary>Agrega un trozo en <paramref name="desde"/>; devuelve cuánto lleva recibido, o
    /// null si la subida no existe (o es de otro) o ya se completó.</summary>
    public async Task<long?> AgregarAsync(string alias, string usuario, string id, long desde, Stream cuerpo, CancellationToken ct)
    {
        if (!Propia(alias, usuario, id, out var subida) || subida.Completa) return null;
        await subida.Puerta.WaitAsync(ct);
        try
        {
            if (subida.Completa || desde < 0 || desde > subida.Recibido) return null;
            await using var archivo = new FileStream(Ruta(id), FileMode.Open, FileAccess.Write, FileShare.None);
            archivo.Seek(desde, SeekOrigin.Begin);
            var buffer = new byte[81920];
            long escrito = desde;
            int leidos;
            while ((leidos = await cuerpo.ReadAsync(buffer, ct)) > 0)
            {
                // Lo que pase del tamaño anunciado no se guarda.
                var cabe = (int)Math.Min(leidos, subida.Tamano - escrito);
                if (cabe <= 0) break;
                await archivo.WriteAsync(buffer.AsMemory(0, cabe), ct);
                escrito += cabe;
            }
            subida.Recibido = Math.Max(subida.Recibido, escrito);
            return subida.Recibido;
        }
        finally
        {
            subida.Puerta.Release();
        }
    }

    /// <summary>Cierra la subida; null si quedó completa, si no el motivo.</summary>
    public string? Completar(string alias, string usuario, string id)
    {
        if (!Propia(alias, usuario, id, out var subida)) return "No existe esa subida.";
        if (subida.Recibido != subida.Tamano)
            return $"Llegaron {subida.Recibido} de {subida.Tamano} bytes.";
        subida.Completa = true;
        return null;
    }

    /// <summary>Los bytes de una subida completa del mismo alias y usuario; null si no hay.</summary>
    public byte[]? Contenido(string alias, string usuario, string id)
    {
        if (string.IsNullOrWhiteSpace(id) || !Propia(alias, usuario, id, out var subida) || !subida.Completa) return null;
        var ruta = Ruta(id);
        return File.Exists(ruta) ? File.ReadAllBytes(ruta) : null;
    }

    private bool Propia(string alias, string usuario, string id, out Subida subida)
    {
        if (id is not null && _subidas.TryGetValue(id, out subida!)
            && string.Equals(subida.Alias, alias, StringComparison.OrdinalIgnoreCase)
            && string.Equals(subida.Usuario, usuario, StringComparison.OrdinalIgnoreCase))
            return true;
        subida = null!;
        return false;
    }

    private void Purgar()
    {
        foreach (var (id, subida) in _subidas)
        {
            if (DateTime.UtcNow - subida.Creada < Vigencia) continue;
            if (_subidas.TryRemove(id, out _))
            {
                try { File.Delete(Ruta(id)); } catch (IOException) { }
            }
        }
    }

    private static string Raiz() => Path.Combine(FuncionesComunes.PUBLIC_PATH, "ralbetia", "subidas");

    private static string Ruta(string id) => Path.Combine(Raiz(), UsuariosIAPreviaStore.Seguro(id) + ".bin");
}
