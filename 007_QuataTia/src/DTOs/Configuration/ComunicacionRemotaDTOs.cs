/*
 * Holds remote-announcement data: an announcement lists published companies and replies, while a
 * channel carries a listening flag and requests. Each list starts as an empty list.
 */
using System.Collections.Generic;

namespace QuataTia.DTOs.Configuration;

// Empresa publicada en un anuncio remoto.
public class EmpresaRemotaDTO
{
    public string Alias { get; set; } = string.Empty;
    public string? Nombre { get; set; }
}

public class AnuncioRemotoDTO
{
    public string Id { get; set; } = string.Empty;
    public string Llave { get; set; } = string.Empty;
    public List<EmpresaRemotaDTO> Empresas { get; set; } = new();
    public string Sistema { get; set; } = string.Empty;
    public string? UrlPublica { get; set; }
    public string? Canal { get; set; }
    public List<RespuestaRemotaDTO> Respuestas { get; set; } = new();
}

public class CanalRemotoDTO
{
    public bool Escuchar { get; set; }
    public List<PedidoRemotoDTO> Pedidos { get; set; } = new();
}
