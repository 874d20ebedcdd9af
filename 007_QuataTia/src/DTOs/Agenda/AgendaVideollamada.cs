using System.ComponentModel.DataAnnotations;
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Agenda;


public class AgendaVideollamadaEstadoDTO
{
    public string Clave { get; set; } = string.Empty;

    public string Nombre { get; set; } = string.Empty;

    public string Nueva { get; set; } = string.Empty;

    /// <summary>
    /// Configurada and Conectada are separate flags, so a platform can be configured without the
    /// user having connected an account.
    /// </summary>
    public bool Configurada { get; set; }

    public bool Conectada { get; set; }

    public string? Cuenta { get; set; }
}


public class AgendaVideollamadasDTO : ResponseModelDTO
{
    public List<AgendaVideollamadaEstadoDTO> Plataformas { get; set; } = [];
}


public class AgendaVideoConectarDTO : ResponseModelDTO
{
    public string? Url { get; set; }
}


// Reunión sin evento: se crea en la agenda de la plataforma, y el evento
// se hace encima (Items/crear la liga sola por ese CodigoVideo).
public class AgendaVideoReunionRequestDTO
{
    [Required]
    public string Titulo { get; set; } = string.Empty;

    [Required]
    public DateTime Inicio { get; set; }

    /// <summary>
    /// Minutes, matching the item Duracion used for occurrences.
    /// </summary>
    public int Duracion { get; set; } = 60;
}


public class AgendaVideoReunionDTO : ResponseModelDTO
{
    public string? Link { get; set; }

    /// <summary>
    /// Set when no link could be made because the account is not connected yet.
    /// </summary>
    public bool FaltaConectar { get; set; }

    public string? ReunionId { get; set; }

    public string? Plataforma { get; set; }
}


// El cliente abre el consent que devolvió /conectar, el usuario aprueba, y le
// regresa el código que el navegador puso en el aterrizaje: con eso se cambia
// por el token y queda guardada la conexión. El redirect_uri NO se manda — el
// servicio lo toma de su config, el único que el tenant registró: mandarlo del
// cliente sería dejarle elegir dónde caen los códigos.
public class AgendaConexionConfirmarRequestDTO
{
    /// <summary>
    /// Single-use code from the redirect landing; it is exchanged for the token on the server.
    /// </summary>
    [Required]
    public string Codigo { get; set; } = string.Empty;
}


public class AgendaConexionConfirmadaDTO : ResponseModelDTO
{
    /// <summary>
    /// Mail tells whether the confirmed connection is the one used for mail.
    /// </summary>
    public bool Mail { get; set; }

    public string? Mensaje { get; set; }
}
