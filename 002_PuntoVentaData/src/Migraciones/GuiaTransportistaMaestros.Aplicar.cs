using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PuntoVenta.Data.Migraciones
{
    [DbContext(typeof(PuntoVentaDbContext))]
    [Migration("20260913161612_GuiaTransportistaMaestros")]
    public partial class GuiaTransportistaMaestros : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every new guia_remision column except tipo is nullable with no default, so existing
            // guides get null in each one.
            migrationBuilder.AddColumn<string>(
                name: "pagador_flete",
                table: "guia_remision",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "pagador_nombre",
                table: "guia_remision",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "pagador_num_doc",
                table: "guia_remision",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "pagador_tipo_doc",
                table: "guia_remision",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "placa_secundaria",
                table: "guia_remision",
                type: "TEXT",
                nullable: true);

            // The remitente_* columns hold the sender's identity as text on the guide itself and
            // reference no table.
            migrationBuilder.AddColumn<string>(
                name: "remitente_nombre",
                table: "guia_remision",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "remitente_num_doc",
                table: "guia_remision",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "remitente_tipo_doc",
                table: "guia_remision",
                type: "TEXT",
                nullable: true);

            // Existing guides were all sender's guides (TipoGuiaRemision.Remitente, "09").
            migrationBuilder.AddColumn<string>(
                name: "tipo",
                table: "guia_remision",
                type: "TEXT",
                nullable: false,
                defaultValue: "09");

            migrationBuilder.AddColumn<string>(
                name: "tuc",
                table: "guia_remision",
                type: "TEXT",
                nullable: true);

            // Conductor, transportista and vehiculo have no foreign key to guia_remision. The
            // guide has its own tuc and placa_secundaria columns, so values saved on a guide stay
            // as they are when a vehicle row changes.
            migrationBuilder.CreateTable(
                name: "conductor",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    tipo_doc = table.Column<string>(type: "TEXT", nullable: false),
                    num_doc = table.Column<string>(type: "TEXT", nullable: false),
                    nombres = table.Column<string>(type: "TEXT", nullable: false),
                    apellidos = table.Column<string>(type: "TEXT", nullable: false),
                    licencia = table.Column<string>(type: "TEXT", nullable: false),
                    telefono = table.Column<string>(type: "TEXT", nullable: true),
                    activo = table.Column<bool>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_conductor", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "transportista",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ruc = table.Column<string>(type: "TEXT", nullable: false),
                    razon_social = table.Column<string>(type: "TEXT", nullable: false),
                    registro_mtc = table.Column<string>(type: "TEXT", nullable: true),
                    activo = table.Column<bool>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_transportista", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "vehiculo",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    placa = table.Column<string>(type: "TEXT", nullable: false),
                    marca = table.Column<string>(type: "TEXT", nullable: true),
                    modelo = table.Column<string>(type: "TEXT", nullable: true),
                    tuc = table.Column<string>(type: "TEXT", nullable: true),
                    placa_secundaria = table.Column<string>(type: "TEXT", nullable: true),
                    activo = table.Column<bool>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_vehiculo", x => x.id);
                });

            // A driver is unique by document type plus number. The same number under a different
            // type is allowed.
            migrationBuilder.CreateIndex(
                name: "ix_conductor_tipo_doc_num_doc",
                table: "conductor",
                columns: new[] { "tipo_doc", "num_doc" },
                unique: true);

            // At most one transportista per RUC. A second insert with the same ruc fails.
            migrationBuilder.CreateIndex(
                name: "ix_transportista_ruc",
                table: "transportista",
                column: "ruc",
                unique: true);

            // Plates are unique under SQLite's binary collation, so plates differing in case or
            // spacing count as distinct.
            migrationBuilder.CreateIndex(
                name: "ix_vehiculo_placa",
                table: "vehiculo",
                column: "placa",
                unique: true);
        }
    }
}
