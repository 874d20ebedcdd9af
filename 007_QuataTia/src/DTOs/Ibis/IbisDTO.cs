using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Ibis
{
    /// <summary>
    /// Lo que se le devuelve a la web de Ibis cuando el alta no se puede hacer. El texto ya viene listo
    /// para mostrarse, y si se sabe qué campo falló viene con él: así el formulario lo resalta ahí mismo
    /// en vez de pelearse con el mensaje para adivinarlo.
    /// </summary>
    public class IbisFallaDTO
    {
        /// <summary>Nombre del campo del formulario al que le falló, con la misma clave que mandó la
        /// web. Vacío cuando el rechazo no es de un campo en particular.</summary>
        public string? Campo { get; set; }

        /// <summary>
        /// Always sent, ready to show as is, even when Campo is empty.
        /// </summary>
        public string Mensaje { get; set; } = "";
    }

    /// <summary>Los datos que manda la página de alta de Ibis.</summary>
    public class IbisRegistroDTO
    {
        public string? Nombre { get; set; }
        public string? Mail { get; set; }
        public string? Cuit { get; set; }
        public string? Rol { get; set; }
        /// <summary>
        /// Every field is nullable, so the checks for a missing value happen where the data is
        /// received, not here.
        /// </summary>
        public string? Captcha { get; set; }

        /// <summary>De dónde salió el contacto: la campaña de mailing o el formulario de la página.</summary>
        public string? Origen { get; set; }

        /// <summary>La campaña de donde vino el contacto: utm_source, utm_campaign, utm_medium, utm_content,
        /// utm_term y, cuando lo hay, gclid.</summary>
        public Dictionary<string, string>? Campana { get; set; }

        public string? Sitio { get; set; }
    }

    /// <summary>Lo que se muestra para confirmar el alta por correo.</summary>
    public class IbisConfirmacionDTO
    {
        public string Nombre { get; set; } = "";
        public string Mail { get; set; } = "";
        /// <summary>
        /// These start empty rather than null, so the page can print them even when the data is
        /// incomplete.
        /// </summary>
        public string Cuit { get; set; } = "";
        /// <summary>El nombre del usuario, que es el que se usa para entrar al panel.</summary>
        public string AliasSugerido { get; set; } = "";
    }

    /// <summary>Lo que manda la página para confirmar el alta.</summary>
    public class IbisConfirmarDTO
    {
        /// <summary>La ficha que viene en el link del mail.</summary>
        public string? Ficha { get; set; }

        public string? Clave { get; set; }

        public string? Alias { get; set; }
    }

    /// <summary>Un primer paso de la cuenta y si ya está hecho.</summary>
    public class IbisPrimerPasoDTO
    {
        public string Clave { get; set; } = "";
        public string Titulo { get; set; } = "";
        public string Ayuda { get; set; } = "";
        public bool Hecho { get; set; }
    }

    public class IbisPlanDTO
    {
        public string Nombre { get; set; } = "";

        /// <summary>El precio neto, con su recargo impositivo aparte.</summary>
        public decimal Precio { get; set; }
        /// <summary>
        /// Iva is the surcharge on Precio and is kept apart, so the total shown is Precio plus Iva.
        /// </summary>
        public decimal Iva { get; set; }

        public List<string> Incluye { get; set; } = new();
    }

    public class IbisAccesoDTO
    {
        public string Alias { get; set; } = "";
        public string Usuario { get; set; } = "";
        public string? Nota { get; set; }
    }

    public class IbisTitularDTO
    {
        public string Nombre { get; set; } = "";
        public string Mail { get; set; } = "";
    }

    public class IbisPruebaDTO
    {
        public System.DateTime Desde { get; set; }
        public System.DateTime Hasta { get; set; }
        /// <summary>
        /// Sent alongside Hasta so the page need not work out the difference against its own clock.
        /// </summary>
        public int DiasRestantes { get; set; }
    }

    public class IbisResumenDTO
    {
        /// <summary>
        /// Hoy comes from the server so the page compares the other dates against the same day.
        /// </summary>
        public System.DateTime Hoy { get; set; }
        public IbisAccesoDTO? Acceso { get; set; }
        public IbisTitularDTO Titular { get; set; } = new();
        public IbisEmpresaDTO Empresa { get; set; } = new();
        public string Estado { get; set; } = "";
        public IbisPruebaDTO Prueba { get; set; } = new();
        public IbisPlanDTO Plan { get; set; } = new();
        public System.DateTime ClaudiaGratisHasta { get; set; }
        public System.DateTime? ProximaFactura { get; set; }
        /// <summary>
        /// Deuda is a decimal, like Precio, so amounts are not rounded the way binary floats would
        /// round them.
        /// </summary>
        public decimal Deuda { get; set; }
        public List<IbisPrimerPasoDTO> PrimerosPasos { get; set; } = new();
        public string Erp { get; set; } = "";
    }

    public class IbisMedidaDTO
    {
        public string Clave { get; set; } = "";
        public string Titulo { get; set; } = "";
        /// <summary>
        /// Used against Tope, so with Usado 40 and Tope 100 the bar is 40% full.
        /// </summary>
        public decimal Usado { get; set; }
        /// <summary>Vacío cuando el plan contratado no limita esa medida: no hay barra que dibujar.</summary>
        public decimal? Tope { get; set; }
        public string? Unidad { get; set; }
    }

    /// <summary>
    /// Ocupación de la base frente al espacio que el plan incluye.
    /// </summary>
    public class IbisEspacioDTO
    {
        /// <summary>
        /// Base and files are measured separately, both in megabytes.
        /// </summary>
        public decimal BaseMb { get; set; }
        public decimal ArchivosMb { get; set; }
    }

    public class IbisUsoDTO
    {
        public bool EnPrueba { get; set; }

        public List<IbisMedidaDTO> Registros { get; set; } = new();

        public List<IbisMedidaDTO> Claudia { get; set; } = new();

        public IbisEspacioDTO Espacio { get; set; } = new();
    }

    /// <summary>Lo que la web de Ibis muestra de la facturación del cliente.</summary>
    public class IbisFacturacionDTO
    {
        public bool Contratado { get; set; }
        public IbisPlanDTO Plan { get; set; } = new();

        /// <summary>Null mientras no se haya contratado.</summary>
        public System.DateTime? ProximaFactura { get; set; }

        public List<IbisFacturaDTO> Facturas { get; set; } = new();
    }

    public class IbisMensajeDTO
    {
        public System.DateTime Fecha { get; set; }

        public string De { get; set; } = "";

        public string Autor { get; set; } = "";

        public string Texto { get; set; } = "";
    }

    public class IbisTicketDTO
    {
        public string Id { get; set; } = "";
        public string Asunto { get; set; } = "";

        /// <summary>open / closed / waitcustomer / waitstaff.</summary>
        public string Estado { get; set; } = "";
        public System.DateTime Abierto { get; set; }
        public System.DateTime Actualizado { get; set; }
        public List<IbisMensajeDTO> Mensajes { get; set; } = new();
    }

    public class IbisTextoDTO
    {
        public string? Texto { get; set; }
    }

    /// <summary>Los datos para pedir la baja.</summary>
    public class IbisBajaDTO
    {
        public string? RazonSocial { get; set; }
    }

    public class IbisCreadaDTO
    {
        public string Alias { get; set; } = "";
        public string Usuario { get; set; } = "";
    }

    public class IbisAltaDTO
    {
        public int Cuenta { get; set; }
        public string Nombre { get; set; } = "";
        public string Mail { get; set; } = "";
        public string Cuit { get; set; } = "";
        public string Empresa { get; set; } = "";

        /// <summary>El alias con el que se crea la base de ayuda: dado por quien da de alta.</summary>
        public string Alias { get; set; } = "";
    }

    /// <summary>
    /// Lo que se necesita después de crear la base, sin volver a correr nada. Lo que falle queda en
    /// su falta y se puede completar desde el panel.
    /// </summary>
    public class IbisEmpresaCreadaDTO
    {
        public string Alias { get; set; } = "";
        public string Usuario { get; set; } = "";
        /// <summary>
        /// Null when everything worked; otherwise it tells what is still missing.
        /// </summary>
        public string? Falla { get; set; }
    }

    /// <summary>Una ficha de cliente, sin contraseña.</summary>
    public class IbisPanelCuentaDTO
    {
        public int Numero { get; set; }
        public DateTime Alta { get; set; }

        public string? Alias { get; set; }

        /// <summary>prospecto, prueba, activo o inactivo.</summary>
        public string Estado { get; set; } = "";

        public string Empresa { get; set; } = "";
        public string Cuit { get; set; } = "";
        public string Titular { get; set; } = "";
        public string Mail { get; set; } = "";
        public DateTime? PruebaHasta { get; set; }
        public decimal? Abono { get; set; }

        public string? Origen { get; set; }

        /// <summary>
        /// Cuenta is kept apart from Numero, which numbers this ficha.
        /// </summary>
        public int Cuenta { get; set; }

        /// <summary>El número de ticket de ayuda asociado a la cuenta, cuando lo tiene.</summary>
        public int? Ticket { get; set; }

        public string? Servidor { get; set; }
    }

    public class IbisPanelListaDTO : ResponseModelDTO
    {
        public List<IbisPanelCuentaDTO> Cuentas { get; set; } = new();
    }

    /// <summary>Un ticket nuevo, tal como lo redacta el cliente con el formulario de la página.</summary>
    public class IbisTicketNuevoDTO
    {
        public string? Asunto { get; set; }
        public string? Texto { get; set; }
    }
}
