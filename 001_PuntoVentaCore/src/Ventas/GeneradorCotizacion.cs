using System.Text;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Texto;

namespace PuntoVenta.Core.Ventas;

/// <summary>Datos para imprimir una cotización en ticket de 80 o 58 mm.</summary>
/// <param name="Empresa">Razón social, RUC, dirección y teléfono del emisor.</param>
/// <param name="Tipo">Código de <see cref="TipoCotizacion"/>.</param>
/// <param name="Numero">Ej. <c>0001-00000001</c>.</param>
/// <param name="Fecha">Fecha y hora en Lima.</param>
/// <param name="Vendedor">Vendedor que atendió; vacío si no se muestra.</param>
/// <param name="Cliente">Cliente de la cotización; puede ser <see langword="null"/> (consumidor final).</param>
/// <param name="Lineas">Ítems ya calculados: cantidad, precio e importe con IGV.</param>
/// <param name="Total">Total con IGV.</param>
/// <param name="ValidaHasta">Fin de vigencia; <see langword="null"/> si el documento no la tiene.</param>
/// <param name="FechaEntrega">Entrega comprometida; <see langword="null"/> si no la hay.</param>
/// <param name="Nota">Observación visible en el documento; vacía si no la hay.</param>
public sealed record DatosCotizacionTicket(
    DatosEmpresa Empresa,
    string Tipo,
    string Numero,
    DateTime Fecha,
    string Vendedor,
    ClienteVenta? Cliente,
    IReadOnlyList<LineaTicket> Lineas,
    decimal Total,
    DateOnly? ValidaHasta,
    DateTime? FechaEntrega,
    string Nota);

/// <summary>
/// Genera el ticket de una cotización. No es comprobante de pago: el pie lo advierte.
/// </summary>
public static class GeneradorCotizacion
{
    public static TicketPartes Partes(DatosCotizacionTicket d, int columnas)
    {
        if (columnas is not (GeneradorTicket.Columnas58mm or GeneradorTicket.Columnas80mm)) throw new ArgumentOutOfRangeException(nameof(columnas), "Anchos soportados: 48 (80 mm) o 32 (58 mm).");
        var c = ConfiguracionRegional.Cultura;
        var t = new StringBuilder();

        void linea(string s = "") => t.AppendLine(s);
        void centrado(string s)
        {
            foreach (var l in GeneradorTicket.Partir(s, columnas)) linea(l.PadLeft((columnas + l.Length) / 2).PadRight(columnas));
        }
        void guiones() => linea(new string('-', columnas));
        void par(string izq, string der)
        {
            // The value is right-aligned on the same line only if at least one space separates it
            // from the label. Otherwise it drops to its own line, right-aligned to the full width.
            linea(izq.Length + der.Length + 1 <= columnas ? izq + der.PadLeft(columnas - izq.Length) : izq + Environment.NewLine + der.PadLeft(columnas));
        }
        void envuelto(string s)
        {
            foreach (var l in GeneradorTicket.Partir(s, columnas)) linea(l);
        }
        string moneda(decimal v) => v.ToString("#,##0.00", c);

        // Cabecera: datos del emisor.
        if (!string.IsNullOrWhiteSpace(d.Empresa.NombreComercial)) centrado(d.Empresa.NombreComercial!.ToUpperInvariant());
        centrado(d.Empresa.RazonSocial.ToUpperInvariant());
        centrado("RUC " + d.Empresa.Ruc);
        if (!string.IsNullOrWhiteSpace(d.Empresa.Direccion)) centrado(d.Empresa.Direccion!);
        if (!string.IsNullOrWhiteSpace(d.Empresa.Telefono)) centrado("Telf. " + d.Empresa.Telefono);
        guiones();
        // Only the type's name is printed, upper-cased with the regional culture, so accented
        // letters are converted by that culture's rules.
        centrado(TipoCotizacion.Nombre(d.Tipo).ToUpper(c));
        centrado(d.Numero);
        guiones();
        // The date is printed as received. The record says it is already Lima time, so no
        // conversion happens here.
        linea("Fecha: " + d.Fecha.ToString("dd/MM/yyyy HH:mm", c));
        if (!string.IsNullOrWhiteSpace(d.Vendedor)) linea("Atendió: " + d.Vendedor);
        if (d.Cliente is { } cl)
        {
            // Type "0" is skipped along with a blank number, so the document line appears only
            // when the customer has a real identity document.
            if (!string.IsNullOrWhiteSpace(cl.NumDoc) && cl.TipoDoc != "0")
                linea($"{ValidadorDocumento.NombreTipo(cl.TipoDoc)}: {cl.NumDoc}");
            envuelto("Cliente: " + cl.Nombre);
            if (!string.IsNullOrWhiteSpace(cl.Telefono)) linea("Celular: " + cl.Telefono);
        }
        if (d.FechaEntrega is { } entrega)
            linea("ENTREGA: " + entrega.ToString("dddd dd/MM/yyyy HH:mm", c).ToUpper(c));

        guiones();
        // The header widths 6+24+8+10 add up to exactly 48. Any amount wider than its 8 or 10
        // characters pushes the row past the paper width.
        if (columnas == GeneradorTicket.Columnas80mm) linea($"{"CANT",-6}{"DESCRIPCIÓN",-24}{"P.UNIT",8}{"IMPORTE",10}");
        foreach (var l in d.Lineas)
        {
            // Fractional quantities here always show three decimals (1.500), unlike the precuenta
            // format, which drops trailing zeros.
            var cant = l.Cantidad.ToString(l.Cantidad == decimal.Truncate(l.Cantidad) ? "0" : "0.000", c);
            if (columnas == GeneradorTicket.Columnas80mm)
            {
                var desc = GeneradorTicket.Partir(l.Descripcion, 24).ToList();
                linea($"{cant,-6}{desc[0],-24}{moneda(l.PrecioUnitario),8}{moneda(l.Importe),10}");
                // Description continuations are indented 6 so they line up under the DESCRIPCIÓN
                // column.
                foreach (var extra in desc.Skip(1)) linea(new string(' ', 6) + extra);
            }
            else
            {
                // 32 columnas: descripción a todo el ancho y debajo cantidad × precio → importe.
                envuelto(l.Descripcion);
                // At 32 columns there is no room for four columns, so each item takes two lines:
                // the wrapped description, then quantity × price with the amount on the right.
                par("  " + cant + " x " + moneda(l.PrecioUnitario), moneda(l.Importe));
            }
        }

        guiones();
        par("TOTAL S/", moneda(d.Total));
        // The total is also printed in words, wrapped because it usually exceeds one line.
        envuelto(ImporteEnLetras.Convertir(d.Total, "SOLES"));
        guiones();
        if (!string.IsNullOrWhiteSpace(d.Nota))
        {
            envuelto("Nota: " + d.Nota);
            guiones();
        }

        // Pie: vigencia y advertencias, aparte del cuerpo.
        var cuerpo = t.ToString();
        // Validity and warnings are returned as the footer, separate from the body.
        t.Clear();
        if (d.ValidaHasta is { } v) centrado("Precios válidos hasta el " + v.ToString("dd/MM/yyyy", c));
        centrado("Precios incluyen IGV.");
        centrado("DOCUMENTO NO VÁLIDO COMO COMPROBANTE DE PAGO.");

        return new TicketPartes(cuerpo, null, t.ToString());
    }
}
