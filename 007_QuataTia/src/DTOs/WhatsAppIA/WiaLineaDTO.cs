/*
 * Declares WiaLineaDTO as a class that has no members yet.
 */
namespace QuataTia.DTOs.WhatsAppIA;

public class WiaLineaDTO
{

}
