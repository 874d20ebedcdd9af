/*
 * Six statement kinds; Select is value zero, so an unset field reads as Select.
 */
namespace SabioAPI.Services.Consola.Executors;

public enum SqlSentenciaTipo
{
    Select,

    Dml,

    Ddl,

    Exec,

    Control,

    SetTerm
}
