using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using PuntoVenta.Data;

#nullable disable

namespace PuntoVenta.Data.Migraciones
{
    public partial class DetraccionEnVenta : Migration
    {
    }
}
