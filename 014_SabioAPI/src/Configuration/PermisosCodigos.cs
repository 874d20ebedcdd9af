#nullable enable

namespace SabioAPI.Configuration
{
    /// <summary>
    /// Códigos de permiso (<c>PermiUsuarioConfig.Permiso</c>) compartidos con el código de los formularios en el API
    /// (p. ej. OPV00708). Valores alineados con <c>PermisosCodigos</c> del frontend Blazor
    /// (<c>Frontend/Constants/Permisos/PermisosCodigos.cs</c>).
    /// </summary>
    public static class PermisosCodigos
    {
        /// <summary>Permite cambiar los vendedores en los comprobantes.</summary>
        public const string CAMBIA_VENDEDOR = "CAMBIA_VEN";

        /// <summary>Permite cambiar la Lista de Precios en el Formulario Comprobante.</summary>
        public const string CAMBIA_LISTA_PRECIOS = "CAMBLISPRE";

        /// <summary>Permite modificar el número del comprobante.</summary>
        public const string MODIFICA_NUMERO = "MODINUMCOM";

        /// <summary>Prefijo para números de comprobantes que tienen prohibida la modificación.</summary>
        public const string MODIFICA_NUMERO_PREFIX = "MODINUM";

        /// <summary>Edita precio en renglón.</summary>
        public const string EDITA_PRECIO = "EDITPRECIO";

        /// <summary>Prefijo para cargar el porcentaje de descuento en el renglón.</summary>
        public const string EDITA_PRECIO_PREFIX = "EDITPRE";

        /// <summary>Permite modificar el descuento.</summary>
        public const string MODIFICA_DESCUENTO = "MODIDESCU";

        /// <summary>Prefijo para cargar un porcentaje y autorizar por rol definido.</summary>
        public const string CARGA_DTO_COBPAG_PREFIX = "CARDTO-";

        /// <summary>Reimprimir comprobantes sin el permiso.</summary>
        public const string REIMPRIMIR_COMPROBANTE = "REIMCOMPRO";

        /// <summary>Prefijo para reimprimir comprobantes desde base de datos.</summary>
        public const string REIMPRIMIR_COMPROBANTE_PREFIX = "REICOM-";

        /// <summary>Permite cambiar formas de pago.</summary>
        public const string CAMBIA_FORMA_PAGO = "CAMBFORPAG";

        /// <summary>Permite cambiar el estado del comprobante.</summary>
        public const string CAMBIA_ESTADO = "CAMBESTADO";

        /// <summary>Prefijo para filtrar comportamientos por estado.</summary>
        public const string CAMBIA_ESTADO_PREFIX = "CAMEST-";
    }
}
