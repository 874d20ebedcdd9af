namespace QuataTia.DTOs.OBJ;

public class ColumnMetadataDTO
{
    public string ColumnName { get; set; } = string.Empty;
    public string DataType { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string ForeignKeyField { get; set; } = string.Empty;
    public string ForeignKeyTable { get; set; } = string.Empty;
    public bool IsForeignKey { get; set; }
    public bool IsNullable { get; set; }
    public bool IsPrimaryKey { get; set; }
    public bool IsRequired { get; set; }
    public int? MaxLength { get; set; }
    public string PropertyName { get; set; } = string.Empty;
}
