using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Tributos;
using PuntoVenta.Core.Texto;

namespace PuntoVenta.Core.Ventas;

/// <summary>
/// Datos necesarios para imprimir el comprobante interno en ticketera.
/// </summary>
public sealed record DatosTicket(
    DatosEmpresa Empresa,
    string TipoComprobante,
    string Serie,
    long Correlativo,
    DateTime FechaHora,
    string Cajero,
    ClienteVenta? Cliente,
    IReadOnlyList<LineaTicket> Lineas,
    TotalesComprobante Totales,
    IReadOnlyList<PagoIngresado> Pagos,
    decimal Vuelto = 0)
{
    public string? Hash { get; init; }
    public string? TextoQr { get; init; }
    public bool EsReimpresion { get; init; }
    public string? Modifica { get; init; }
    public string? Motivo { get; init; }
    public DetraccionTicket? Detraccion { get; init; }
}

/// <summary>
/// Las partes de la impresión: el cuerpo se manda a la ticketera, el QR va aparte (como imagen) y
/// luego el pie.
/// </summary>
public sealed record TicketPartes(string Cuerpo, string? TextoQr, string Pie)
{
    /// <summary>El ticket completo como texto, cuerpo + QR + pie, para previsualizarlo en la pantalla.</summary>
    public string TextoCompleto => Cuerpo + (TextoQr == null ? "" : "[ QR ]" + System.Environment.NewLine) + Pie;
}

/// <summary>
/// Arma el ticket de texto del comprobante interno para ticketera (ESC/POS), con ancho de 80 mm (48
/// columnas) o 58 mm (32). La impresión de QR y el cortado van por comandos ESC/POS aparte.
/// </summary>
public static class GeneradorTicket
{
    public const int Columnas80mm = 48;
    public const int Columnas58mm = 32;

    /// <summary>
    /// The correlative is zero-padded to eight digits, so serie "B001" with 123 gives
    /// "B001-00000123". Larger numbers print in full and are not cut.
    /// </summary>
    public static string NumeroComprobante(string serie, long correlativo) => $"{serie}-{correlativo:D8}";

    /// <summary>
    /// El ticket todo junto, con el QR marcado en el texto. Para imprimirlo se usa <see cref="Partes"/>,
    /// que separa el cuerpo, el QR y el pie.
    /// </summary>
    public static string Generar(DatosTicket d, int columnas) => Partes(d, columnas).TextoCompleto;

    /// <summary>Arma el ticket y lo separa en cuerpo, QR y pie.</summary>
    public static TicketPartes Partes(DatosTicket d, int columnas)
    {
        // Only these two widths are accepted. The 80 mm detail layout is written for exactly 48
        // columns.
        if (columnas != Columnas58mm && columnas != Columnas80mm)
            throw new System.ArgumentOutOfRangeException(nameof(columnas), "Anchos soportados: 48 (80 mm) o 32 (58 mm).");

        var cultura = ConfiguracionRegional.Cultura;
        var sb = new StringBuilder();

        // --- Encabezado ---
        if (!string.IsNullOrWhiteSpace(d.Empresa.NombreComercial))
            Centrado(d.Empresa.NombreComercial.ToUpperInvariant());
        Centrado(d.Empresa.RazonSocial.ToUpperInvariant());
        Centrado("RUC " + d.Empresa.Ruc);
        if (!string.IsNullOrWhiteSpace(d.Empresa.Direccion)) Centrado(d.Empresa.Direccion);
        if (!string.IsNullOrWhiteSpace(d.Empresa.Telefono)) Centrado("Telf. " + d.Empresa.Telefono);

        // Bloque central. La nota de venta no es comprobante tributario: no declara IGV y lleva su
        // propia leyenda en el pie.
        var esNota = d.TipoComprobante == "NV";
        Linea();
        Centrado(TipoComprobante.Nombre(d.TipoComprobante).ToUpper(cultura));
        Centrado(NumeroComprobante(d.Serie, d.Correlativo));
        if (d.EsReimpresion) Centrado("*** REIMPRESIÓN ***");
        Linea();

        // Comprobante que corrige o anula (nota de crédito o de débito), con su motivo.
        if (d.Modifica is not null)
        {
            // The reason is printed only when a modified document is given. A Motivo without
            // Modifica is ignored.
            Izquierda("Documento que modifica: " + d.Modifica);
            if (!string.IsNullOrWhiteSpace(d.Motivo))
                foreach (var renglon in Partir("Motivo: " + d.Motivo, columnas))
                    Izquierda(renglon);
        }

        Izquierda("Fecha: " + d.FechaHora.ToString("dd/MM/yyyy HH:mm", cultura));
        Izquierda("Cajero: " + d.Cajero);
        if (d.Cliente is not null)
        {
            Izquierda(ValidadorDocumento.NombreTipo(d.Cliente.TipoDoc) + ": " + d.Cliente.NumDoc);
            foreach (var renglon in Partir("Cliente: " + d.Cliente.Nombre, columnas))
                Izquierda(renglon);
            if (!string.IsNullOrWhiteSpace(d.Cliente.Direccion))
                foreach (var renglon in Partir("Dir.: " + d.Cliente.Direccion, columnas))
                    Izquierda(renglon);
        }
        Linea();

        // --- Detalle ---
        if (columnas == Columnas80mm)
            Izquierda($"{"CANT",-6}{"DESCRIPCIÓN",-24}{"P.UNIT",8}{"IMPORTE",10}");
        foreach (var ln in d.Lineas)
        {
            // Whole quantities print without decimals ("3"). Fractional ones always show three
            // decimals ("1.250").
            var cant = ln.Cantidad.ToString(ln.Cantidad == decimal.Truncate(ln.Cantidad) ? "0" : "0.000", cultura);
            if (columnas == Columnas80mm)
            {
                var descrParts = Partir(ln.Descripcion, 24).ToList();
                // The four columns are 6 + 24 + 8 + 10 = 48, matching the 80 mm width exactly.
                // Only the first description piece goes on this row, and the rest are indented
                // under the description column.
                Izquierda($"{cant,-6}{descrParts[0],-24}{Num(ln.PrecioUnitario),8}{Num(ln.Importe),10}");
                foreach (var extra in descrParts.Skip(1))
                    Izquierda(new string(' ', 6) + extra);
            }
            else
            {
                foreach (var renglon in Partir(ln.Descripcion, columnas))
                    Izquierda(renglon);
                // On 58 mm there is no column header. The description takes its own rows, and
                // quantity × price and the amount share one row.
                Par("  " + cant + " x " + Num(ln.PrecioUnitario), Num(ln.Importe));
            }
        }
        Linea();

        // --- Totales ---
        var t = d.Totales;
        if (t.DescuentoConIgv > 0) Par("DESCUENTO S/", "-" + Num(t.DescuentoConIgv));
        // Taxable, exonerated and unaffected subtotals appear only when positive. IGV always
        // appears on non-nota documents, even when it is zero.
        if (!esNota)
        {
            // Nota de venta es informativa, no declara IGV: solo se imprime el total.
            if (t.SubtotalGravado > 0) Par("OP. GRAVADA S/", Num(t.SubtotalGravado));
            if (t.SubtotalExonerado > 0) Par("OP. EXONERADA S/", Num(t.SubtotalExonerado));
            if (t.SubtotalInafecto > 0) Par("OP. INAFECTA S/", Num(t.SubtotalInafecto));
            Par("IGV S/", Num(t.Igv));
        }
        // El ICBPER va aparte del IGV: tributo por bolsa (Ley N.° 30884), no por valor de venta.
        if (t.Icbper > 0) Par($"ICBPER ({t.CantidadBolsas} bolsa{(t.CantidadBolsas == 1 ? "" : "s")}) S/", Num(t.Icbper));
        Par("TOTAL S/", Num(t.Total));
        // The amount in words comes from the same Total printed on the line above, so the two
        // always agree.
        foreach (var renglon in Partir(ImporteEnLetras.Convertir(t.Total, "SOLES"), columnas))
            Izquierda(renglon);

        // Detracción: recuadro aparte, antes de los medios de pago, con el monto que queda por pagar
        // descontada la detracción.
        var det = d.Detraccion;
        if (det is not null)
        {
            Linea();
            foreach (var renglon in Partir("OPERACION SUJETA AL SPOT (DETRACCION)", columnas)) Izquierda(renglon);
            foreach (var renglon in Partir($"Bien/servicio ({det.Codigo}): {det.Nombre}", columnas)) Izquierda(renglon);
            Par("Base S/", Num(det.Base));
            Par($"Detraccion {det.Porcentaje:0.##}% S/", Num(det.Monto));
            foreach (var renglon in Partir("Medio de pago: " + det.MedioPago, columnas)) Izquierda(renglon);
            if (!string.IsNullOrWhiteSpace(det.Cuenta))
                foreach (var renglon in Partir("Cta. Banco de la Nacion: " + det.Cuenta, columnas)) Izquierda(renglon);
            // The total here is reduced by the detraction amount. It is not the same figure as
            // TOTAL above.
            Par("MONTO A PAGAR S/", Num(t.Total - det.Monto));
        }
        Linea();

        foreach (var p in d.Pagos)
            Par(NombreMedio(p.Medio), Num(p.Monto));
        if (d.Vuelto > 0) Par("VUELTO", Num(d.Vuelto));
        Linea();

        // El cuerpo termina aquí: lo que sigue va aparte, porque el QR no es texto sino un mapa de
        // puntos y la ticketera se lo imprime como imagen.
        var cuerpo = sb.ToString();
        // The body is captured before clearing. The local helpers keep appending to the same
        // builder, so everything after this point forms the footer.
        sb.Clear();

        // --- Pie ---
        // La nota de venta no declara IGV: lleva su propia leyenda y no trae el resumen ni el QR
        // (no es comprobante ante SUNAT).
        if (esNota)
        {
            Centrado("NOTA DE VENTA");
            Centrado("NO ES COMPROBANTE DE PAGO.");
            Centrado("Solicite su boleta o factura.");
        }
        else
        {
            if (!string.IsNullOrWhiteSpace(d.Hash))
                foreach (var renglon in Partir("Resumen: " + d.Hash, columnas))
                    Izquierda(renglon);
            Centrado("Representación impresa de la " + TipoComprobante.Nombre(d.TipoComprobante).ToLower(cultura) + ".");
            Centrado("Consulte su validez en www.sunat.gob.pe");
        }
        if (!string.IsNullOrWhiteSpace(d.Empresa.Mensaje)) Centrado(d.Empresa.Mensaje);

        // A nota de venta never carries a QR, even if TextoQr is set. The preview then prints no
        // "[ QR ]" marker for it.
        return new TicketPartes(cuerpo, esNota ? null : d.TextoQr, sb.ToString());

        void Izquierda(string s = "") => sb.AppendLine(s);
        void Centrado(string s)
        {
            foreach (var t in Partir(s, columnas))
                Izquierda(t.PadLeft((columnas + t.Length) / 2).PadRight(columnas));
        }
        void Linea() => Izquierda(new string('-', columnas));
        void Par(string izq, string der)
        {
            // A label and an amount share a row only if at least one space separates them. With 32
            // columns, "TOTAL S/" (8) and "1,234.50" (8) fit, and the amount is padded to 24 so it
            // ends at column 32. Otherwise the label wraps and the amount goes alone,
            // right-aligned, on the next row.
            if (izq.Length + der.Length + 1 <= columnas) { Izquierda(izq + der.PadLeft(columnas - izq.Length)); return; }
            foreach (var s in Partir(izq, columnas)) Izquierda(s);
            Izquierda(der.PadLeft(columnas));
        }
        // Amounts always use two decimals and the regional group separator, for example 1234.5
        // gives "1,234.50" when that culture groups with commas.
        string Num(decimal v) => v.ToString("#,##0.00", cultura);
    }

    /// <summary>
    /// Unknown payment codes are upper-cased as they are, so a new method still prints without a
    /// change here.
    /// </summary>
    public static string NombreMedio(string medio) => medio switch
    {
        "efectivo" => "EFECTIVO",
        "yape" => "YAPE",
        "plin" => "PLIN",
        "tarjeta" => "TARJETA",
        "transferencia" => "TRANSFERENCIA",
        "credito" => "CRÉDITO",
        _ => medio.ToUpper(CultureInfo.InvariantCulture),
    };

    /// <summary>Parte un texto en líneas del ancho dado, comenzando por palabras y cortando las que no caben.</summary>
    public static IEnumerable<string> Partir(string texto, int ancho)
    {
        string renglon = "";
        foreach (var palabra in texto.Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
        {
            var pieza = palabra;
            // A word longer than the width is cut into width-sized chunks. Any pending line is
            // emitted first, so a chunk never shares a line with earlier words.
            while (pieza.Length > ancho)
            {
                if (renglon.Length > 0) { yield return renglon; renglon = ""; }
                yield return pieza[..ancho];
                pieza = pieza[ancho..];
            }
            // Joining needs one separating space. The word goes to a new line when current length
            // + 1 + word length would exceed the width.
            if (renglon.Length > 0 && renglon.Length + 1 + pieza.Length > ancho) { yield return renglon; renglon = ""; }
            renglon += (renglon.Length > 0 ? " " : "") + pieza;
        }
        // Empty text yields one empty line, so a blank value still takes a row. Text made only of
        // spaces yields nothing, because every split entry is removed.
        if (renglon.Length > 0 || texto.Length == 0) yield return renglon;
    }
}
