/*
 * Builds the text of a thermal-printer ticket for a remission guide, split into a body and a
 * footer, with the guide's query URL returned between them as the QR text. Four local helpers
 * append to one StringBuilder and wrap lines with GeneradorTicket.Partir at the chosen width.
 * After the body is captured, the builder is cleared and reused for the footer. EsTransportista
 * selects the sender or carrier variant, which changes the title, the party blocks and the
 * transport section.
 */
using System.Text;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;

namespace PuntoVenta.Core.Ventas;

/// <summary>
/// Ticket térmico de la guía de remisión.
/// </summary>
public static class GeneradorGuiaTicket
{
    public static TicketPartes Partes(GuiaRemision g, DatosEmpresa empresa, string motivo,
        string? comprobante, int columnas)
    {
        if (columnas is not (GeneradorTicket.Columnas80mm or GeneradorTicket.Columnas58mm))
            throw new ArgumentOutOfRangeException(nameof(columnas),
                "Anchos soportados: 48 (80 mm) o 32 (58 mm).");
        var c = ConfiguracionRegional.Cultura;
        var t = new StringBuilder();
        void Línea(string s = "")
        {
            t.AppendLine(s);
        }
        void Centrada(string s)
        {
            foreach (var p in GeneradorTicket.Partir(s, columnas))
                Línea(p.PadLeft((columnas + p.Length) / 2).PadRight(columnas));
        }
        void Corridas(string s)
        {
            foreach (var p in GeneradorTicket.Partir(s, columnas)) Línea(p);
        }
        void Guiones()
        {
            Línea(new string('-', columnas));
        }

        if (!string.IsNullOrWhiteSpace(empresa.NombreComercial))
            Centrada(empresa.NombreComercial.ToUpperInvariant());
        Centrada(empresa.RazonSocial.ToUpperInvariant());
        Centrada("RUC " + empresa.Ruc);
        if (!string.IsNullOrWhiteSpace(empresa.Direccion)) Centrada(empresa.Direccion);
        Guiones();

        Centrada("GUÍA DE REMISIÓN ELECTRÓNICA");
        Centrada(g.EsTransportista ? "TRANSPORTISTA" : "REMITENTE");
        Centrada(g.NumeroTexto);
        if (g.EsTransportista && !string.IsNullOrWhiteSpace(empresa.RegistroMtc))
            Centrada("Registro MTC: " + empresa.RegistroMtc);
        Guiones();

        Corridas("Emisión: " + g.FechaEmision.ToString("dd/MM/yyyy HH:mm", c));
        Corridas("Inicio de traslado: " + g.FechaInicioTraslado.ToString("dd/MM/yyyy", c));
        if (!g.EsTransportista)
            Corridas("Motivo: " + motivo + (string.IsNullOrWhiteSpace(g.DescripcionMotivo)
                ? "" : " - " + g.DescripcionMotivo));
        if (comprobante != null) Corridas("Comprobante: " + comprobante);
        Guiones();

        if (g.EsTransportista)
        {
            Línea("REMITENTE");
            // A null sender document type falls back to code "6" before its name is looked up; the
            // driver's type uses the same kind of fallback with "1".
            Línea($"{ValidadorDocumento.NombreTipo(g.RemitenteTipoDoc ?? "6")}: " +
                  g.RemitenteNumDoc);
            Corridas(g.RemitenteNombre ?? "");
            Guiones();
        }
        Línea("DESTINATARIO");
        Línea($"{ValidadorDocumento.NombreTipo(g.DestinatarioTipoDoc)}: {g.DestinatarioNumDoc}");
        Corridas(g.DestinatarioNombre);
        Guiones();
        Corridas($"PARTIDA ({g.PartidaUbigeo}): {g.PartidaDireccion}");
        Corridas($"LLEGADA ({g.LlegadaUbigeo}): {g.LlegadaDireccion}");
        Guiones();

        if (g.EsTransportista)
        {
            Línea("VEHÍCULO Y CONDUCTOR");
            Línea($"Placa: {g.Placa}{(g.PlacaSecundaria == null ? "" : " / " + g.PlacaSecundaria)}");
            if (!string.IsNullOrWhiteSpace(g.Tuc)) Corridas("TUC / Cert. habilitación: " + g.Tuc);
            Corridas($"Conductor: {g.ConductorNombres} {g.ConductorApellidos}");
            Corridas($"{ValidadorDocumento.NombreTipo(g.ConductorTipoDoc ?? "1")}: " +
                     g.ConductorNumDoc);
            Corridas($"Licencia: {g.ConductorLicencia}");
            // The payer defaults to "Remitente", and the payer's name and number are added only
            // when PagadorNumDoc is set.
            Corridas("Flete a cargo de: " + (g.PagadorFlete ?? "Remitente") +
                     (g.PagadorNumDoc == null ? "" : $" {g.PagadorNombre} ({g.PagadorNumDoc})"));
        }
        else if (g.Modalidad == "01")
        {
            // Only Modalidad "01" selects this block; any other value falls through to the
            // private-transport branch.
            Línea("TRANSPORTE PÚBLICO");
            if (g.TransportistaRuc != null)
            {
                Línea("RUC: " + g.TransportistaRuc);
                Corridas(g.TransportistaRazonSocial ?? "");
            }
            if (!string.IsNullOrWhiteSpace(g.TransportistaRegistroMtc))
                Corridas("Registro MTC: " + g.TransportistaRegistroMtc);
        }
        else
        {
            Línea("TRANSPORTE PRIVADO");
            // For an M1 or L vehicle, neither the plate nor the driver is printed.
            if (g.VehiculoM1oL)
                Corridas("Vehículo categoría M1 o L (auto o moto)");
            else
            {
                Línea("Placa: " + g.Placa);
                Corridas($"Conductor: {g.ConductorNombres} {g.ConductorApellidos}");
                Corridas($"{ValidadorDocumento.NombreTipo(g.ConductorTipoDoc ?? "1")}: " +
                         g.ConductorNumDoc);
                Corridas($"Licencia: {g.ConductorLicencia}");
            }
        }
        Guiones();

        // Descripción al final para que el renglón no se corte; se lee completa.
        var cant = columnas == GeneradorTicket.Columnas80mm
            ? $"{"CANT",-9}{"UND",-5}DESCRIPCIÓN"
            : $"{"CANT",-8}DESCRIPCIÓN";
        // The heading widths match the item prefix below: 9 plus 5 columns at 80 mm, and 8 at 58
        // mm.
        Línea(cant);
        // Items print in Id order, not in the order they are held in Detalles.
        foreach (var l in g.Detalles.OrderBy(x => x.Id))
        {
            // Whole quantities print with no decimals and others with up to three, dropping
            // trailing zeros: 5 gives "5", and 2.500 gives "2.5" with the culture's separator.
            var num = l.Cantidad.ToString(l.Cantidad == decimal.Truncate(l.Cantidad) ? "0" : "0.###", c);
            var pref = columnas == GeneradorTicket.Columnas80mm
                ? $"{num,-9}{l.UnidadMedida,-5}"
                : $"{num,-8}";
            // The description gets the width left after the prefix: 48 − 14 = 34 at 80 mm, or 32 −
            // 8 = 24 at 58 mm. A quantity longer than its pad widens the prefix and narrows this
            // width. Continuation pieces are indented by the prefix length.
            var partes = GeneradorTicket.Partir(l.Descripcion, columnas - pref.Length).ToList();
            Línea(pref + partes[0]);
            foreach (var extra in partes.Skip(1))
                Línea(new string(' ', pref.Length) + extra);
        }
        Guiones();
        Corridas("Peso bruto total: " + g.PesoBrutoKg.ToString("#,##0.###", c) + " KGM");
        // A null or zero package count is skipped.
        if (g.Bultos is > 0) Línea($"Bultos: {g.Bultos}");
        if (!string.IsNullOrWhiteSpace(g.Observacion))
            Corridas("Obs.: " + g.Observacion);
        Guiones();

        var texto = t.ToString();
        // Clearing the builder lets the same local helpers write the footer into it.
        t.Clear();

        Centrada("Representación impresa de la Guía de Remisión");
        Centrada(g.EsTransportista
            ? "Electrónica Transportista." : "Electrónica Remitente.");
        // Without a query URL no QR is printed, so the footer shows the SUNAT status name instead.
        Centrada(g.UrlConsulta == null
            ? "Estado SUNAT: " + EstadoSunat.Nombre(g.EstadoSunat)
            : "Consulte con el código QR.");
        return new TicketPartes(texto, g.UrlConsulta, t.ToString());
    }
}
