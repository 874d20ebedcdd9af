using System.Collections.Generic;

namespace QuataTia.DTOs.OBJ
{
    /// <summary>
    /// Wraps a page of results of any type with optional paging counts and permissions. Data and
    /// Metadata start non-null, while the paging fields start null.
    /// </summary>
    public class OBJGenericResponseDTO<T>
    {
        public List<T> Data { get; set; } = new();

        public int? TotalCount { get; set; }
        public int? Page { get; set; }
        public int? PageSize { get; set; }
        public int? TotalPages { get; set; }

        public OBJPermisosDTO? Permisos { get; set; }
        public EntityMetadataDTO Metadata { get; set; } = new();
    }
}
