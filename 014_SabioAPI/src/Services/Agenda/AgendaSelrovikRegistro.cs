using QuataTia.DTOs.Agenda;

namespace SabioAPI.Services.Agenda;

/// <summary>Lo hecho en la agenda, guardado para poder volverlo atrás.</summary>
public sealed class AgendaSelrovikRegistro
{
	/// <summary>Qué se hizo.</summary>
	public AgendaSelrovikHecho Hecho { get; set; }

	/// <summary>La acción hecha, si la hubo.</summary>
	public System.Nullable<AgendaAccion> Accion { get; set; }

	/// <summary>La fecha antes de cambiarla. Nulo si no hubo cambio de fecha.</summary>
	public System.Nullable<System.DateTime> FechaAntes { get; set; }

	/// <summary>El nivel de asistencia antes de cambiarlo.</summary>
	public AgendaAsistencia AsistenciaAntes { get; set; }

	/// <summary>La tarea pedida.</summary>
	public string Tarea { get; set; }

	/// <summary>El cambio pedido.</summary>
	public string Cambio { get; set; }

	/// <summary>Hasta cuándo vale el aviso de lo que se cambió, si lo hay.</summary>
	public System.Nullable<System.DateTime> AvisoHasta { get; set; }

	/// <summary>A quién va el aviso ligado a <see cref="AvisoHasta"/>.</summary>
	public string AvisoA { get; set; }

	/// <summary>Si ya se deshizo: al deshacerse se marca en vez de sacarse del registro.</summary>
	public bool Deshecho { get; set; }

	/// <summary>No hay nada que deshacer.</summary>
	public bool SinDeshacer { get; set; }

	/// <summary>Identificación corta para deshacer una entrada puntual.</summary>
	public string Id { get; set; } = string.Empty;

	/// <summary>Los números de todos los recordatorios que tocó, en orden.</summary>
	public System.Collections.Generic.List<int> Numeros { get; set; } = new System.Collections.Generic.List<int>();

	/// <summary>Cómo estaban antes, uno por lugar de <see cref="Numeros"/> en el mismo orden.</summary>
	public System.Collections.Generic.List<AgendaSelrovikFoto> Antes { get; set; } = new System.Collections.Generic.List<AgendaSelrovikFoto>();

	/// <summary>Los vínculos asociados al hecho.</summary>
	public System.Collections.Generic.List<AgendaVinculoItemDTO> Sugeridos { get; set; } = new System.Collections.Generic.List<AgendaVinculoItemDTO>();
}

/// <summary>Un recordatorio como estaba antes del hecho, para volverlo a ese estado.</summary>
public sealed class AgendaSelrovikFoto
{
	/// <summary>El número del recordatorio.</summary>
	public int Numero { get; set; }

	/// <summary>Lo que se le pediría para volverlo como estaba.</summary>
	public QuataTia.DTOs.Agenda.AgendaGuardarRequestDTO Pedido { get; set; } = new QuataTia.DTOs.Agenda.AgendaGuardarRequestDTO();

	/// <summary>Si el cambio movió el recordatorio.</summary>
	public bool Mover { get; set; }

	/// <summary>Los nombres de los destinatarios de antes.</summary>
	public string ParaNombres { get; set; }

	/// <summary>Copia campo a campo, para que la foto no comparta las listas con el pedido que
	/// sigue vivo.</summary>
	public static QuataTia.DTOs.Agenda.AgendaGuardarRequestDTO Copia(QuataTia.DTOs.Agenda.AgendaGuardarRequestDTO p)
	{
		// The lists Dias, Personas, Grupos and Vinculos are copied with ToList so later edits to
		// the live request don't change the snapshot. Mails, Para and the other fields are
		// assigned as they stand, and a null list throws here.
		return new QuataTia.DTOs.Agenda.AgendaGuardarRequestDTO
		{
			Numero = p.Numero,
			Titulo = p.Titulo,
			Notas = p.Notas,
			FechaHora = p.FechaHora,
			Repeticion = p.Repeticion,
			Dias = System.Linq.Enumerable.ToList<int>(p.Dias),
			AvisoPrevio = p.AvisoPrevio,
			Duracion = p.Duracion,
			PorMail = p.PorMail,
			Mails = p.Mails,
			PorWhatsApp = p.PorWhatsApp,
			Para = p.Para,
			Grupo = p.Grupo,
			Personas = System.Linq.Enumerable.ToList<int>(p.Personas),
			Grupos = System.Linq.Enumerable.ToList<int>(p.Grupos),
			CambiarPersonas = p.CambiarPersonas,
			Link = p.Link,
			MailPersonas = p.MailPersonas,
			Insistir = p.Insistir,
			Vinculos = System.Linq.Enumerable.ToList<AgendaVinculoItemDTO>(p.Vinculos),
			Color = p.Color,
		};
	}
}
