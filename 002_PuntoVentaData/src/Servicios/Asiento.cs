using System;
using System.Collections.Generic;
using System.Linq;

namespace PuntoVenta.Data.Servicios
{
    /// <summary>
    /// Asiento contable listo para presentarse.
    /// </summary>
    public sealed record Asiento(
        DateTime Fecha,
        string   Origen,
        string   Documento,
        string   Glosa,
        List<LineaAsiento> Lineas)
    {
        /// <summary>Correlativo dentro del libro diario.</summary>
        public int Numero { get; init; }

        /// <summary>Id del asiento manual asociado, si lo hay.</summary>
        public long? AsientoManualId { get; init; }

        /// <summary>
        /// Totals are recomputed from Lineas on every access, so changes to the list show up at
        /// once. An empty list gives 0.
        /// </summary>
        public decimal Debe  => Lineas.Sum(l => l.Debe);
        public decimal Haber => Lineas.Sum(l => l.Haber);
        /// <summary>
        /// This is an exact decimal comparison with no tolerance. An entry with no lines counts as
        /// balanced.
        /// </summary>
        public bool Cuadra => Debe == Haber;
    }

    /// <summary>Una partida de un asiento, resuelta contra el plan contable.</summary>
    public sealed record FilaDiario(
	    int Numero,
        DateTime Fecha,
        string Origen,
        string Documento,
        string Glosa,
        string Cuenta,
        string Nombre,
        decimal Debe,
        decimal Haber);

    /// <summary>Una cuenta del balance de comprobación.</summary>
    public sealed record FilaBalance(
        string Cuenta,
        string Nombre,
        decimal Debe,
        decimal Haber)
    {
        /// <summary>
        /// Only one side is ever non-zero: Debe 150 and Haber 100 give Deudor 50 and Acreedor 0,
        /// and equal totals give 0 on both.
        /// </summary>
        public decimal Deudor => Math.Max(0m, Debe - Haber);
        public decimal Acreedor => Math.Max(0m, Haber - Debe);
    }

    /// <summary>Un renglón de una cuenta del Mayor.</summary>
    public sealed record FilaMayor(
        DateTime Fecha,
        int Numero,
        string Documento,
        string Glosa,
        decimal Debe,
        decimal Haber,
        decimal Saldo);
}
