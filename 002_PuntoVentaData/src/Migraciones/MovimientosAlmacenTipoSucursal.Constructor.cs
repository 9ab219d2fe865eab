/*
 * Supplies an empty public parameterless constructor for this part of a partial Entity Framework
 * Core migration class.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PuntoVenta.Data;

#nullable disable

namespace PuntoVenta.Data.Migraciones
{
    public partial class MovimientosAlmacenTipoSucursal : Migration
    {
        public MovimientosAlmacenTipoSucursal() { }
    }
}
