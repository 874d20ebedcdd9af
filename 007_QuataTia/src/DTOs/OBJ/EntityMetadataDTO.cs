namespace QuataTia.DTOs.OBJ;

public class EntityMetadataDTO
{
}
