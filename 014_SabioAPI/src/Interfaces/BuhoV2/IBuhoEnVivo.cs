using System.Threading.Channels;
using QuataTia.DTOs.BuhoV2;

namespace SabioAPI.Interfaces.BuhoV2;

/// <summary>
/// Fan-out of order events per warehouse alias; each subscriber gets its own channel reader.
/// </summary>
public interface IBuhoEnVivo
{
    /// <summary>Canal donde llegan los eventos de un deposito. El id permite sacarlo luego.</summary>
    (Guid Id, ChannelReader<EventoPedidoBuhoDTO> Lector) Suscribir(string alias);
    /// <summary>
    /// Pass the id returned by Suscribir for the same alias.
    /// </summary>
    void Desuscribir(string alias, Guid id);

    void Publicar(string alias, EventoPedidoBuhoDTO evento);

    /// <summary>Si alguien escucha ese deposito ahora.</summary>
    bool HaySuscriptos(string alias);
}
