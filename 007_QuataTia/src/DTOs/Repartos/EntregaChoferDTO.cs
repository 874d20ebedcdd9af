/*
 * One delivery row in ObtenerMisEntregasResponseDTO.Entregas, with its state code and name.
 */
using System.Text.Json.Serialization;

namespace QuataTia.DTOs.Repartos;

public class EntregaChoferDTO
{
    /// <summary>
    /// JsonIgnore keeps IdPedido out of serialized output and ignores it on input, so it stays 0
    /// after deserialization.
    /// </summary>
    [JsonIgnore]
    public int IdPedido { get; set; }
    public int NumeroReparto { get; set; }
    public string Compro { get; set; }
    public string Nrocom { get; set; }
    public string Cliente { get; set; }
    public string Domicilio { get; set; }
    public string Localidad { get; set; }
    public int Bultos { get; set; }
    public short EstadoPedido { get; set; }
    public string NombreEstadoPedido { get; set; }
}
