/*
 * Holds the agent templates the screen offers as one-click options, as a list built once and kept
 * for the whole process. Each entry pairs display data (key, title, icon, description, the bullet
 * list of what it does, a monthly USD cap) with a ready-made CrmAgenteIADTO that pre-fills the
 * agent form. The six templates share one persona and tone, but differ in purpose (sales or
 * collections), mode, whether unknown contacts are served, and which tools are switched off. Todas
 * returns the same list and the same DTO instances on every read, so a caller that changes a
 * template's Agente in place changes it for every later caller.
 */
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.CRM.AgentesIA
{
    /// <summary>
    /// Los modelos de agente que la pantalla ofrece "de un click", cada uno
    /// con el agente que se arma con su formulario ya puesto.
    /// </summary>
    public static class CrmAgentesIAPlantillas
    {
        /// <summary>
        /// The Nunca text shared by all four sales templates: the plain one, the one that answers,
        /// the wholesale one and the after-hours one. Each prohibition sits on its own line, joined
        /// with \n, so editing this constant changes the rules of all four templates at once.
        /// </summary>
        private const string NuncaDeVentas =
            "Nunca ofrezcas descuentos, plazos de pago ni precios distintos a los del sistema.\n"
            + "Nunca prometas fechas de entrega.\n"
            + "Nunca hables de la competencia.";

        /// <summary>
        /// The Nunca text shared by the two collections templates. Its first rule sends write-offs,
        /// payment plans and extensions to a person, which matches what those templates'
        /// descriptions promise the user.
        /// </summary>
        private const string NuncaDeCobranzas =
            "Nunca aceptes quitas, planes de pago ni prórrogas: eso lo ve una persona.\n"
            + "Nunca amenaces ni presiones: es un recordatorio, no una intimación.\n"
            + "Nunca hables de la deuda de otra empresa o de otra persona.";

        /// <summary>Los que se muestran, en su orden.</summary>
        public static IReadOnlyList<CrmAgentePlantillaDTO> Todas { get; } =
        [
            new CrmAgentePlantillaDTO
            {
                // The six Clave values are all different. Each one joins the purpose with the mode
                // or variant, and the list order is the order shown on screen. Only this first
                // entry sets Recomendada. The modes used are "sugiere", "atiende" and
                // "fuera-horario", and no template uses "apagado", which DelCanal in
                // CrmAgentesIAConfig skips, so an agent built from any template can be picked by
                // channel. The wholesale template and both collections templates set
                // AtiendeDesconocidos to false, and the others keep the DTO default. Only the
                // after-hours template switches off tools, turning off "cotizar" and
                // "link_de_pago", which matches its bullet that it sends no links or quotes.
                Clave = "ventas-sugiere",
                Titulo = "Vendedor que sugiere",
                Icono = "edit-2",
                Recomendada = true,
                Descripcion = "Lee cada consulta de venta y le deja a tu equipo la respuesta armada, con precios y stock. No le escribe a nadie: es la forma de probarlo sin riesgo.",
                Hace = ["Busca artículos, precios y stock", "Deja la respuesta como nota interna", "Tu equipo decide qué se manda"],
                TopeUsdMes = 20,
                Agente = new CrmAgenteIADTO
                {
                    Nombre = "Sofía", Proposito = "ventas", Modo = "sugiere",
                    Trato = "De vos, cordial y corto. Como un vendedor del mostrador que conoce lo que vende.",
                    Nunca = NuncaDeVentas,
                }
            },
            new CrmAgentePlantillaDTO
            {
                Clave = "ventas-atiende",
                Titulo = "Vendedor que atiende",
                Icono = "shopping-cart",
                Descripcion = "Contesta solo: entiende qué busca el contacto, le pasa precio y stock, le cotiza y le manda el link de pago. Lo que no puede resolver se lo pasa a una persona.",
                Hace = ["Contesta al momento", "Cotiza y manda el presupuesto en PDF", "Manda el link de pago", "Pasa a una persona lo que no resuelve"],
                TopeUsdMes = 50,
                Agente = new CrmAgenteIADTO
                {
                    Nombre = "Sofía", Proposito = "ventas", Modo = "atiende",
                    Trato = "De vos, cordial y corto. Preguntá lo justo para entender qué necesita y ofrecé primero lo que hay en stock.",
                    Nunca = NuncaDeVentas,
                }
            },
            new CrmAgentePlantillaDTO
            {
                Clave = "ventas-mayorista",
                Titulo = "Mayorista: sólo clientes",
                Icono = "briefcase",
                Descripcion = "Para distribuidoras: atiende sólo a los contactos agendados a una empresa, con la lista de precios de cada cliente. A los que no conoce no les contesta: siguen con tu equipo.",
                Hace = ["Sólo contactos agendados", "Precios de la lista de cada cliente", "Cotiza y manda el link", "Los nuevos los atiende tu equipo"],
                TopeUsdMes = 50,
                Agente = new CrmAgenteIADTO
                {
                    Nombre = "Sofía", Proposito = "ventas", Modo = "atiende",
                    AtiendeDesconocidos = false,
                    Trato = "De vos, profesional y directo: le escribe gente del rubro que sabe lo que busca. Si te dan un código, buscalo por el código.",
                    Nunca = NuncaDeVentas,
                }
            },
            new CrmAgentePlantillaDTO
            {
                Clave = "ventas-guardia",
                Titulo = "Guardia fuera de horario",
                Icono = "moon",
                Descripcion = "Atiende sólo cuando no hay nadie (según el horario de las plantillas del CRM): pasa precios y stock para no perder la consulta. Lo que sigue lo cierra tu equipo al otro día.",
                Hace = ["Contesta sólo fuera de horario", "Pasa precios y stock", "No manda links ni presupuestos", "A la mañana la sigue una persona"],
                TopeUsdMes = 20,
                Agente = new CrmAgenteIADTO
                {
                    Nombre = "Sofía", Proposito = "ventas", Modo = "fuera-horario",
                    HerramientasApagadas = ["cotizar", "link_de_pago"],
                    Trato = "De vos, cordial y corto. Avisá que fuera de horario respondés vos y que en horario lo sigue alguien del equipo.",
                    Nunca = NuncaDeVentas,
                }
            },
            new CrmAgentePlantillaDTO
            {
                Clave = "cobranzas-sugiere",
                Titulo = "Cobranzas que sugiere",
                Icono = "edit-2",
                Descripcion = "Cuando un cliente pregunta por su saldo, le deja a tu equipo la respuesta con lo vencido. No le escribe a nadie: sirve para ver cómo responde antes de soltarlo.",
                Hace = ["Mira lo vencido del cliente", "Deja la respuesta como nota interna", "Tu equipo decide qué se manda"],
                TopeUsdMes = 20,
                Agente = new CrmAgenteIADTO
                {
                    Nombre = "Sofía", Proposito = "cobranzas", Modo = "sugiere",
                    AtiendeDesconocidos = false,
                    Trato = "De vos, amable y claro: un recordatorio, nunca un reclamo.",
                    Nunca = NuncaDeCobranzas,
                }
            },
            new CrmAgentePlantillaDTO
            {
                Clave = "cobranzas-atiende",
                Titulo = "Cobranzas que atiende",
                Icono = "credit-card",
                Descripcion = "Le dice al cliente agendado lo que tiene vencido y le manda el link para pagar el total o una parte. El recibo sale solo. Las quitas y los planes los ve una persona.",
                Hace = ["Sólo contactos agendados a una empresa", "Dice lo vencido, comprobante por comprobante", "Manda el link del total o de una parte", "Las negociaciones pasan a una persona"],
                TopeUsdMes = 30,
                Agente = new CrmAgenteIADTO
                {
                    Nombre = "Sofía", Proposito = "cobranzas", Modo = "atiende",
                    AtiendeDesconocidos = false,
                    Trato = "De vos, amable y claro: un recordatorio, nunca un reclamo.",
                    Nunca = NuncaDeCobranzas,
                }
            },
        ];
    }
}
