/*
 * Configures scheduled jobs: a master switch over a dictionary of per-job settings keyed by
 * IScheduledJob name. Each job item has its own switch, run days, run times, an optional database
 * alias, FTP connection fields and a document code. The Description and Display attributes give
 * each setting its help text and label.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Comunes.Models
{
	/// <summary>
	/// Configuración del cron de la API: los jobs programados por días y horarios.
	/// </summary>
	public class ScheduledJobsConfig
	{
		/// <summary>
		/// Enabled is a plain bool with no initializer, so a config that omits it leaves the whole
		/// cron switched off.
		/// </summary>
		[Description("Interruptor maestro del cron. False = no se registra el worker.")]
		[Display(Name = "Cron habilitado")]
		public bool Enabled { get; set; }

		/// <summary>
		/// Keys must match an IScheduledJob name, e.g. "VentasFenvilin" or "Backup". For Backup, Times
		/// are start points for retries until the day's file is on the FTP server.
		/// </summary>
		[Description("Jobs programados. Clave = nombre del IScheduledJob: VentasFenvilin, o Backup (respalda la base del Alias y la sube al FTP en BACKUP-{TAREA}/{TAREA}_{Día}.zip, como el Servicio de Backup del escritorio, con la configuración de la API en BACKUP-{TAREA}/conf; sus Times marcan desde cuándo lo intenta: si a esa hora no pudo, reintenta hasta que el backup del día queda en el FTP). DaysOfWeek vacío = todos los días.")]
		public Dictionary<string, ScheduledJobItemConfig> Jobs { get; set; } = new Dictionary<string, ScheduledJobItemConfig>();
	}

	/// <summary>
	/// Each field has an initializer, so a job entry with only a name gets the default days, two
	/// times, port 21, the root path and the FCC code.
	/// </summary>
	public class ScheduledJobItemConfig
	{
		/// <summary>
		/// Defaults to false like the master switch, so a new job entry stays off until it is
		/// enabled explicitly.
		/// </summary>
		[Description("Interruptor de este job.")]
		[Display(Name = "Job habilitado")]
		public bool Enabled { get; set; }

		/// <summary>
		/// The default already lists all seven days, 0 through 6, so it gives the same schedule as
		/// an empty list.
		/// </summary>
		[Description("Días en que corre (0=domingo … 6=sábado). Lista vacía = todos los días.")]
		[Display(Name = "Días")]
		public List<int> DaysOfWeek { get; set; } = new List<int> { 0, 1, 2, 3, 4, 5, 6 };

		/// <summary>
		/// The times are plain strings in HH:mm form, e.g. "08:00", and the default list holds two
		/// of them.
		/// </summary>
		[Description("Horarios de ejecución (HH:mm, hora Argentina). Ej: 08:00 y 18:00.")]
		[Display(Name = "Horarios")]
		public List<string> Times { get; set; } = new List<string> { "08:00", "18:00" };

		[Description("Alias de la FDB (Settings:Empresas). Obligatorio si el job escribe en una base.")]
		[Display(Name = "Alias")]
		public string Alias { get; set; } = "";

		[Description("Host FTP. Vacío = el job no usa FTP.")]
		[Display(Name = "FTP host")]
		public string FtpHost { get; set; } = "";

		/// <summary>
		/// 21 is the standard FTP control port; FtpPath likewise defaults to the root "/".
		/// </summary>
		[Description("Puerto FTP.")]
		[Display(Name = "FTP puerto")]
		public int FtpPort { get; set; } = 21;

		[Description("Usuario FTP.")]
		[Display(Name = "FTP usuario")]
		public string FtpUser { get; set; } = "";

		[Description("Contraseña FTP. No versionar.")]
		[Display(Name = "FTP password")]
		public string FtpPassword { get; set; } = "";

		[Description("Path remoto FTP.")]
		[Display(Name = "FTP path")]
		public string FtpPath { get; set; } = "/";

		/// <summary>
		/// Defaults to the code "FCC" when not configured.
		/// </summary>
		[Description("Código de comprobante no contable a grabar.")]
		[Display(Name = "Comprobante")]
		public string Comprobante { get; set; } = "FCC";
	}

}
