namespace SabioAPI.Configuration
{
    /// <summary>
    /// Claims de tipo <c>ClaimTypes.Role</c> del JWT que permiten acceder a la API de Sabio
    /// (<c>[Authorize(Roles = ...)]</c>): tipos de usuario de <c>EmpreaTUsuWebApi</c> y roles de identidad.
    /// </summary>
    /// <remarks>
    /// Los valores son códigos estables; los nombres legibles se asignan en BD:
    /// <list type="bullet">
    /// <item>1 &lt;-&gt; <see cref="InternoRoot"/></item>
    /// <item>2 &lt;-&gt; <see cref="Interno"/></item>
    /// <item>3 &lt;-&gt; <see cref="Cliente"/></item>
    /// <item>4 &lt;-&gt; <see cref="Vendedor"/></item>
    /// <item>5 &lt;-&gt; <see cref="Proveedor"/></item>
    /// </list>
    /// Tras desactivar Swagger, solo cuenta el token; el JWT usa los nombres ("Interno", "Cliente", etc.).
    /// </remarks>
    public static class SabioApiRoles
    {
        /// <summary>Usuario interno común (http://schemas.microsoft.com/ws/2008/06/identity/claims/role = Interno).</summary>
        public const string Interno = "Interno";

        /// <summary>Interno con acceso máximo (administrador de sistema / antes root del ERP); claim Role = <c>InternoRoot</c>.</summary>
        public const string InternoRoot = "InternoRoot";

        /// <summary>Usuario externo, cliente del negocio (portal B2B u otro).</summary>
        public const string Cliente = "Cliente";

        /// <summary>Usuario comercial o agente de ventas en campo.</summary>
        public const string Vendedor = "Vendedor";

        /// <summary>Usuario externo, proveedor del negocio.</summary>
        public const string Proveedor = "Proveedor";

        /// <summary>Lista separada por comas para <c>[Authorize(Roles = ...)]</c>.</summary>
        public const string InternoClienteVendedor = Interno + "," + Cliente + "," + Vendedor;

        /// <summary>Atajo para controladores que necesitan mantener el nombre legacy.</summary>
        public const string InternoVendedor = Interno + "," + Vendedor;
    }
}
