/*
 * Declares a class with no members in the WhatsAppIA DTO namespace.
 */
namespace QuataTia.DTOs.WhatsAppIA;

public class WiaHerramientaDTO
{

}
