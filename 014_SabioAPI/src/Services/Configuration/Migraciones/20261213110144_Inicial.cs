/*
 * Creates the initial SQLite schema for a key-based store: current values per key in Valores, a
 * numbered change log in Cambios, and two key-to-fingerprint tables, Aplicados and ArchivoBase. Up
 * builds the four tables and then the two Cambios indexes, and Down drops the same four tables. No
 * table references another, so neither method depends on the order of its steps.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SabioAPI.Services.Configuration.Migraciones
{
    /// <inheritdoc />
    public partial class Inicial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Aplicados holds at most one row per Clave, since Clave is its primary key; DateTime
            // columns are stored as TEXT, which is the SQLite mapping used throughout this
            // migration.
            migrationBuilder.CreateTable(
                name: "Aplicados",
                columns: table => new
                {
                    Clave = table.Column<string>(type: "TEXT", nullable: false),
                    Huella = table.Column<string>(type: "TEXT", nullable: false),
                    Fecha = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Aplicados", x => x.Clave);
                });

            // ArchivoBase pairs each Clave with a Huella and nothing else; a second row with the
            // same Clave is rejected by the primary key.
            migrationBuilder.CreateTable(
                name: "ArchivoBase",
                columns: table => new
                {
                    Clave = table.Column<string>(type: "TEXT", nullable: false),
                    Huella = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ArchivoBase", x => x.Clave);
                });

            // Unlike the other tables, Cambios is keyed by an autoincrementing Id, so many rows
            // may share the same Clave; Antes and Despues are nullable, so a row can carry only
            // one of them.
            migrationBuilder.CreateTable(
                name: "Cambios",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    Clave = table.Column<string>(type: "TEXT", nullable: false),
                    Antes = table.Column<string>(type: "TEXT", nullable: true),
                    Despues = table.Column<string>(type: "TEXT", nullable: true),
                    Origen = table.Column<string>(type: "TEXT", nullable: false),
                    Usuario = table.Column<string>(type: "TEXT", nullable: true),
                    Fecha = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Cambios", x => x.Id);
                });

            // Valores keeps one row per Clave; the bool Cifrado is stored as an INTEGER column,
            // and Usuario is its only nullable column.
            migrationBuilder.CreateTable(
                name: "Valores",
                columns: table => new
                {
                    Clave = table.Column<string>(type: "TEXT", nullable: false),
                    Valor = table.Column<string>(type: "TEXT", nullable: false),
                    Cifrado = table.Column<bool>(type: "INTEGER", nullable: false),
                    Origen = table.Column<string>(type: "TEXT", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    Fecha = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Usuario = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Valores", x => x.Clave);
                });

            // Cambios rows are not keyed by Clave or Version, so these two non-unique indexes let
            // lookups by either column avoid a full table scan.
            migrationBuilder.CreateIndex(
                name: "IX_Cambios_Clave",
                table: "Cambios",
                column: "Clave");

            migrationBuilder.CreateIndex(
                name: "IX_Cambios_Version",
                table: "Cambios",
                column: "Version");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "Aplicados");

            migrationBuilder.DropTable(
                name: "ArchivoBase");

            migrationBuilder.DropTable(
                name: "Cambios");

            migrationBuilder.DropTable(
                name: "Valores");
        }
    }
}
