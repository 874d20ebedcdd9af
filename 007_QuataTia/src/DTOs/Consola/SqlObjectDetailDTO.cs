/*
 * Full detail of one SQL object: its kind, name, DDL text, description and relation name, plus
 * lists of columns, indexes, foreign keys, triggers, parameters and dependencies, all starting
 * empty. GeneratorValue is nullable and stays null unless a value is set.
 */
namespace QuataTia.DTOs.Consola;

public class SqlObjectDetailDTO
{
    public List<SqlColumnDTO> Columns { get; set; } = new();
    public string Ddl { get; set; } = string.Empty;
    public List<SqlDependencyDTO> Dependencies { get; set; } = new();
    public string Description { get; set; } = string.Empty;
    public List<SqlForeignKeyDTO> ForeignKeys { get; set; } = new();
    public long? GeneratorValue { get; set; }
    public List<SqlIndexDTO> Indexes { get; set; } = new();
    public SqlObjectKind Kind { get; set; }
    public string Name { get; set; } = string.Empty;
    public List<SqlProcParamDTO> Parameters { get; set; } = new();
    public string RelationName { get; set; } = string.Empty;
    public List<SqlTriggerInfoDTO> Triggers { get; set; } = new();
}
