/*
 * Login form models with required-field checks, plus a flat product view model.
 */
using System.ComponentModel.DataAnnotations;

namespace Comunes.Models.ViewModels
{
	public class LoginViewModel
	{
		/// <summary>
		/// With AllowEmptyStrings set to false, Required rejects null, empty and whitespace-only
		/// input; e.g. "  " triggers this message.
		/// </summary>
		[Required(AllowEmptyStrings = false, ErrorMessage = "Por favor ingrese un usuario")]
		public string? UserName { get; set; }

		[Required(AllowEmptyStrings = false, ErrorMessage = "Por favor ingrese su Contraseña")]
		public string? Password { get; set; }
		/// <summary>
		/// Alias and LoginType are not validated. Alias starts empty, and LoginType starts with the
		/// same default as UserState.
		/// </summary>
		public string Alias { get; set; } = string.Empty;
        public string LoginType { get; set; } = EnumStrings.LoginType.USUARIO;

    }

	/// <summary>
	/// Has the same two required fields as LoginViewModel, without Alias or LoginType.
	/// </summary>
	public class LoginAdminModel
	{
		[Required(AllowEmptyStrings = false, ErrorMessage = "Por favor ingrese un usuario")]
		public string? UserName { get; set; }

		[Required(AllowEmptyStrings = false, ErrorMessage = "Por favor ingrese su Contraseña")]
		public string? Password { get; set; }
	}

	public class ProductoViewModel
	{
		/// <summary>
		/// The strings have no initializers, so they start null; Id and Precio start at zero.
		/// </summary>
		public int Id { get; set; }
		public string Nombre { get; set; }
		public string Descripcion { get; set; }
		public decimal Precio { get; set; }
		public string ImagenUrl { get; set; }
		public string Rubro { get; set; }
		public string Marca { get; set; }
	}
}
