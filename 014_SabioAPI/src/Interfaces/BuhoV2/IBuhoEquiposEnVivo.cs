using SabioAPI.Services.BuhoV2;
using QuataTia.DTOs.BuhoV2;
using System.Threading.Channels;

namespace SabioAPI.Interfaces.BuhoV2;

/// <summary>
/// Estado vivo del depósito para el director: quién está online y en qué pantalla. Se alimenta de la
/// conexión del celular y de su latido, y lo mira el admin.
/// </summary>
public interface IBuhoEquiposEnVivo
{
    /// <summary>
    /// Un celular prendió o siguió en pantalla.
    /// </summary>
    void Tocar(string alias, BuhoEquipoCabecera equipo, short usuario);

    /// <summary>
    /// Records the screen state a device reports, keyed by warehouse alias and device id.
    /// </summary>
    void Pantalla(string alias, string id, EstadoEquipoBuhoRequest estado);

    /// <summary>Un celular tomó o continuó un pedido: arranca o retoma su tiempo de trabajo en él.</summary>
    void PedidoAbierto(string alias, string id, PedidoDetalleBuhoDTO pedido);

    /// <summary>
    /// Un celular leyó una etiqueta: anota de que equipo y que operario fue esa linea del pedido.
    /// </summary>
    (string? Donde, string? Detalle) Linea(string alias, string id, int pedido, int linea);

    /// <summary>
    /// Cierra la tarea en curso SOLO si el tipo dado es el que la abrio (no pisa otra accion).
    /// </summary>
    void TerminarTarea(string alias, string id, string tipo, int? pedido = null);

    /// <summary>
    /// Tarea de movimiento de stock (Ajuste / Reaprovisionamiento / Conteo): la pone en curso y la cierra de
    /// un golpe.
    /// </summary>
    void TareaStock(string alias, string id, string tipo, string referencia, string detalle);

    /// <summary>Lo que está haciendo el equipo ahora en pantalla; null si no hay ninguna tarea en curso.</summary>
    TareaEquipoBuhoDTO? TareaActual(string alias, string id);

    /// <summary>
    /// Pisa el inicio de actividad de un pedido por una hora pasada.
    /// </summary>
    void AjustarInicio(string alias, string id, int pedido, DateTime desde);

    /// <summary>
    /// Pisa el inicio del tiempo en la pantalla para una hora justificada.
    /// </summary>
    void AjustarActivoDesde(string alias, string id, DateTime desde);

    /// <summary>
    /// Marca el equipo EN LINEA en el depósito.
    /// </summary>
    void Conectar(string alias, string id);

    /// <summary>
    /// Marca el equipo OFFLINE en el depósito.
    /// </summary>
    void Desconectar(string alias, string id);

    /// <summary>Último contacto del equipo en este depósito. null si no se acuerda.</summary>
    DateTime? UltimoContacto(string alias, string id);

    /// <summary>
    /// Un celular cerró un pedido o lo devolvió a la cola: queda anotado como evento del depósito.
    /// </summary>
    void Evento(string alias, EventoEquipoBuhoDTO evento);

    /// <summary>
    /// Acts on the whole warehouse named by alias, not on a single device.
    /// </summary>
    void Recargar(string alias);

    /// <summary>
    /// The return type is not nullable, unlike TareaActual and UltimoContacto, so callers get a DTO
    /// back rather than null.
    /// </summary>
    EquipoVivoBuhoDTO Vivo(string alias, string id);

    /// <summary>
    /// All live devices of one warehouse, returned as a list.
    /// </summary>
    List<EquipoVivoBuhoDTO> Todos(string alias);

    /// <summary>
    /// Returns a flag the caller has to check; it is keyed by alias and the previous value passed
    /// as antes.
    /// </summary>
    bool AnotarUnion(string alias, string antes);

    /// <summary>
    /// Removes one device from the live state of that warehouse.
    /// </summary>
    void Quitar(string alias, string id);

    /// <summary>
    /// El operario del equipo: el nombre que el admin lee sin tener que saberse los números.
    /// </summary>
    string Operario(string alias, short usuario);

    /// <summary>
    /// Stores the name that Operario later returns for the same alias and user number.
    /// </summary>
    void RecordarOperario(string alias, short usuario, string nombre);

    /// <summary>
    /// Los últimos eventos del depósito.
    /// </summary>
    List<EventoEquipoBuhoDTO> Ultimos(string alias);

    /// <summary>Canal donde llegan los cambios de los equipos de un deposito. El id permite sacarlo luego.</summary>
    (Guid Id, ChannelReader<EquiposStreamBuhoDTO> Lector) Suscribir(string alias);

    /// <summary>
    /// Pass the id returned by Suscribir on the same alias.
    /// </summary>
    void Desuscribir(string alias, Guid id);

    /// <summary>Da por desconectados los equipos de la empresa que dejaron de dar señales.</summary>
    void Vigilar(string alias);
}
