/*
 * Builds an A4 PDF version of a sale receipt from a DatosTicket and returns the saved document as
 * bytes. Generar's local functions share mutable state: the current page's graphics object, the
 * vertical cursor y, the list of pages and the cached logo. Each new page gets a header, and item
 * rows flow down the pages with page breaks. A closing block follows with totals on the right,
 * wording, payments and any detraction on the left, then the QR and legal footer. A second pass
 * stamps "Página X de Y" once the page count is known.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Tributos;
using PuntoVenta.Core.Ventas;

namespace PuntoVenta.Hardware;

/// <summary>Arma un comprobante en PDF, con el mismo contenido del ticket.</summary>
public static class ComprobanteA4Pdf
{
    private static readonly PdfSharp.Drawing.XColor Marca = PdfSharp.Drawing.XColor.FromArgb(21, 92, 122);
    private static readonly PdfSharp.Drawing.XColor Suave = PdfSharp.Drawing.XColor.FromArgb(236, 240, 244);

    public static byte[] Generar(DatosTicket d)
    {
        FuentesWindows.Asegurar();
        var c = ConfiguracionRegional.Cultura;
        // A4 is 210 × 297 mm, about 595.3 × 841.9 pt, so util is about 523.3 pt between the 36 pt
        // side margins.
        double ancho = XUnit.FromMillimeter(210).Point;
        double alto = XUnit.FromMillimeter(297).Point;
        double util = ancho - 72;   // márgenes de 36 pt a los lados

        XFont fTitulo = new("Arial", 13, XFontStyleEx.Bold);
        XFont fNegrita = new("Arial", 9, XFontStyleEx.Bold);
        XFont fNormal = new("Arial", 9);
        XFont fChico = new("Arial", 7.5);
        XFont fGrande = new("Arial", 12, XFontStyleEx.Bold);

        // For a nota de venta the tax breakdown, QR and validity legend are left out.
        bool nota = d.TipoComprobante == "NV";

        using PdfDocument pdf = new();
        pdf.Info.Title = TipoComprobante.Nombre(d.TipoComprobante) + " " + GeneradorTicket.NumeroComprobante(d.Serie, d.Correlativo);

        var paginas = new List<PdfPage>();
        XGraphics? g = null;
        double y = 0;
        // The logo stream must stay open while the image is in use, so both are disposed only
        // after pdf.Save.
        XImage? logo = null;        // El logo no cambia entre páginas: se carga una sola vez
        MemoryStream? datosLogo = null;

        // Disposes the previous page's graphics before opening the next, resets the cursor to the
        // 36 pt top margin and redraws the header; only the first page gets the client data box.
        void Nueva(bool primera)
        {
            g?.Dispose();
            var page = pdf.AddPage();
            page.Width = XUnit.FromPoint(ancho);
            page.Height = XUnit.FromPoint(alto);
            paginas.Add(page);
            g = XGraphics.FromPdfPage(page);
            y = 36;
            EscribirCabecera(g, d, primera);
        }

        (string Titulo, double Ancho, bool Derecha)[] columnas =
        [
            ("CANT.", 52, true), ("UND.", 40, false),
            ("DESCRIPCIÓN", util - 52 - 40 - 80 - 85, false),
            ("P. UNIT.", 80, true), ("IMPORTE", 85, true)
        ];

        // Draws a filled 18 pt bar with the column titles, padded 5 pt on each side, and leaves a
        // 2 pt gap below it. Because of the column widths, the description column gets util − 257,
        // about 266 pt.
        void CabeceraTabla()
        {
            g!.DrawRectangle(new XSolidBrush(Marca), 36, y, util, 18);
            double x = 36;
            foreach (var (texto, ancho_c, derecha) in columnas)
            {
                XRect r = new(x + 5, y + 4, ancho_c - 10, 12);
                g.DrawString(texto, fNegrita, XBrushes.White, r,
                    derecha ? XStringFormats.TopRight : XStringFormats.TopLeft);
                x += ancho_c;
            }
            y += 20;
        }

        Nueva(primera: true);
        CabeceraTabla();

        // Rows stop 76 pt above the bottom edge, about 765.9 pt, so the page number line stays
        // clear.
        double hasta = alto - 36 - 40;   // deja sitio al "Página X de Y"
        bool alterna = false;
        foreach (var linea in d.Lineas)
        {
            var descLineas = Partir(g!, linea.Descripcion, fNormal, columnas[2].Ancho - 10);
            // Row height is 11 pt per wrapped description line plus 4, with a minimum of 15; a
            // three-line description gives 37 pt.
            int alt = Math.Max(15, descLineas.Count * 11 + 4);
            // The fit test runs before drawing, so a row that would cross the limit moves whole to
            // a new page, which repeats the table header.
            if (y + alt > hasta) { Nueva(false); CabeceraTabla(); }

            // Zebra striping; the flag is not reset on a new page, so the alternation continues
            // across pages.
            if (alterna) g!.DrawRectangle(new XSolidBrush(Suave), 36, y, util, alt);
            alterna = !alterna;

            // Whole quantities print without decimals, so 2 shows as "2", while 1.250 shows as
            // "1.25" with the culture's separator.
            string cants = linea.Cantidad.ToString(linea.Cantidad == decimal.Truncate(linea.Cantidad) ? "#,##0" : "#,##0.###", c);
            double x = 36;
            g!.DrawString(cants, fNormal, XBrushes.Black, new XRect(x + 5, y + 3, columnas[0].Ancho - 10, 11), XStringFormats.TopRight);
            x += columnas[0].Ancho;
            g.DrawString(linea.UnidadMedida, fNormal, XBrushes.Black, new XRect(x + 5, y + 3, columnas[1].Ancho - 10, 11), XStringFormats.TopLeft);
            x += columnas[1].Ancho;
            for (int i = 0; i < descLineas.Count; i++)
                g.DrawString(descLineas[i], fNormal, XBrushes.Black, new XRect(x + 5, y + 3 + i * 11, columnas[2].Ancho - 10, 11), XStringFormats.TopLeft);
            x += columnas[2].Ancho;
            g.DrawString(Num(linea.PrecioUnitario), fNormal, XBrushes.Black, new XRect(x + 5, y + 3, columnas[3].Ancho - 10, 11), XStringFormats.TopRight);
            x += columnas[3].Ancho;
            g.DrawString(Num(linea.Importe), fNormal, XBrushes.Black, new XRect(x + 5, y + 3, columnas[4].Ancho - 10, 11), XStringFormats.TopRight);
            y += alt;
        }

        g!.DrawLine(new XPen(Marca, 1), 36, y + 2, 36 + util, y + 2);
        y += 10;

        // ----- totales (cuadro a la derecha) y, a la izquierda, el QR -----
        var t = d.Totales;
        // Rows of the totals box; Destacada rows are bold, shaded and taller.
        var filas = new List<(string Etq, string Val, bool Destacada)>();
        if (t.DescuentoConIgv > 0) filas.Add(("Descuento", "-" + Num(t.DescuentoConIgv), false));
        if (!nota)
        {
            if (t.SubtotalGravado > 0) filas.Add(("Op. gravada", Num(t.SubtotalGravado), false));
            if (t.SubtotalExonerado > 0) filas.Add(("Op. exonerada", Num(t.SubtotalExonerado), false));
            if (t.SubtotalInafecto > 0) filas.Add(("Op. inafecta", Num(t.SubtotalInafecto), false));
            filas.Add(("IGV", Num(t.Igv), false));
        }
        if (t.Icbper > 0) filas.Add(($"ICBPER ({t.CantidadBolsas} bolsa{(t.CantidadBolsas == 1 ? "" : "s")})", Num(t.Icbper), false));
        filas.Add(("IMPORTE TOTAL S/", Num(t.Total), true));
        DetraccionTicket? dt = d.Detraccion;
        // With a detraction, the amount the customer pays is the total minus the detraction
        // amount.
        if (dt is not null) filas.Add(("MONTO A PAGAR S/", Num(t.Total - dt.Monto), true));

        // AltoTotales estimates the whole closing block; if it doesn't fit above the bottom margin
        // it starts on a fresh page, keeping totals, QR and legends together.
        if (y + AltoTotales() > alto - 36) Nueva(false);
        // Taken after the possible page change so all closing content goes to the current page.
        XGraphics gt = g!;

        // The totals box is 210 pt wide and flush with the right margin, starting at about 349 pt.
        double tx = 36 + util - 210;
        double ty = y;
        foreach (var (etq, val, dest) in filas)
        {
            if (dest) gt.DrawRectangle(new XSolidBrush(Suave), tx, ty - 1, 210, 17);
            gt.DrawString(etq, dest ? fNegrita : fNormal, XBrushes.Black, new XRect(tx + 6, ty + 3, 120, 12), XStringFormats.TopLeft);
            gt.DrawString(val, dest ? fNegrita : fNormal, XBrushes.Black, new XRect(tx + 120, ty + 3, 84, 12), XStringFormats.TopRight);
            // These row heights must match the ones summed in AltoTotales.
            ty += dest ? 18 : 14;
        }

        // The left column takes the width not used by the totals box and a 16 pt gap, about 297
        // pt.
        double izq = 36, anch = util - 210 - 16;
        double yq = y;
        yq += Parrafo(gt,
            Core.Texto.ImporteEnLetras.Convertir(t.Total, "SOLES"),
            fNegrita, izq, yq, anch) + 4;

        if (d.Pagos.Count > 0)
        {
            string pagos = string.Join(" · ", d.Pagos.Select(Etiqueta))
                + (d.Vuelto > 0 ? " · VUELTO " + Num(d.Vuelto) : "");
            yq += Parrafo(gt, "Forma de pago: " + pagos, fNormal, izq, yq, anch) + 2;
        }
        if (!string.IsNullOrWhiteSpace(d.Cajero))
            yq += Parrafo(gt, "Atendido por: " + d.Cajero, fChico, izq, yq, anch) + 4;

        if (dt is not null)
        {
            // The border is drawn after the text because its height is only known once every line
            // has been wrapped.
            double yIni = yq + 2;
            double yd = yIni + 3;
            yd += Parrafo(gt, "OPERACIÓN SUJETA AL SPOT (DETRACCIÓN)", fNegrita, izq + 5, yd, anch - 10);
            yd += Parrafo(gt, "Bien/servicio (Cat. 54): " + dt.Codigo + " · " + dt.Nombre, fChico, izq + 5, yd, anch - 10);
            yd += Parrafo(gt, $"Porcentaje: {dt.Porcentaje:0.##} %    Monto de la detracción: {Num(dt.Monto)}", fChico, izq + 5, yd, anch - 10);
            yd += Parrafo(gt, "Medio de pago (Cat. 59): " + dt.MedioPago, fChico, izq + 5, yd, anch - 10);
            yd += Parrafo(gt, "Cta. Banco de la Nación: " + dt.Cuenta, fChico, izq + 5, yd, anch - 10);
            gt.DrawRectangle(new XPen(PdfSharp.Drawing.XColor.FromArgb(150, 150, 150), 0.6), izq, yIni, anch, yd - yIni + 3);
            yq = yd + 8;
        }

        // The QR and footer start 10 pt below whichever column, left text or totals box, ended
        // lower.
        double hastaY = Math.Max(yq, ty) + 10;

        // QR de validación (sólo en comprobantes, no en nota de venta)
        double anchoQr = 36;
        if (!nota && d.TextoQr is not null)
        {
            bool[][] m = GeneradorQr.Matriz(d.TextoQr);
            // The QR is always 90 pt square; a 29-module matrix gives modules of about 3.1 pt. The
            // extra 0.05 pt makes neighbouring squares overlap slightly so no seams appear.
            double lado = 90.0 / m.Length;
            for (int row = 0; row < m.Length; row++)
                for (int col = 0; col < m[row].Length; col++)
                    if (m[row][col]) gt.DrawRectangle(XBrushes.Black, 36 + col * lado, hastaY + row * lado, lado + .05, lado + .05);
            // When a QR is drawn, the footer text starts 100 pt from the margin: 90 for the code
            // plus a 10 pt gap.
            anchoQr = 36 + 100;
        }

        // Pie: leyendas legales
        double pieAn = util - (anchoQr - 36);
        double pieY = hastaY + 4;
        if (nota)
            pieY += Parrafo(gt, "NOTA DE VENTA — NO ES COMPROBANTE DE PAGO. Solicite su boleta o factura.", fNegrita, anchoQr, pieY, pieAn) + 2;
        else
        {
            pieY += Parrafo(gt, "Representación impresa de la " + TipoComprobante.Nombre(d.TipoComprobante).ToLower(c)
                + ". Consulte su validez en www.sunat.gob.pe", fNormal, anchoQr, pieY, pieAn) + 2;
            if (!string.IsNullOrWhiteSpace(d.Hash))
                pieY += Parrafo(gt, "Valor resumen: " + d.Hash, fChico, anchoQr, pieY, pieAn) + 2;
        }
        if (d.EsReimpresion) pieY += Parrafo(gt, "REIMPRESIÓN", fChico, anchoQr, pieY, pieAn) + 2;
        // The company message is the last item, so its height is not added to the cursor.
        if (!string.IsNullOrWhiteSpace(d.Empresa.Mensaje)) Parrafo(gt, d.Empresa.Mensaje, fNormal, anchoQr, pieY, pieAn);

        // The last page's graphics are released here so each page can be opened again for
        // numbering.
        g!.Dispose();

        // Pie de página "Página X de Y"
        for (int i = 0; i < paginas.Count; i++)
        {
            using XGraphics gp = XGraphics.FromPdfPage(paginas[i]);
            // Done in a second pass because the total page count is only known after all content
            // is laid out; the text sits 8 pt into the bottom margin.
            gp.DrawString($"Página {i + 1} de {paginas.Count}", fChico, XBrushes.Gray,
                new XRect(36, alto - 36 + 8, util, 10), XStringFormats.TopRight);
        }

        using MemoryStream ms = new();
        pdf.Save(ms, false);
        logo?.Dispose();
        datosLogo?.Dispose();
        return ms.ToArray();

        // Amounts always use two decimals with thousands grouping in the configured culture.
        string Num(decimal v) => v.ToString("#,##0.00", c);

        string Etiqueta(PagoIngresado p) => GeneradorTicket.NombreMedio(p.Medio) + " " + Num(p.Monto);

        // Alto que ocupan los totales, el texto de la izquierda, el QR y las leyendas.
        double AltoTotales()
        {
            // Measures with the current page's graphics and repeats the drawing code's texts,
            // fonts, widths and spacing step by step, so any change to the closing block must be
            // made in both places.
            XGraphics gm = g!;
            double w = util - 210 - 16;
            // Uses the same line step as Parrafo, 1.25 times the font size.
            double Alto(string s, XFont fa, double anchoT) => Partir(gm, s, fa, anchoT).Count * fa.Size * 1.25;
            double der = filas.Sum(r => r.Destacada ? 18 : 14);
            double izqAlto = Alto(Core.Texto.ImporteEnLetras.Convertir(t.Total, "SOLES"), fNegrita, w) + 4;
            if (d.Pagos.Count > 0)
                izqAlto += Alto("Forma de pago: " + string.Join(" · ", d.Pagos.Select(Etiqueta))
                    + (d.Vuelto > 0 ? " · VUELTO " + Num(d.Vuelto) : ""), fNormal, w) + 2;
            if (!string.IsNullOrWhiteSpace(d.Cajero)) izqAlto += Alto("Atendido por: " + d.Cajero, fChico, w) + 4;
            if (dt is not null)
                izqAlto += 2 + 3 + Alto("OPERACIÓN SUJETA AL SPOT (DETRACCIÓN)", fNegrita, w - 10)
                    + Alto("Bien/servicio (Cat. 54): " + dt.Codigo + " · " + dt.Nombre, fChico, w - 10)
                    + Alto($"Porcentaje: {dt.Porcentaje:0.##} %    Monto de la detracción: {Num(dt.Monto)}", fChico, w - 10)
                    + Alto("Medio de pago (Cat. 59): " + dt.MedioPago, fChico, w - 10)
                    + Alto("Cta. Banco de la Nación: " + dt.Cuenta, fChico, w - 10) + 8;
            bool conQr = !nota && d.TextoQr is not null;
            double pw = util - (conQr ? 100 : 0);
            double pie = 4;
            if (nota)
                pie += Alto("NOTA DE VENTA — NO ES COMPROBANTE DE PAGO. Solicite su boleta o factura.", fNegrita, pw) + 2;
            else
            {
                pie += Alto("Representación impresa de la " + TipoComprobante.Nombre(d.TipoComprobante).ToLower(c)
                    + ". Consulte su validez en www.sunat.gob.pe", fNormal, pw) + 2;
                if (!string.IsNullOrWhiteSpace(d.Hash)) pie += Alto("Valor resumen: " + d.Hash, fChico, pw) + 2;
            }
            if (d.EsReimpresion) pie += Alto("REIMPRESIÓN", fChico, pw) + 2;
            if (!string.IsNullOrWhiteSpace(d.Empresa.Mensaje)) pie += Alto(d.Empresa.Mensaje, fNormal, pw);
            // The taller of the two columns, plus the same 10 pt gap used for hastaY, plus the
            // taller of the 90 pt QR and the footer legends.
            return Math.Max(izqAlto, der) + 10 + Math.Max(conQr ? 90 : 0, pie);
        }

        // Cabecera: emisor + bloque del comprobante en el borde derecho.
        void EscribirCabecera(XGraphics g, DatosTicket d, bool completa)
        {
            // Caja "R.U.C. / Factura electrónica / E001-1234"
            double bx = 36 + util - 190;
            // Document box at the right edge: 190 × 78 pt with the RUC, a coloured band with the
            // document type, and the series and number.
            g.DrawRoundedRectangle(new XPen(Marca, 1.2), bx, y, 190, 78, 8, 8);
            Centrado(g, "R.U.C. " + d.Empresa.Ruc, fGrande, XBrushes.Black, bx, y + 8, 190);
            g.DrawRectangle(new XSolidBrush(Marca), bx + 1, y + 28, 188, 22);
            Centrado(g, TipoComprobante.Nombre(d.TipoComprobante).ToUpper(c), fNegrita, XBrushes.White, bx, y + 34, 190);
            Centrado(g, GeneradorTicket.NumeroComprobante(d.Serie, d.Correlativo), fGrande, XBrushes.Black, bx, y + 56, 190);

            // Emisor a la izquierda, con el logo
            double xt = 36;
            // The logo is drawn only when a path is given and the file exists.
            if (!string.IsNullOrWhiteSpace(d.Empresa.RutaLogo) && File.Exists(d.Empresa.RutaLogo))
            {
                try
                {
                    if (logo is null)
                    {
                        byte[] raw = File.ReadAllBytes(d.Empresa.RutaLogo);
                        // Read into memory once; the image is built from this stream, which is
                        // kept in the shared variable for later pages.
                        datosLogo = new MemoryStream(raw, 0, raw.Length, false, publiclyVisible: true);
                        logo = XImage.FromStream(datosLogo);
                    }
                    // Scales to fit an 80 × 70 pt area while keeping proportions; a 200 × 100 pt
                    // image gives k = min(0.4, 0.7) = 0.4, so it is drawn at 80 × 40.
                    double k = Math.Min(80.0 / logo.PointWidth, 70.0 / logo.PointHeight);
                    g.DrawImage(logo, 36, y, logo.PointWidth * k, logo.PointHeight * k);
                    xt = 36 + logo.PointWidth * k + 10;
                }
                catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException or NotSupportedException)
                {
                    // Because logo is cleared, the next page's header tries to load the file
                    // again.
                    logo = null;   // el logo es accesorio: si falla, el comprobante sale sin él
                }
            }

            // Company text fills the space between the logo, or the left margin, and the document
            // box, less 10 pt.
            double an = bx - xt - 10;
            double yt = y;
            if (!string.IsNullOrWhiteSpace(d.Empresa.NombreComercial))
            {
                Texto(g, d.Empresa.NombreComercial.ToUpper(c), fTitulo, xt, yt, an);
                yt += 16;
            }
            // Without a trade name, the legal name takes the title font; otherwise it goes in bold
            // below the trade name.
            yt += Parrafo(g, d.Empresa.RazonSocial.ToUpper(c), string.IsNullOrWhiteSpace(d.Empresa.NombreComercial) ? fTitulo : fNegrita, xt, yt, an);
            if (!string.IsNullOrWhiteSpace(d.Empresa.Direccion))
                yt += Parrafo(g, d.Empresa.Direccion, fNormal, xt, yt, an);

            // Teléfono y correo en una sola línea, si están informados
            string extra = string.Join(" · ", new[]
            {
                string.IsNullOrWhiteSpace(d.Empresa.Telefono) ? null : "Telf. " + d.Empresa.Telefono,
                string.IsNullOrWhiteSpace(d.Empresa.Email) ? null : d.Empresa.Email
            }.Where(s => s is not null));
            if (extra.Length > 0) yt += Parrafo(g, extra, fNormal, xt, yt, an);

            // The cursor moves below whichever is lower: the 78 pt box plus 8, or the company text
            // plus 8.
            y = Math.Max(y + 86, yt + 8);

            // Continuation pages carry only the company header, followed by a 4 pt gap.
            if (!completa) { y += 4; return; }

            // Datos del cliente y del comprobante
            var datos = new List<(string, string)>();
            // Without a client, the sale is shown as addressed to "CLIENTES VARIOS".
            if (d.Cliente is { } cli)
            {
                datos.Add(("Señor(es):", cli.Nombre));
                datos.Add((ValidadorDocumento.NombreTipo(cli.TipoDoc) + ":", cli.NumDoc));
                if (!string.IsNullOrWhiteSpace(cli.Direccion)) datos.Add(("Dirección:", cli.Direccion));
            }
            else
                datos.Add(("Señor(es):", "CLIENTES VARIOS"));
            datos.Add(("Fecha de emisión:", d.FechaHora.ToString("dd/MM/yyyy HH:mm", c)));
            datos.Add(("Moneda:", "SOLES"));
            if (d.Modifica is not null) datos.Add(("Documento que modifica:", d.Modifica));
            if (!string.IsNullOrWhiteSpace(d.Motivo)) datos.Add(("Motivo:", d.Motivo!));

            // 13 pt per data row plus 12 pt padding; five rows give a 77 pt box.
            int alturaCuadro = datos.Count * 13 + 12;
            g.DrawRoundedRectangle(new XPen(PdfSharp.Drawing.XColor.FromArgb(220, 227, 234), 0.8),
                new XSolidBrush(PdfSharp.Drawing.XColor.FromArgb(250, 251, 252)), 36, y, util, alturaCuadro, 6, 6);
            double dy = y + 7;
            foreach (var (etq, val) in datos)
            {
                // Drawing at a point places the text on its baseline, hence the +9, while the
                // value uses a top-aligned rectangle.
                g.DrawString(etq, fNegrita, XBrushes.Black, 46, dy + 9);
                Texto(g, val, fNormal, 166, dy, util - 140);
                dy += 13;
            }
            y += alturaCuadro + 12;
        }
    }

    /// <summary>Centra un texto en horizontal.</summary>
    private static void Centrado(XGraphics g, string texto, XFont fuente, XBrush brocha, double x, double y, double ancho)
    {
        // The rectangle height is the font height plus 2 pt, with the text aligned top-centre.
        g.DrawString(texto, fuente, brocha, new XRect(x, y, ancho, fuente.Height + 2), XStringFormats.TopCenter);
    }

    /// <summary>Escribe una línea recortando si no cabe.</summary>
    private static void Texto(XGraphics g, string texto, XFont f, double x, double y, double ancho)
    {
        // Single line only: text that doesn't fit is cut short with an ellipsis instead of
        // wrapping.
        g.DrawString(Recortar(g, texto, f, ancho), f, XBrushes.Black, new XRect(x, y, ancho, f.Height + 2), XStringFormats.TopLeft);
    }

    /// <summary>Escribe un texto con varias líneas y devuelve el alto que ocupó.</summary>
    private static double Parrafo(XGraphics g, string texto, XFont f, double x, double y, double ancho)
    {
        var lineas = Partir(g, texto, f, ancho);
        // Line step is 1.25 times the font size, so 9 pt text advances 11.25 pt per line.
        double paso = f.Size * 1.25;
        for (int i = 0; i < lineas.Count; i++)
            g.DrawString(lineas[i], f, XBrushes.Black, new XRect(x, y + i * paso, ancho, paso), XStringFormats.TopLeft);
        // Returns the height used so the caller can advance its own cursor.
        return lineas.Count * paso;
    }

    /// <summary>Parte un texto en líneas que quepan en un ancho dado.</summary>
    private static List<string> Partir(XGraphics g, string texto, XFont f, double ancho)
    {
        List<string> resultado = [];
        string actual = "";
        // Splits only on spaces, and repeated spaces are dropped, so words are rejoined with
        // single spaces.
        foreach (string p in texto.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string probar = actual.Length == 0 ? p : actual + " " + p;
            if (g.MeasureString(probar, f).Width <= ancho) { actual = probar; continue; }
            if (actual.Length > 0) resultado.Add(actual);
            // A single word wider than the width is truncated with an ellipsis instead of being
            // broken across lines.
            actual = g.MeasureString(p, f).Width <= ancho ? p : Recortar(g, p, f, ancho);
        }
        if (actual.Length > 0) resultado.Add(actual);
        // Empty or blank text yields one empty line, so callers still reserve one line of height.
        return resultado.Count == 0 ? [""] : resultado;
    }

    /// <summary>Recorta un texto hasta que quepa, añadiendo puntos suspensivos.</summary>
    private static string Recortar(XGraphics g, string t, XFont f, double ancho)
    {
        if (g.MeasureString(t, f).Width <= ancho) return t;
        while (t.Length > 1 && g.MeasureString(t + "…", f).Width > ancho) t = t[..^1];
        return t + "…";
    }
}
