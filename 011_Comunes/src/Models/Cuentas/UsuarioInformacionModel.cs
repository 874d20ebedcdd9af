/*
 * Two profile view models. UsuarioInfoModel shows the user's details, price preference, discounts,
 * benefit, logo, a password field and two buttons. VendedorInfoModel shows a reduced set of the
 * same fields with the same two buttons. ReadOnly(true) marks most fields. ReadOnly(false) marks
 * PREFERENCIAPRECIO and BENEFICIO, and MAIL has an EditButton instead of a ReadOnly attribute.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Comunes.Models.Cuentas
{
    public class UsuarioInfoModel
    {
        [Display(Name = "Usuario")]
        [ReadOnly(true)]
        public int NUMINT { get; set; }

        /// <summary>
        /// There is no ReadOnly attribute here. The value is tied to an EditButton with id
        /// EditarMail, and PlaceHolder supplies a text for when no mail is present.
        /// </summary>
        [Display(Name = "Mail")]
        [PlaceHolder(Text = "No hay un mail registrado")]
        [EditButton(idButton = "EditarMail", ToolTip = "Editar mail del usuario")]
        public string? MAIL { get; set; }

        [Display(Name = "Nombre")]
        [ReadOnly(true)]
        public string? NOMBRE { get; set; }

        [Display(Name = "Dirección")]
        [ReadOnly(true)]
        [PlaceHolder(Text = "No hay una dirección registrada")]
        public string? DIRECCION { get; set; }

        [Display(Name = "Teléfono")]
        [ReadOnly(true)]
        public string? TELEFO { get; set; }

        [Display(Name = "CUIT")]
        [ReadOnly(true)]
        public string? CUIT { get; set; }

        [Display(Name = "Código Postal")]
        [PlaceHolder(Text = "No hay un Código Postal registrado")]
        [ReadOnly(true)]
        public string? CODPOS { get; set; }

        /// <summary>
        /// Marked ReadOnly(false) with Dropdown. As an int with no initializer it starts at 0,
        /// never null.
        /// </summary>
        [Display(Name = "Preferencia de precio")]
        [ReadOnly(false)]
        [Dropdown]
        public int PREFERENCIAPRECIO { get; set; }

        /// <summary>
        /// Held as a nullable string, unlike DTOXPAGO, which is a non-nullable decimal that starts
        /// at 0.
        /// </summary>
        [Display(Name = "Descuento General")]
        [ReadOnly(true)]
        public string? DTOGENERAL { get; set; }

        [Display(Name = "Descuento por Pago")]
        [ReadOnly(true)]
        public decimal DTOXPAGO { get; set; }

        [Display(Name = "Beneficio general")]
        [ReadOnly(false)]
        public decimal BENEFICIO { get; set; }

        /// <summary>
        /// A nullable byte array with a label but no ReadOnly attribute, so a user with no logo
        /// holds null.
        /// </summary>
        [Display(Name = "Logo")]
        public byte[]? LOGO { get; set; }

        /// <summary>
        /// Carries IsPassword and ReadOnly(true). It has no initializer, so it is null until set.
        /// </summary>
        [IsPassword]
        [ReadOnly(true)]
        public string Contraseña { get; set; }

        /// <summary>
        /// Each new instance builds its own ButtonModel objects, and each button's Name matches its
        /// property name.
        /// </summary>
        public ButtonModel CambiarContraseña { get; set; } = new ButtonModel() { Name = "CambiarContraseña", Text = "Cambiar Contraseña", ToolTip = "Haga click aqui para cambiar la contraseña", Style = "ButtonModelDerecha", RgbColor = "395, 140, 250" };
        public ButtonModel GuardarInfo { get; set; } = new ButtonModel() { Name = "GuardarInfo", Text = "Guardar Información", ToolTip = "Guardar la información modificada", Style = "ButtonModelDerecha", RgbColor = "395, 140, 250" };
    }

    /// <summary>
    /// Repeats the NUMINT, MAIL, NOMBRE and Contraseña attributes and the two buttons of
    /// UsuarioInfoModel without a shared base class, so a change to one class is not carried over
    /// to the other.
    /// </summary>
    public class VendedorInfoModel
    {
        public ButtonModel CambiarContraseña { get; set; } = new ButtonModel() { Name = "CambiarContraseña", Text = "Cambiar Contraseña", ToolTip = "Haga click aqui para cambiar la contraseña", Style = "ButtonModelDerecha", RgbColor = "395, 140, 250" };
        public ButtonModel GuardarInfo { get; set; } = new ButtonModel() { Name = "GuardarInfo", Text = "Guardar Información", ToolTip = "Guardar la información modificada", Style = "ButtonModelDerecha", RgbColor = "395, 140, 250" };

        [Display(Name = "Usuario")]
        [ReadOnly(true)]
        public int NUMINT { get; set; }

        [Display(Name = "Mail")]
        [PlaceHolder(Text = "No hay un mail registrado")]
        [EditButton(idButton = "EditarMail", ToolTip = "Editar mail del usuario")]
        public string? MAIL { get; set; }

        [Display(Name = "Nombre")]
        [ReadOnly(true)]
        public string? NOMBRE { get; set; }

        [IsPassword]
        [ReadOnly(true)]
        public string Contraseña { get; set; }
    }
}
