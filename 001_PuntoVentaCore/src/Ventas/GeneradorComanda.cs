/*
 * Builds plain-text kitchen, cancellation and pre-bill tickets for an order, each returned as a
 * TicketPartes. Each builder first gets a shared StringBuilder and its writing delegates from
 * Lienzo, writes its lines in order, and returns the accumulated text. The pre-bill also splits
 * the buffer into a body and a footer. Lienzo checks the columnas width before anything is
 * written.
 */
using System.Text;

namespace PuntoVenta.Core.Ventas;

using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;

/// <summary>
/// Genera los tickets de comanda (cocina), anulación y precuenta a partir de una <see cref="Comanda"/>.
/// Son tickets no fiscales.
/// </summary>
public static class GeneradorComanda
{
    /// <summary>Una ronda de la comanda en lo que ve cocina: lugar, detalles y notas.</summary>
    public static TicketPartes Cocina(Comanda c, IReadOnlyList<ComandaDetalle> lineas, int ronda, string mozo, int columnas)
    {
        // The tuple is unpacked by position, so izq receives the plain append without wrapping,
        // der receives the wrapping append, and linea receives the dash separator.
        var (t, izq, cen, der, linea) = Lienzo(columnas);
        cen("COMANDA COCINA");
        cen(c.Lugar.ToUpperInvariant() + " · " + c.NumeroTexto);
        linea();
        der($"Ronda {ronda} · {ConfiguracionRegional.AhoraLima().ToString("dd/MM HH:mm", ConfiguracionRegional.Cultura)} · Mozo: {mozo}");
        if (c.MesaId != null) izq($"Personas: {c.Personas}");
        linea();
        foreach (var d in lineas)
        {
            // The quantity is left-aligned in a 5-character field, so "2" becomes "2    ". Wrapped
            // description lines and notes are indented by that width so they line up under the
            // first description line.
            var cant = $"{Cantidad(d.Cantidad),-5}";
            var partes = GeneradorTicket.Partir(d.Descripcion, columnas - cant.Length).ToList();
            izq(cant + partes[0]);
            foreach (var extra in partes.Skip(1)) izq(new string(' ', cant.Length) + extra);
            // Notes are trimmed, uppercased and prefixed with "* ", then wrapped to the same width
            // as the description.
            if (!string.IsNullOrWhiteSpace(d.Nota))
                foreach (var n in GeneradorTicket.Partir("* " + d.Nota!.Trim().ToUpperInvariant(), columnas - cant.Length))
                    izq(new string(' ', cant.Length) + n);
        }
        linea();
        if (!string.IsNullOrWhiteSpace(c.Observacion)) der("Obs.: " + c.Observacion);
        return new TicketPartes(t.ToString(), null, "");
    }

    /// <summary>"ANULAR pollo" para cocina: ya se preparó y hay que frenar.</summary>
    public static TicketPartes Anulacion(Comanda c, ComandaDetalle d, int columnas)
    {
        var (t, _, cen, der, linea) = Lienzo(columnas);
        cen("*** ANULAR ***");
        cen(c.Lugar.ToUpperInvariant() + " · " + c.NumeroTexto);
        linea();
        der(Cantidad(d.Cantidad) + " " + d.Descripcion);
        if (!string.IsNullOrWhiteSpace(d.MotivoAnulacion)) der("Motivo: " + d.MotivoAnulacion);
        linea();
        return new TicketPartes(t.ToString(), null, "");
    }

    /// <summary>
    /// Precuenta para el cliente: detalle agrupado por producto con total.
    /// No es comprobante: el pie lo advierte explícitamente.
    /// </summary>
    public static TicketPartes Precuenta(Comanda c, DatosEmpresa empresa, string mozo, int columnas)
    {
        var (t, izq, cen, der, linea) = Lienzo(columnas);
        if (!string.IsNullOrWhiteSpace(empresa.NombreComercial)) cen(empresa.NombreComercial!.ToUpperInvariant());
        cen(empresa.RazonSocial.ToUpperInvariant());
        linea();
        cen("PRECUENTA");
        cen(c.Lugar.ToUpperInvariant() + " · " + c.NumeroTexto);
        der(ConfiguracionRegional.AhoraLima().ToString("dd/MM/yyyy HH:mm", ConfiguracionRegional.Cultura)
            + " · Mozo: " + mozo);
        linea();
        const int anchoImporte = 10;
        // Lines in state "anulado" are dropped. Lines with the same product, description and unit
        // price merge into one row with summed quantity and amount, while the same product at
        // another price stays a separate row.
        foreach (var g in c.Detalles.Where(d => d.Estado != "anulado").GroupBy(d => (d.ProductoId, d.Descripcion, d.PrecioUnitario)))
        {
            var cant = g.Sum(d => d.Cantidad);
            var importe = g.Sum(d => d.Importe);
            // The text wraps to columnas - 11 and is padded to columnas - 10, which leaves at
            // least one space before the 10-character right-aligned amount. With 48 columns, that
            // allows up to 37 characters of text.
            var partes = GeneradorTicket.Partir(Cantidad(cant) + " " + g.Key.Descripcion, columnas - anchoImporte - 1).ToList();
            izq(partes[0].PadRight(columnas - anchoImporte) + importe.ToString("#,##0.00", ConfiguracionRegional.Cultura).PadLeft(anchoImporte));
            foreach (var extra in partes.Skip(1)) izq("  " + extra);
        }
        linea();
        // The TOTAL line reserves 14 characters for "S/ " plus the formatted amount.
        izq("TOTAL".PadRight(columnas - 14) + ("S/ " + c.Total.ToString("#,##0.00", ConfiguracionRegional.Cultura)).PadLeft(14));
        if (c.Personas > 1)
            izq($"Entre {c.Personas}: S/ {Math.Round(c.Total / c.Personas, 2).ToString("#,##0.00", ConfiguracionRegional.Cultura)} c/u");
        linea();
        // The body is captured and the buffer cleared, so the two notice lines become the separate
        // third part.
        var cuerpo = t.ToString();
        t.Clear();
        cen("Documento sin valor tributario.");
        cen("Solicite su boleta o factura al pagar.");
        return new TicketPartes(cuerpo, null, t.ToString());
    }

    /// <summary>
    /// Whole quantities print without decimals and others with up to three: 2 → "2", 1.5 → "1.5",
    /// 0.3333 → "0.333".
    /// </summary>
    private static string Cantidad(decimal v) => v.ToString(v == decimal.Truncate(v) ? "0" : "0.###", ConfiguracionRegional.Cultura);

    private static (StringBuilder t, Action<string> izq, Action<string> cen, Action<string> der, Action linea) Lienzo(int columnas)
    {
        // Only the two supported widths pass, and any other value throws before the buffer exists.
        if (columnas is not (GeneradorTicket.Columnas58mm or GeneradorTicket.Columnas80mm)) throw new ArgumentOutOfRangeException(nameof(columnas), "Anchos soportados: 48 (80 mm) o 32 (58 mm).");
        var t = new StringBuilder();
        void linea(string s) => t.AppendLine(s);
        void cen(string s)
        {
            // Each wrapped piece is padded left to (columnas + length) / 2 and then right to full
            // width. With 32 columns and "PRECUENTA" (9), that is 20, so there are 11 leading
            // spaces.
            foreach (var l in GeneradorTicket.Partir(s, columnas)) linea(l.PadLeft((columnas + l.Length) / 2).PadRight(columnas));
        }
        void der(string s)
        {
            // This wraps to the width without padding, so the text stays left-aligned.
            foreach (var l in GeneradorTicket.Partir(s, columnas)) linea(l);
        }
        void guiones() => linea(new string('-', columnas));
        return (t, linea, cen, der, guiones);
    }
}
