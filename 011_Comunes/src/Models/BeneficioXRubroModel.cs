/*
 * Holds a benefit value tied to an account and a rubro. It has the same layout as the per-brand
 * model, but RUBRO is a short while CUENTA is an int.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Comunes.Models
{
    public class BeneficioXRubroModel
    {
        /// <summary>
        /// Only CUENTA and RUBRO go without EsVisible and a Display name.
        /// </summary>
        public int CUENTA { get; set; }
        public short RUBRO { get; set; }

        [EsVisible]
        [Display(Name = "Beneficio")]
        public decimal BENEFI { get; set; }

        [EsVisible]
        [Display(Name = "Cuenta")]
        public string NOMCLI { get; set; } = String.Empty;

        [EsVisible]
        [Display(Name = "Rubro")]
        public string NOMRUBRO { get; set; } = String.Empty;

        /// <summary>
        /// The initializers run per instance, so each row gets fresh delete and edit buttons with
        /// an empty Text and their own tooltip and style.
        /// </summary>
        [EsVisible]
        public ButtonModel Button { get; set; } = new ButtonModel() { Name = "btnDelete", Text = "", ToolTip = "Eliminar", Style = "grey darken-2", RgbColor = "#0DBCDB" };

        [EsVisible]
        public ButtonModel ButtonEditar { get; set; } = new ButtonModel() { Name = "btn_Edit_Item", Text = "", ToolTip = "Editar", Style = "blue-grey darken-2", RgbColor = "#0DBCDB" };
    }
}
