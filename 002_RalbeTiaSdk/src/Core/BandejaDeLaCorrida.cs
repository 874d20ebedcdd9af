namespace RalbeTia.Sdk.Core;

/// <summary>
/// Bandeja en memoria de una corrida viva: el usuario suma (o quita) mensajes mientras el turno
/// trabaja, el sistema suma avisos, y el bucle los toma entre vueltas. Cerrada la corrida, no
/// acepta más.
/// </summary>
public sealed class BandejaDeLaCorrida : IBandejaDeMensajes
{
    private readonly object _candado = new();
    private readonly List<MensajeEntrante> _pendientes = new();
    private readonly HashSet<string> _avisosLeidos = new(StringComparer.Ordinal);
    private bool _cerrada;

    /// <summary>Suma un mensaje del usuario; false si la bandeja está cerrada o el id ya está.</summary>
    public bool Sumar(string id, string texto) => Agregar(new MensajeEntrante(id, texto));

    /// <summary>Suma un aviso del sistema; false si la bandeja está cerrada o el id ya está.</summary>
    public bool SumarAviso(string id, string aviso) => Agregar(new MensajeEntrante(id, aviso, DelSistema: true));

    /// <summary>Quita un mensaje que el turno todavía no tomó.</summary>
    public bool Quitar(string id)
    {
        lock (_candado)
        {
            return !_cerrada && _pendientes.RemoveAll(m => m.Id == id) > 0;
        }
    }

    /// <summary>Si el turno ya tomó el aviso <paramref name="id"/>.</summary>
    public bool AvisoLeido(string id)
    {
        lock (_candado)
        {
            return _avisosLeidos.Contains(id);
        }
    }

    public IReadOnlyList<MensajeEntrante> Tomar()
    {
        lock (_candado)
        {
            if (_pendientes.Count == 0)
                return Array.Empty<MensajeEntrante>();
            var tomados = _pendientes.ToList();
            _pendientes.Clear();
            foreach (var m in tomados.Where(m => m.DelSistema))
                _avisosLeidos.Add(m.Id);
            return tomados;
        }
    }

    /// <summary>Cierra la bandeja: lo que no se tomó queda sin entregar.</summary>
    public void Cerrar()
    {
        lock (_candado)
        {
            _cerrada = true;
            _pendientes.Clear();
        }
    }

    private bool Agregar(MensajeEntrante mensaje)
    {
        lock (_candado)
        {
            if (_cerrada || _pendientes.Any(m => m.Id == mensaje.Id))
                return false;
            _pendientes.Add(mensaje);
            return true;
        }
    }
}
