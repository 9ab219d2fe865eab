namespace PuntoVenta.Hardware;

/// <summary>
/// Portada y secciones del manual.
/// </summary>
public sealed record PortadaManual(string Producto, string Subtitulo, string Autor,
    string Web, string Whatsapp, string Fecha);

/// <summary>
/// Pasos are the ordered steps of the section.
/// </summary>
public sealed record SeccionManual(string Imagen, string Titulo, string Intro, IReadOnlyList<string> Pasos);
