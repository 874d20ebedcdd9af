/*
 * Declares metadata extraction for an entity type, with an optional EF context.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.OBJ;

namespace SabioAPI.Interfaces;

public interface IMetadataExtractionService
{
    EntityMetadataDTO ExtractMetadata(Type entityType, DbContext? dbContext = null);
}
