using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PuntoVenta.Data;

#nullable disable

namespace PuntoVenta.Data.Migraciones
{
    public partial class DetraccionEnProducto : Migration
    {
    }
}
