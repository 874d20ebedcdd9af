/*
 * A user row with short-typed numbers and flags, nullable Path, Url, Email and Activo, and edit
 * and delete button settings.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Comunes.Models
{
    public class UsuarioModel
    {
        public short Numero { get; set; }
        public string Login { get; set; }
        public string Nombre { get; set; }
        public string Clave { get; set; }
        public short Area { get; set; }
        /// <summary>
        /// Habili and EsRoot are shorts rather than bools, so values other than 0 and 1 can be
        /// stored.
        /// </summary>
        public short Habili { get; set; }
        public short UniNeg { get; set; }
        public short EsRoot { get; set; }
        public string? Path { get; set; }
        public string? Url { get; set; }
        public short Deposi { get; set; }
        public string? Email { get; set; }
        public short PtoVta { get; set; }
        /// <summary>
        /// Activo is a nullable DateTime, so it can be null, unlike the dates on the stock rows.
        /// </summary>
        public DateTime? Activo { get; set; }

		/// <summary>
		/// Each instance builds new buttons. Unlike the benefit models, Text is not set here, so it
		/// stays null.
		/// </summary>
		public ButtonModel BotonEditar { get; set; } = new ButtonModel() { Name = "btn_Editar_Usuario", ToolTip = "Editar", Style = "blue-grey darken-2", RgbColor = "#0DBCDB" };
		public ButtonModel BotonEliminar { get; set; } = new ButtonModel() { Name = "btnDelete", ToolTip = "Eliminar", Style = "grey darken-2", RgbColor = "#0DBCDB" };

	}
}
