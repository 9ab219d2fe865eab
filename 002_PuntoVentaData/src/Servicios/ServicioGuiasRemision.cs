/*
 * Turns a draft into a numbered remittance guide (type 09 or 31) and then carries it through
 * signing, sending and status polling. A draft comes from NuevoBorrador, DesdeComprobanteAsync or
 * ABorrador. It passes Validar, which can also fill in the recipient. RegistrarAsync then numbers
 * it and stores it as "pendiente". ProcesarAsync picks guides that are due and hands each to
 * ProcesarUnaAsync, which signs through FirmarAsync and ConstruirAsync, sends or polls by ticket,
 * and lets Programar set the next state and retry time. The state strings "pendiente", "enviado",
 * "aceptado", "observado", "rechazado" and "error" drive the whole cycle; ReintentarAsync and
 * CorregirAsync put a guide back into it.
 */
using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Tributos;
using PuntoVenta.Data.Repositorios;
using PuntoVenta.Sunat;
using System.IO.Compression;
using System.Net.Http;
using System.Xml;

namespace PuntoVenta.Data.Servicios;

/// <summary>
/// Guía de Remisión Remitente (tipo 09) y de transportista (31): su emisión y el ciclo completo
/// con SUNAT (XML UBL · firma · envío · ticket · CDR).
///
/// La guía es un documento independiente, con su propia serie y correlativo y su propio ciclo.
/// Las rechazadas no se corrigen: se emite otra.
/// </summary>
public sealed class ServicioGuiasRemision
{
    /// <summary>
    /// One context serves reads, the numbering transaction and every state update, so FirmarAsync
    /// and ProcesarUnaAsync see the same tracked entities when called in sequence.
    /// </summary>
    private readonly PuntoVentaDbContext _db;
    /// <summary>
    /// Company settings are read at each use (Emisor, CrearCliente, Validar, series), never copied,
    /// so every member works from this one instance.
    /// </summary>
    private ConfiguracionSistema _cfg;

    /// <summary>Tipo de comprobante (catálogo 01).</summary>
    public const string TipoGuia = "09";

    /// <summary>
    /// Both dependencies are stored as given, with no checks.
    /// </summary>
    public ServicioGuiasRemision(PuntoVentaDbContext db, ConfiguracionSistema cfg)
    {
        _db = db;
        _cfg = cfg;
    }

    /// <summary>Datos del emisor (remitente) — los mismos de facturas y boletas.</summary>
    public EmisorCpe Emisor => new(_cfg.Ruc, _cfg.RazonSocial, _cfg.NombreComercial, _cfg.Direccion,
        _cfg.Ubigeo, _cfg.Departamento, _cfg.Provincia, _cfg.Distrito, _cfg.Urbanizacion, _cfg.CodigoEstablecimiento);

    /// <summary>Credenciales de la API de SUNAT (client id y client secret) configuradas.</summary>
    public bool ApiConfigurada => !string.IsNullOrWhiteSpace(_cfg.GreClientId) && !string.IsNullOrWhiteSpace(_cfg.GreClientSecret);

    /// <summary>
    /// A blank configured endpoint falls back to the built-in default. A configured one is trimmed
    /// and loses any trailing '/', so the client gets the same base either way. Credentials combine
    /// the RUC, the SOL user and the API id/secret.
    /// </summary>
    public IClienteGre CrearCliente(HttpClient http) => new ClienteGre(http,
        new CredencialesGre(_cfg.Ruc, _cfg.UsuarioSol, _cfg.ClaveSol, _cfg.GreClientId, _cfg.GreClientSecret),
        string.IsNullOrWhiteSpace(_cfg.GreUrlSeguridad) ? "https://api-seguridad.sunat.gob.pe/v1" : _cfg.GreUrlSeguridad.Trim().TrimEnd('/'),
        string.IsNullOrWhiteSpace(_cfg.GreUrlApi) ? "https://api-cpe.sunat.gob.pe/v1" : _cfg.GreUrlApi.Trim().TrimEnd('/'));

    // ── Alta ──────────────────────────────────────────────────────────────

    /// <summary>Borrador con los datos del emisor y la partida precargados.</summary>
    public BorradorGuia NuevoBorrador(string tipo = TipoGuia) => new()
    {
        Tipo = tipo,
        FechaInicioTraslado = DateOnly.FromDateTime(ConfiguracionRegional.AhoraLima()),
        PartidaUbigeo = _cfg.Ubigeo,
        PartidaDireccion = _cfg.Direccion,
    };

    /// <summary>
    /// Borrador precargado desde un comprobante (y su destinatario): los bienes,
    /// sus códigos y unidades. Una nota de crédito no se admite. El vínculo queda
    /// grabado al registrar.
    /// </summary>
    public async Task<BorradorGuia> DesdeComprobanteAsync(long comprobanteId, CancellationToken ct = default)
    {
        // FirstAsync throws if the voucher id does not exist. The Include chain is needed because
        // the guide lines are built from the sale's detail rows and their products.
        var c = await _db.Comprobantes.AsNoTracking()
            .Include(x => x.Venta).ThenInclude(v => v.Detalles).ThenInclude(d => d.Producto)
            .FirstAsync(x => x.Id == comprobanteId, ct);

        // The type check comes before any draft is built, so a credit note ("07") never yields a
        // partial draft.
        if (c.Tipo == "07")
            throw new InvalidOperationException("Una nota de crédito no sustenta un traslado.");

        // Starting from NuevoBorrador keeps today's date, the default type and the company's
        // departure point; only the voucher-specific fields are overwritten below.
        var b = NuevoBorrador();
        // The link is kept so ConstruirAsync can later cite this voucher as the supporting
        // document.
        b.ComprobanteId = c.Id;

        // El destinatario es el cliente del comprobante, si está identificado.
        if (!string.IsNullOrWhiteSpace(c.ClienteNumDoc) && c.ClienteTipoDoc != "0")
        {
            // A blank number or document type "0" leaves the recipient empty, and Validar will
            // then ask for it unless the motive makes the company the recipient.
            b.DestinatarioTipoDoc = c.ClienteTipoDoc;
            b.DestinatarioNumDoc = c.ClienteNumDoc;
            b.DestinatarioNombre = c.ClienteNombre ?? "";
        }
        // The arrival address is copied even when the recipient is not; the arrival ubigeo stays
        // empty and must be filled before Validar passes.
        b.LlegadaDireccion = c.ClienteDireccion ?? "";

        // Lines keep the sale's order by detail Id. The item code is the barcode, else the
        // internal code, else "". A detail without a product survives the filter because the null
        // comparison yields null, which is not true.
        b.Lineas = c.Venta.Detalles
            .Where(d => d.Producto?.EsBolsaIcbper != true)   // la bolsa es una tasa, no bien del traslado
            .OrderBy(d => ((EntidadBase)d).Id)
            .Select(d => new LineaBorradorGuia(d.ProductoId, d.Producto?.CodigoBarras ?? d.Producto?.CodigoInterno ?? "",
                d.Descripcion, d.UnidadMedida, d.Cantidad))
            .ToList();
        // The returned draft is not validated yet; RegistrarAsync does that.
        return b;
    }

    // ── Validaciones ──────────────────────────────────────────────────────

    /// <summary>Validaciones del borrador; lista vacía si todo está bien.</summary>
    public List<string> Validar(BorradorGuia b)
    {
        // Errors are collected rather than thrown, so the caller gets every problem at once; an
        // empty list means the draft can be registered.
        var e = new List<string>();
        // "Today" is Lima time, so the not-before-today check does not depend on the machine's
        // time zone.
        var hoy = DateOnly.FromDateTime(ConfiguracionRegional.AhoraLima());

        // Every check runs on every call; none stops the others, except the branch for type 31.
        if (!ValidadorDocumento.EsRucValido(_cfg.Ruc))
            e.Add("Configure el RUC de la empresa.");
        // Checks run for both guide types before the type-specific branch.
        if (b.Lineas.Count == 0)
            e.Add("Agregue los bienes a trasladar.");
        // One bad line is enough to add this message, and it is added only once no matter how many
        // lines fail.
        if (b.Lineas.Any(l => l.Cantidad <= 0 || string.IsNullOrWhiteSpace(l.Descripcion)))
            e.Add("Cada bien necesita descripción y cantidad mayor a cero.");

        // La guía de transportista tiene sus propias validaciones.
        if (b.EsTransportista)
        {
            // The carrier guide returns early and skips the motive, recipient and modality rules
            // below, which do not apply to type 31.
            ValidarTransportista(b, e, hoy);
            return e;
        }

        if (!MotivoTraslado.Todos.Any(m => m.Codigo == b.Motivo))
            e.Add("Elija el motivo del traslado.");
        if (b.Motivo == "13" && string.IsNullOrWhiteSpace(b.DescripcionMotivo))
            e.Add("Para el motivo \"Otros\" describa el motivo.");

        // This branch changes the draft. For motives where the company ships to itself, the
        // recipient becomes the company's RUC and name whatever was typed, so RegistrarAsync must
        // run Validar before copying the recipient.
        if (MotivoTraslado.DestinatarioEsRemitente(b.Motivo))
        {
            // El destinatario es la propia empresa, con su identidad real.
            b.DestinatarioTipoDoc = "6";
            b.DestinatarioNumDoc = _cfg.Ruc;
            b.DestinatarioNombre = _cfg.RazonSocial;
        }
        else if (string.IsNullOrWhiteSpace(b.DestinatarioNumDoc) || string.IsNullOrWhiteSpace(b.DestinatarioNombre))
            e.Add("Indique el documento y nombre del destinatario.");
        else if (b.DestinatarioTipoDoc == "6" && !ValidadorDocumento.EsRucValido(b.DestinatarioNumDoc))
            e.Add("El RUC del destinatario no es válido.");
        else if (b.DestinatarioTipoDoc == "1" && (b.DestinatarioNumDoc.Length != 8 || !b.DestinatarioNumDoc.All(char.IsAsciiDigit)))
            e.Add("El DNI del destinatario debe tener 8 dígitos.");
        else if (b.DestinatarioTipoDoc == "6" && b.DestinatarioNumDoc == _cfg.Ruc)
            e.Add("Para este motivo el destinatario no puede ser la misma empresa.");
        // This runs after the branch above, so a motive that also forces the company as recipient
        // already has type "6" here and passes.
        if (b.Motivo == "06" && b.DestinatarioTipoDoc != "6")
            e.Add("En una devolución el destinatario debe identificarse con RUC.");

        // Weight must be positive with at most three decimals: 12.345 passes, while 12.3456 rounds
        // to 12.346 and fails.
        if (b.PesoBrutoKg <= 0 || decimal.Round(b.PesoBrutoKg, 3) != b.PesoBrutoKg)
            e.Add("Indique el peso bruto total en kg (hasta 3 decimales).");
        // A past start date is rejected; ABorrador moves old dates up to today so a copied guide
        // can pass.
        if (b.FechaInicioTraslado < hoy)
            e.Add("La fecha de inicio del traslado no puede ser anterior a hoy.");
        // EsUbigeo requires exactly six ASCII digits, so "12345" or "12A456" fail.
        if (!EsUbigeo(b.PartidaUbigeo) || string.IsNullOrWhiteSpace(b.PartidaDireccion))
            e.Add("Indique ubigeo (6 dígitos) y dirección del punto de partida.");
        if (!EsUbigeo(b.LlegadaUbigeo) || string.IsNullOrWhiteSpace(b.LlegadaDireccion))
            e.Add("Indique ubigeo (6 dígitos) y dirección del punto de llegada.");

        // When VehiculoM1oL is set with modality "01" or "02", both branches are skipped and the
        // last else-if sees a valid modality, so no carrier, plate or driver data is demanded.
        if (b.Modalidad == "01" && !b.VehiculoM1oL)
        {
            // An empty RUC is passed as "" so the RUC validator never gets null; the own-RUC check
            // runs only once the RUC is valid.
            if (!ValidadorDocumento.EsRucValido(b.TransportistaRuc ?? "") || string.IsNullOrWhiteSpace(b.TransportistaRazonSocial))
                e.Add("Transporte público: indique RUC y razón social del transportista.");
            else if (b.TransportistaRuc == _cfg.Ruc)
                e.Add("El transportista no puede ser la misma empresa: use transporte privado.");
        }
        else if (b.Modalidad == "02" && !b.VehiculoM1oL)
        {
            // The plate is normalized by GeneradorXmlUbl.Placa before its length is checked, so
            // the 5–8 character range applies to the same value that RegistrarAsync stores.
            if (GeneradorXmlUbl.Placa(b.Placa ?? "").Length is < 5 or > 8)
                e.Add("Transporte privado: indique la placa del vehículo (o marque auto/moto M1-L).");
            // All three driver fields are required; the licence below is optional but must have
            // 9–10 characters after trimming when present.
            if (string.IsNullOrWhiteSpace(b.ConductorNumDoc) || string.IsNullOrWhiteSpace(b.ConductorNombres) ||
                string.IsNullOrWhiteSpace(b.ConductorApellidos))
                e.Add("Transporte privado: indique documento, nombres y apellidos del conductor.");
            if (!string.IsNullOrWhiteSpace(b.ConductorLicencia) &&
                (b.ConductorLicencia.Trim().Length is < 9 or > 10))
                e.Add("La licencia de conducir tiene de 9 a 10 caracteres.");
        }
        else if (b.Modalidad is not ("01" or "02"))
            e.Add("Elija la modalidad de traslado.");

        // The draft may have been changed by the own-company branch above, even when errors are
        // returned.
        return e;
    }

    /// <summary>Validaciones de la guía de transportista (31).</summary>
    private void ValidarTransportista(BorradorGuia b, List<string> e, DateOnly hoy)
    {
        // The company's MTC registry is required only for type 31, where ConstruirAsync sends it
        // as the issuer's registry.
        if (string.IsNullOrWhiteSpace(_cfg.RegistroMtc))
            e.Add("Registre el número de registro MTC de su empresa en Configuración → SUNAT.");

        // Los participantes van identificados de forma completa.
        void ValidarParticipante(string tipo, string? numero, string? nombre, string quien)
        {
            // The local function adds to the same list e. A missing number or name wins over the
            // format checks, and only type "6" (RUC) and "1" (DNI) get format checks; other
            // document types pass once both fields are present.
            if (string.IsNullOrWhiteSpace(numero) || string.IsNullOrWhiteSpace(nombre))
                e.Add("Indique el documento y nombre del " + quien + ".");
            else if (tipo == "6" && !ValidadorDocumento.EsRucValido(numero.Trim()))
                e.Add("El RUC del " + quien + " no es válido.");
            else if (tipo == "1" && (numero.Trim().Length != 8 || !numero.Trim().All(char.IsAsciiDigit)))
                e.Add("El DNI del " + quien + " debe tener 8 dígitos.");
        }

        // Sender and recipient are both checked here because, in a carrier guide, neither is
        // filled in from configuration.
        ValidarParticipante(b.RemitenteTipoDoc, b.RemitenteNumDoc, b.RemitenteNombre, "remitente");
        ValidarParticipante(b.DestinatarioTipoDoc, b.DestinatarioNumDoc, b.DestinatarioNombre, "destinatario");
        // The trimmed sender RUC is compared with the company RUC, because here the company is the
        // carrier, not the sender.
        if (b.RemitenteTipoDoc == "6" && b.RemitenteNumDoc?.Trim() == _cfg.Ruc)
            e.Add("En la guía transportista el remitente es su cliente, no su propia empresa.");

        // An unknown payer code adds one error and skips the payer identity check. The payer's
        // identity is required only when the payer is not "Remitente", matching
        // CopiarTransportista, which stores it only in that case.
        if (PagadorFlete.Todos.All(p => p.Codigo != b.PagadorFlete))
            e.Add("Indique quién paga el flete.");
        else if (b.PagadorFlete != "Remitente")
            ValidarParticipante(b.PagadorTipoDoc, b.PagadorNumDoc, b.PagadorNombre, "pagador del flete");

        // Weight, date and address rules repeat the sender-guide rules, because the early return
        // skipped those.
        if (b.PesoBrutoKg <= 0 || decimal.Round(b.PesoBrutoKg, 3) != b.PesoBrutoKg)
            e.Add("Indique el peso bruto total en kg (hasta 3 decimales).");
        if (b.FechaInicioTraslado < hoy)
            e.Add("La fecha de inicio del traslado no puede ser anterior a hoy.");
        if (!EsUbigeo(b.PartidaUbigeo) || string.IsNullOrWhiteSpace(b.PartidaDireccion))
            e.Add("Indique ubigeo (6 dígitos) y dirección del punto de partida.");
        if (!EsUbigeo(b.LlegadaUbigeo) || string.IsNullOrWhiteSpace(b.LlegadaDireccion))
            e.Add("Indique ubigeo (6 dígitos) y dirección del punto de llegada.");

        // The primary plate is always required for type 31, with no M1/L exception.
        if (GeneradorXmlUbl.Placa(b.Placa ?? "").Length is < 5 or > 8)
            e.Add("Indique la placa del vehículo.");
        // The secondary plate and the TUC are optional, but when given they must fall in the
        // stated length ranges after normalization or trimming.
        if (!string.IsNullOrWhiteSpace(b.PlacaSecundaria) &&
            GeneradorXmlUbl.Placa(b.PlacaSecundaria).Length is < 5 or > 8)
            e.Add("La placa secundaria no es válida.");
        // Trimmed lengths of 10 to 15 characters pass; for example, a 9-character value fails.
        if (!string.IsNullOrWhiteSpace(b.Tuc) && b.Tuc.Trim().Length is < 10 or > 15)
            e.Add("El TUC / certificado de habilitación vehicular tiene de 10 a 15 caracteres.");

        // Driver name, surnames and document are required for type 31 regardless of any other
        // setting.
        if (string.IsNullOrWhiteSpace(b.ConductorNumDoc) || string.IsNullOrWhiteSpace(b.ConductorNombres) ||
            string.IsNullOrWhiteSpace(b.ConductorApellidos))
            e.Add("Indique documento, nombres y apellidos del conductor.");
        if (!string.IsNullOrWhiteSpace(b.ConductorLicencia) &&
            (b.ConductorLicencia.Trim().Length is < 9 or > 10))
            e.Add("La licencia de conducir tiene de 9 a 10 caracteres.");
    }

    /// <summary>
    /// The length pattern also rejects null, so no separate null check is needed.
    /// </summary>
    private static bool EsUbigeo(string? u) => u is { Length: 6 } && u.All(char.IsAsciiDigit);

    /// <summary>
    /// Registra la guía: valida, reserva el siguiente correlativo de la serie y graba,
    /// todo en una transacción.
    /// </summary>
    public async Task<GuiaRemision> RegistrarAsync(BorradorGuia b, long usuarioId, CancellationToken ct = default)
    {
        // Validation runs first because it can fill in the recipient, and its messages are joined
        // with newlines into a single exception.
        var e = Validar(b);
        if (e.Count > 0)
            throw new InvalidOperationException(string.Join("\n", e));

        // La serie de la guía remitente empieza con T; la de transportista, con V.
        var tipo = b.EsTransportista ? "31" : TipoGuia;
        // The series comes from configuration and is trimmed and uppercased, so "t001 " becomes
        // "T001" and passes the prefix check.
        var serie = (b.EsTransportista ? _cfg.SerieGuiaTransportista : _cfg.SerieGuiaRemision).Trim().ToUpperInvariant();
        // The required first letter depends on the guide type: 'V' for carrier guides, 'T' for
        // sender guides.
        var prefijo = b.EsTransportista ? 'V' : 'T';
        // A bad series throws before the transaction opens, so nothing is written.
        if (serie.Length != 4 || serie[0] != prefijo)
            throw new InvalidOperationException(
                $"La serie de {TipoGuiaRemision.Nombre(tipo).ToLowerInvariant()} debe tener 4 caracteres y empezar con {prefijo} (Configuración → SUNAT).");

        // Everything from here to CommitAsync shares one transaction; if anything throws before
        // the commit, disposal rolls it back, including a newly created series row.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);

        // The first guide of a type/series pair creates its counter row and saves it before the
        // reservation, so ReservarSiguienteAsync always finds the row.
        if (!await _db.Correlativos.AnyAsync(c => c.Tipo == tipo && c.Serie == serie, ct))
        {
            _db.Correlativos.Add(new Correlativo { Tipo = tipo, Serie = serie });
            await _db.SaveChangesAsync(ct);
        }

        // The reserved number is used as-is for Correlativo and in the audit text.
        var correlativo = await new RepositorioCorrelativo(_db).ReservarSiguienteAsync(tipo, serie, ct);

        // Text fields are trimmed and names and addresses uppercased. Blanks become null through
        // Recortar, and Bultos of zero or less becomes null. Carrier fields are kept only for
        // modality "01"; plate and driver only for "02" without M1/L, so data the user typed for
        // the other modality is dropped.
        var g = new GuiaRemision
        {
            Tipo = tipo,
            Serie = serie,
            Correlativo = correlativo,
            FechaEmision = ConfiguracionRegional.AhoraLima(),
            ComprobanteId = b.ComprobanteId,
            DestinatarioTipoDoc = b.DestinatarioTipoDoc,
            DestinatarioNumDoc = b.DestinatarioNumDoc.Trim(),
            DestinatarioNombre = b.DestinatarioNombre.Trim().ToUpperInvariant(),
            Motivo = b.Motivo,
            DescripcionMotivo = Recortar(b.DescripcionMotivo),
            PesoBrutoKg = b.PesoBrutoKg,
            Bultos = b.Bultos is > 0 ? b.Bultos : null,
            Modalidad = b.Modalidad,
            FechaInicioTraslado = b.FechaInicioTraslado,
            PartidaUbigeo = b.PartidaUbigeo,
            PartidaDireccion = b.PartidaDireccion.Trim().ToUpperInvariant(),
            LlegadaUbigeo = b.LlegadaUbigeo,
            LlegadaDireccion = b.LlegadaDireccion.Trim().ToUpperInvariant(),
            VehiculoM1oL = b.VehiculoM1oL,
            Observacion = Recortar(b.Observacion),
            TransportistaRuc = b.Modalidad == "01" ? Recortar(b.TransportistaRuc) : null,
            TransportistaRazonSocial = b.Modalidad == "01" ? Recortar(b.TransportistaRazonSocial)?.ToUpperInvariant() : null,
            TransportistaRegistroMtc = b.Modalidad == "01" ? Recortar(b.TransportistaRegistroMtc)?.ToUpperInvariant() : null,
            Placa = b.Modalidad == "02" && !b.VehiculoM1oL ? GeneradorXmlUbl.Placa(b.Placa ?? "") : null,
            ConductorTipoDoc = b.Modalidad == "02" && !b.VehiculoM1oL ? b.ConductorTipoDoc : null,
            ConductorNumDoc = b.Modalidad == "02" && !b.VehiculoM1oL ? Recortar(b.ConductorNumDoc) : null,
            ConductorNombres = b.Modalidad == "02" && !b.VehiculoM1oL ? Recortar(b.ConductorNombres)?.ToUpperInvariant() : null,
            ConductorApellidos = b.Modalidad == "02" && !b.VehiculoM1oL ? Recortar(b.ConductorApellidos)?.ToUpperInvariant() : null,
            ConductorLicencia = b.Modalidad == "02" && !b.VehiculoM1oL ? Recortar(b.ConductorLicencia)?.ToUpperInvariant() : null,
            RelacionadoTipo = Recortar(b.RelacionadoTipo),
            RelacionadoNumero = Recortar(b.RelacionadoNumero)?.ToUpperInvariant(),
            EstadoSunat = "pendiente",
            UsuarioId = usuarioId,
            CreadoPor = usuarioId,
            Detalles = b.Lineas
                .Select(l => new GuiaRemisionDetalle
                {
                    ProductoId = l.ProductoId,
                    Codigo = l.Codigo.Trim(),
                    Descripcion = l.Descripcion.Trim(),
                    UnidadMedida = l.UnidadMedida,
                    Cantidad = Math.Round(l.Cantidad, 3),
                    CreadoPor = usuarioId,
                }).ToList(),
        };

        // Transportista: se vacían los datos de traslado y se copian remitente, pagador y vehículo.
        if (b.EsTransportista)
            CopiarTransportista(g, b);

        // Adding the guide before saving lets one SaveChangesAsync write the header and its
        // details, which were built in the initializer.
        _db.GuiasRemision.Add(g);

        // The audit entry text is "series-number recipient"; for example, series T001 and number
        // 15 give "T001-15 " followed by the uppercased name.
        _db.Auditorias.Add(new Auditoria
        {
            UsuarioId = usuarioId,
            Accion = "guia_emitida",
            Tabla = "guia_remision",
            ValorNuevo = $"{serie}-{correlativo} {g.DestinatarioNombre}",
            Fecha = g.FechaEmision,
        });

        // The save happens inside the transaction, and nothing is visible to others until the
        // commit.
        await _db.SaveChangesAsync(ct);
        // Commit comes last; the guide returned is the tracked entity with its database Id.
        await tx.CommitAsync(ct);
        return g;
    }

    // ── XML UBL · firma · envío · CDR ────────────────────────────────────

    /// <summary>Compone el modelo del XML desde la BD (también para previsualizarlo o guardarlo).</summary>
    public async Task<GuiaRemisionCpe> ConstruirAsync(GuiaRemision g, CancellationToken ct = default)
    {
        // Details already loaded, as FirmarAsync does with Include, are reused; otherwise they are
        // queried. A guide whose details were not loaded and are really empty triggers the query
        // too.
        var lineasBd = g.Detalles.Count > 0
            ? g.Detalles
            : await _db.GuiaRemisionDetalles.AsNoTracking().Where(d => d.GuiaRemisionId == g.Id).ToListAsync(ct);

        // Lines are numbered from 1 in detail-Id order, so the XML line numbers follow insertion
        // order.
        var lineas = lineasBd.OrderBy(d => d.Id).Select((d, i) => new LineaGre(i + 1, d.Codigo, d.Descripcion, d.UnidadMedida, d.Cantidad)).ToList();

        // Documentos que sustentan el traslado: el comprobante electrónico enlazado o,
        // si no lo hay, el que se haya cargado a mano.
        var relacionados = new List<DocumentoRelacionadoGre>();
        // A linked voucher that is missing or not electronic does not stop the build; the manually
        // entered reference is used instead, when present.
        Comprobante? sustenta = null;
        // The voucher is looked up only when the guide has a link.
        if (g.ComprobanteId is long comprobanteId)
            sustenta = await _db.Comprobantes.AsNoTracking().FirstOrDefaultAsync(c => c.Id == comprobanteId, ct);

        // An electronic linked voucher takes priority over any manual reference. Its description
        // is "Factura" only for type "01"; any other electronic type is labelled "Boleta de
        // Venta". The company's own RUC is given as issuer.
        if (sustenta is not null && TipoComprobante.EsElectronico(sustenta.Tipo))
        {
            // The number is shown as series-number, for example F001-27.
            relacionados.Add(new DocumentoRelacionadoGre(sustenta.Tipo,
                sustenta.Tipo == "01" ? "Factura" : "Boleta de Venta",
                $"{sustenta.Serie}-{sustenta.Correlativo}", _cfg.Ruc));
        }
        else if (!string.IsNullOrWhiteSpace(g.RelacionadoTipo) && !string.IsNullOrWhiteSpace(g.RelacionadoNumero))
        {
            // Manual references need both a type and a number. The issuer RUC falls back to the
            // company's when RelacionadoRuc is null.
            relacionados.Add(new DocumentoRelacionadoGre(g.RelacionadoTipo,
                g.RelacionadoTipo switch
                {
                    "01" => "Factura",
                    "03" => "Boleta de Venta",
                    TipoGuia => "Guía de Remisión Remitente",
                    _ => "Documento",
                },
                g.RelacionadoNumero, g.RelacionadoRuc ?? _cfg.Ruc));
        }

        // Guía de transportista (31): sin motivo ni modalidad de traslado.
        if (g.EsTransportista)
        {
            // Type 31 passes empty motive and modality, a null motive description and plain
            // addresses with no RUC or establishment code. Sender and payer default to document
            // type "6", and the payer is omitted when no payer number was stored.
            return new GuiaRemisionCpe(Emisor, g.Serie, g.Correlativo, g.FechaEmision,
                new ClienteCpe(g.DestinatarioTipoDoc, g.DestinatarioNumDoc, g.DestinatarioNombre),
                "", null, g.PesoBrutoKg, "", g.FechaInicioTraslado,
                new DireccionGre(g.PartidaUbigeo, g.PartidaDireccion),
                new DireccionGre(g.LlegadaUbigeo, g.LlegadaDireccion),
                lineas)
            {
                Tipo = "31",
                RegistroMtcEmisor = _cfg.RegistroMtc,
                Remitente = new ClienteCpe(g.RemitenteTipoDoc ?? "6", g.RemitenteNumDoc ?? "", g.RemitenteNombre ?? ""),
                PagadorFlete = g.PagadorFlete!,
                Pagador = g.PagadorNumDoc is null ? null : new ClienteCpe(g.PagadorTipoDoc ?? "6", g.PagadorNumDoc, g.PagadorNombre ?? ""),
                Observacion = g.Observacion,
                Bultos = g.Bultos,
                Placa = g.Placa,
                Tuc = g.Tuc,
                PlacaSecundaria = g.PlacaSecundaria,
                Conductor = g.ConductorNumDoc is null ? null
                    : new ConductorGre(g.ConductorTipoDoc ?? "1", g.ConductorNumDoc,
                        g.ConductorNombres ?? "", g.ConductorApellidos ?? "", g.ConductorLicencia ?? ""),
                Relacionados = relacionados,
            };
        }

        // The partida comparison below works because RegistrarAsync and CopiarDatos store the
        // address trimmed and uppercased, the same way the configured address is normalized here;
        // an edited partida address drops the establishment code.
        return new GuiaRemisionCpe(Emisor, g.Serie, g.Correlativo, g.FechaEmision,
            new ClienteCpe(g.DestinatarioTipoDoc, g.DestinatarioNumDoc, g.DestinatarioNombre),
            g.Motivo, g.DescripcionMotivo, g.PesoBrutoKg, g.Modalidad, g.FechaInicioTraslado,
            new DireccionGre(g.PartidaUbigeo, g.PartidaDireccion)
            {
                Ruc = _cfg.Ruc,
                // El código de establecimiento solo va si la partida es la dirección del emisor.
                CodigoEstablecimiento = g.PartidaDireccion == _cfg.Direccion.Trim().ToUpperInvariant()
                    ? _cfg.CodigoEstablecimiento : null,
            },
            new DireccionGre(g.LlegadaUbigeo, g.LlegadaDireccion)
            {
                // Traslado entre establecimientos de la misma empresa: la llegada también es del emisor.
                Ruc = g.Motivo == "04" ? _cfg.Ruc : null,
            },
            lineas)
        {
            // Carrier and driver are sent only when their stored numbers are non-null, which
            // RegistrarAsync ensures only for the matching modality.
            Observacion = g.Observacion,
            Bultos = g.Bultos,
            VehiculoM1oL = g.VehiculoM1oL,
            Placa = g.Placa,
            Transportista = g.TransportistaRuc is null ? null : new TransportistaGre(g.TransportistaRuc, g.TransportistaRazonSocial ?? "", g.TransportistaRegistroMtc),
            Conductor = g.ConductorNumDoc is null ? null
                : new ConductorGre(g.ConductorTipoDoc ?? "1", g.ConductorNumDoc, g.ConductorNombres ?? "", g.ConductorApellidos ?? "", g.ConductorLicencia ?? ""),
            Relacionados = relacionados,
        };
    }

    /// <summary>Firma el XML y guarda XML firmado + hash (idempotente).</summary>
    public async Task<string> FirmarAsync(long guiaId, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, CancellationToken ct = default)
    {
        // The guide is loaded with its details so ConstruirAsync does not query them again.
        var g = await _db.GuiasRemision.Include(x => x.Detalles).FirstAsync(x => x.Id == guiaId, ct);
        // This shortcut is what makes signing idempotent: a guide already signed returns its
        // stored hash without signing again. CorregirAsync clears both fields so a corrected guide
        // is signed afresh.
        if (g.XmlFirmado is not null)
            return g.Hash!;

        // The chain is model from ConstruirAsync, then UBL XML, then the signature. Any failure
        // here propagates to the caller; ProcesarUnaAsync turns it into an "error" state.
        var firmado = FirmadorXml.Firmar(GeneradorXmlUbl.GuiaRemision(await ConstruirAsync(g, ct)), certificado);
        // XML and hash are saved together, which is why the shortcut above can rely on the hash
        // being present.
        g.XmlFirmado = firmado.Xml;
        g.Hash = firmado.Hash;
        await _db.SaveChangesAsync(ct);
        return firmado.Hash;
    }

    /// <summary>
    /// Avanza hasta 20 guías pendientes o enviadas cuyo próximo intento ya llegó: firma y
    /// envía las que no tienen ticket; consulta el estado de las que lo tienen.
    /// </summary>
    public async Task<string> ProcesarAsync(IClienteGre cliente,
        System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, CancellationToken ct = default)
    {
        // A single Lima timestamp is taken for the whole batch, so guides become due against one
        // fixed instant.
        var ahora = ConfiguracionRegional.AhoraLima();
        // Guides are due when they are pending or sent and their retry time is null or has passed.
        // They are taken oldest Id first, at most 20 per call, so a backlog drains over several
        // calls.
        var lote = await _db.GuiasRemision
            .Where(g => (g.EstadoSunat == "pendiente" || g.EstadoSunat == "enviado")
                && (g.ProximoIntentoEn == null || g.ProximoIntentoEn <= ahora))
            .OrderBy(g => g.Id)
            .Take(20)
            .ToListAsync(ct);

        // The summary lists each processed guide with the state Programar left it in.
        var hechos = new List<string>();
        foreach (var g in lote)
        {
            // Cancellation is checked between guides, so a guide already started finishes its own
            // save.
            ct.ThrowIfCancellationRequested();
            // Each guide saves its own result, so a later failure does not undo the ones already
            // processed.
            await ProcesarUnaAsync(g, cliente, certificado, ct);
            hechos.Add(g.Serie + "-" + g.Correlativo + ": " + EstadoSunat.Nombre(g.EstadoSunat));
        }
        // An empty string means nothing was due, so callers can skip showing a message.
        return hechos.Count == 0 ? "" : "Guías " + string.Join(" · ", hechos);
    }

    /// <summary>Firma si hace falta, envía o consulta y aplica el resultado.</summary>
    public async Task ProcesarUnaAsync(GuiaRemision g, IClienteGre cliente,
        System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, CancellationToken ct = default)
    {
        // Only signing is guarded here; exceptions from sending or polling below reach the caller.
        try
        {
            // When g is tracked by this context, FirmarAsync fills in this same instance, which is
            // why XmlFirmado is read with ! further down.
            if (g.XmlFirmado is null)
                await FirmarAsync(g.Id, certificado, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Un fallo local (certificado, datos inválidos) queda como error, sin reintento automático.
            Programar(g, ResultadoEnvio.ErrorContenido, null, "No se pudo generar o firmar el XML: " + ex.Message);
            // ErrorContenido maps to "error" with no retry time, so ProcesarAsync skips the guide
            // until ReintentarAsync or CorregirAsync puts it back in the queue.
            await _db.SaveChangesAsync(ct);
            return;
        }

        // r comes either from a send or from a status query, and both paths end in the same CDR
        // and Programar handling.
        RespuestaSunat r;
        // No ticket means the guide has never been queued at SUNAT, so the signed XML is sent
        // under the standard file name built from RUC, type, series and number.
        if (g.Ticket is null)
        {
            // The file name uses g.Tipo, so the same path serves types 09 and 31.
            r = await cliente.EnviarAsync(
                NombreArchivoSunat.Comprobante(_cfg.Ruc, g.Tipo, g.Serie, g.Correlativo),
                g.XmlFirmado!, ct);
            // Only sends raise Intentos, so polls by ticket do not lengthen the backoff that
            // Programar computes from this count.
            g.Intentos++;
            g.EnviadoEn = ConfiguracionRegional.AhoraLima();
            // El ticket solo se guarda si el envío quedó en proceso.
            if (r.Resultado == ResultadoEnvio.EnProceso)
                g.Ticket = r.Ticket;
        }
        else
        {
            // Con ticket: se consulta el estado del envío.
            r = await cliente.ConsultarAsync(g.Ticket, ct);
        }

        // Si llegó el CDR se guarda, con la URL de consulta que trae.
        if (r.CdrZip is not null)
        {
            // The raw CDR zip is kept whatever the result.
            g.Cdr = r.CdrZip;
            // The earlier URL survives when this CDR has none or cannot be read.
            g.UrlConsulta = UrlDelCdr(r.CdrZip) ?? g.UrlConsulta;
        }
        // SUNAT observations are appended after " Obs.: " separated by " | ", and Programar cuts
        // the whole message to 1000 characters.
        Programar(g, r.Resultado, r.Codigo, r.Mensaje + (r.Observaciones.Count > 0 ? " Obs.: " + string.Join(" | ", r.Observaciones) : ""));
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Maps a SUNAT result to the stored state and the next retry time. It is called for signing
    /// failures as well as for send and poll results.
    /// </summary>
    private static void Programar(GuiaRemision g, ResultadoEnvio resultado, string? codigo, string mensaje)
    {
        g.CodigoRespuesta = codigo;
        // Messages longer than 1000 characters are cut, not rejected.
        g.MensajeRespuesta = mensaje.Length > 1000 ? mensaje[..1000] : mensaje;

        // TicketRecibido and EnProceso both mean "enviado". Any other result, such as a connection
        // failure, keeps the guide pending or sent depending on whether it already holds a ticket.
        g.EstadoSunat = resultado switch
        {
            ResultadoEnvio.Aceptado => "aceptado",
            ResultadoEnvio.Observado => "observado",
            ResultadoEnvio.Rechazado => "rechazado",
            ResultadoEnvio.ErrorContenido => "error",
            ResultadoEnvio.TicketRecibido or ResultadoEnvio.EnProceso => "enviado",
            _ => g.Ticket is null ? "pendiente" : "enviado",
        };

        // Queued results are polled again 20 seconds later. Other pending or sent states wait
        // Esperas[Intentos-1], clamped to the array: Intentos 0 or 1 use index 0, and a count past
        // the end uses the last wait. Final states and "error" get null and leave the queue.
        g.ProximoIntentoEn = g.EstadoSunat switch
        {
            "enviado" when resultado is ResultadoEnvio.TicketRecibido or ResultadoEnvio.EnProceso => ConfiguracionRegional.AhoraLima().AddSeconds(20),
            "enviado" or "pendiente" => ConfiguracionRegional.AhoraLima() + ServicioEmisionElectronica.Esperas[Math.Min(Math.Max(g.Intentos - 1, 0), ServicioEmisionElectronica.Esperas.Length - 1)],
            _ => null,
        };

        // Error con código menor a 2000: el ticket se descarta para volver a enviar.
        if (resultado == ResultadoEnvio.ErrorContenido && g.Ticket is not null && codigo is not null && int.TryParse(codigo, out var num) && num < 2000)
            g.Ticket = null;
    }

    /// <summary>Reintenta una guía: la deja pendiente (o enviada, si tiene ticket) para el próximo ciclo.</summary>
    public async Task ReintentarAsync(long guiaId, CancellationToken ct = default)
    {
        // FirstAsync throws when the id does not exist.
        var g = await _db.GuiasRemision.FirstAsync(x => x.Id == guiaId, ct);
        // Accepted, observed and rejected guides are final; a rejected one must be reissued, not
        // retried.
        if (g.EstadoSunat is "aceptado" or "observado")
            throw new InvalidOperationException("La guía ya fue aceptada por SUNAT.");
        if (g.EstadoSunat == "rechazado")
            throw new InvalidOperationException("SUNAT rechazó la guía: emita una nueva con los datos corregidos.");

        // Keeping the ticket means the next cycle polls instead of sending again. Intentos is not
        // reset, so the backoff keeps growing.
        g.EstadoSunat = g.Ticket is null ? "pendiente" : "enviado";
        // A null retry time makes the guide due at the very next ProcesarAsync call.
        g.ProximoIntentoEn = null;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Corrige una guía que SUNAT todavía no registró (pendiente o con error sin CDR):
    /// copia los datos del borrador, descarta XML firmado, hash y ticket, y la deja
    /// pendiente para un envío nuevo con el mismo número.
    /// </summary>
    public async Task CorregirAsync(long guiaId, BorradorGuia b, long usuarioId, CancellationToken ct = default)
    {
        // Validation runs before the guide is loaded, so an invalid draft is rejected without
        // touching the database.
        var e = Validar(b);
        if (e.Count > 0)
            throw new InvalidOperationException(string.Join("\n", e));

        // Details are loaded along with the guide here.
        var g = await _db.GuiasRemision.Include(x => x.Detalles).FirstAsync(x => x.Id == guiaId, ct);
        // Once SUNAT has sent a CDR, or the guide is sent, accepted, observed or rejected, it
        // keeps its content; correction is allowed only before SUNAT has recorded it.
        if (g.EstadoSunat is not ("error" or "pendiente") || g.Cdr is not null)
            throw new InvalidOperationException("Solo se corrigen guías que SUNAT todavía no registró (pendientes o con error sin CDR).");

        // Sender-guide fields are copied first; for type 31, CopiarTransportista then clears the
        // fields a carrier guide does not use and fills in its own.
        CopiarDatos(g, b);
        if (g.EsTransportista)
            CopiarTransportista(g, b);
        // XML and hash are cleared so FirmarAsync's idempotency shortcut does not return the old
        // signature.
        g.XmlFirmado = null;
        g.Hash = null;
        // The series and number stay the same; only the content and the sending cycle restart.
        g.Ticket = null;   // la corrección es un envío nuevo: otro ticket
        g.EstadoSunat = "pendiente";
        g.ProximoIntentoEn = null;
        _db.Auditorias.Add(new Auditoria
        {
            UsuarioId = usuarioId,
            Accion = "guia_corregida",
            Tabla = "guia_remision",
            RegistroId = g.Id,
            Fecha = ConfiguracionRegional.AhoraLima(),
        });
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Unlike RegistrarAsync, this copies the carrier and driver fields whatever the modality and
    /// without trimming or uppercasing, except for the recipient, the addresses and the plate.
    /// </summary>
    private static void CopiarDatos(GuiaRemision g, BorradorGuia b)
    {
        g.DestinatarioTipoDoc = b.DestinatarioTipoDoc;
        g.DestinatarioNumDoc = b.DestinatarioNumDoc.Trim();
        g.DestinatarioNombre = b.DestinatarioNombre.Trim().ToUpperInvariant();
        g.Motivo = b.Motivo;
        g.DescripcionMotivo = b.DescripcionMotivo;
        g.PesoBrutoKg = b.PesoBrutoKg;
        g.Bultos = b.Bultos;
        g.Modalidad = b.Modalidad;
        g.FechaInicioTraslado = b.FechaInicioTraslado;
        g.PartidaUbigeo = b.PartidaUbigeo;
        g.PartidaDireccion = b.PartidaDireccion.Trim().ToUpperInvariant();
        g.LlegadaUbigeo = b.LlegadaUbigeo;
        g.LlegadaDireccion = b.LlegadaDireccion.Trim().ToUpperInvariant();
        g.VehiculoM1oL = b.VehiculoM1oL;
        g.TransportistaRuc = b.TransportistaRuc;
        g.TransportistaRazonSocial = b.TransportistaRazonSocial;
        g.TransportistaRegistroMtc = b.TransportistaRegistroMtc;
        // A blank plate becomes null instead of the empty result of normalization.
        g.Placa = string.IsNullOrWhiteSpace(b.Placa) ? null : GeneradorXmlUbl.Placa(b.Placa);
        g.ConductorTipoDoc = b.ConductorTipoDoc;
        g.ConductorNumDoc = b.ConductorNumDoc;
        g.ConductorNombres = b.ConductorNombres;
        g.ConductorApellidos = b.ConductorApellidos;
        g.ConductorLicencia = b.ConductorLicencia;
        g.Observacion = b.Observacion;
    }

    /// <summary>Datos de la guía transportista desde el borrador; vacía los de traslado.</summary>
    private static void CopiarTransportista(GuiaRemision g, BorradorGuia b)
    {
        // Los datos de traslado se vacían: la guía 31 no los lleva.
        g.Motivo = "";
        // The fields the carrier guide does not use are reset so ConstruirAsync and the UUID
        // lookup in UltimoTransportePrivadoAsync are not misled by data left over from the
        // sender-guide copy.
        g.DescripcionMotivo = null;
        g.Modalidad = "";
        g.VehiculoM1oL = false;
        g.TransportistaRuc = null;
        g.TransportistaRazonSocial = null;
        g.TransportistaRegistroMtc = null;

        // Blank texts are stored as null and the rest trimmed and uppercased through
        // RecortarMayusculas.
        g.RemitenteTipoDoc = b.RemitenteTipoDoc;
        g.RemitenteNumDoc = RecortarMayusculas(b.RemitenteNumDoc);
        g.RemitenteNombre = RecortarMayusculas(b.RemitenteNombre);
        g.PagadorFlete = b.PagadorFlete;
        // El pagador solo se registra cuando no es el remitente.
        bool externo = b.PagadorFlete != "Remitente";
        // When the sender pays the freight, the payer fields are cleared; ConstruirAsync then
        // sends no payer because the number is null.
        g.PagadorTipoDoc = externo ? b.PagadorTipoDoc : null;
        g.PagadorNumDoc = externo ? RecortarMayusculas(b.PagadorNumDoc) : null;
        g.PagadorNombre = externo ? RecortarMayusculas(b.PagadorNombre) : null;
        // The primary plate is always stored, normalized; the secondary plate is stored only when
        // one was given.
        g.Placa = GeneradorXmlUbl.Placa(b.Placa ?? "");
        g.Tuc = RecortarMayusculas(b.Tuc);
        g.PlacaSecundaria = string.IsNullOrWhiteSpace(b.PlacaSecundaria) ? null : GeneradorXmlUbl.Placa(b.PlacaSecundaria);
        g.ConductorTipoDoc = b.ConductorTipoDoc;
        g.ConductorNumDoc = RecortarMayusculas(b.ConductorNumDoc);
        g.ConductorNombres = RecortarMayusculas(b.ConductorNombres);
        g.ConductorApellidos = RecortarMayusculas(b.ConductorApellidos);
        g.ConductorLicencia = RecortarMayusculas(b.ConductorLicencia);
    }

    /// <summary>Borrador desde una guía guardada, para corregirla o emitir otra.</summary>
    public BorradorGuia ABorrador(GuiaRemision g) => new()
    {
        // Guía transportista: tipo, remitente, pagador y vehículo.
        Tipo = g.Tipo,
        RemitenteTipoDoc = g.RemitenteTipoDoc ?? "6",
        RemitenteNumDoc = g.RemitenteNumDoc,
        RemitenteNombre = g.RemitenteNombre,
        PagadorFlete = g.PagadorFlete ?? "Remitente",
        PagadorTipoDoc = g.PagadorTipoDoc ?? "6",
        PagadorNumDoc = g.PagadorNumDoc,
        PagadorNombre = g.PagadorNombre,
        Tuc = g.Tuc,
        PlacaSecundaria = g.PlacaSecundaria,

        ComprobanteId = g.ComprobanteId,
        DestinatarioTipoDoc = g.DestinatarioTipoDoc,
        DestinatarioNumDoc = g.DestinatarioNumDoc,
        DestinatarioNombre = g.DestinatarioNombre,
        Motivo = g.Motivo,
        DescripcionMotivo = g.DescripcionMotivo,
        PesoBrutoKg = g.PesoBrutoKg,
        Bultos = g.Bultos,
        Modalidad = g.Modalidad,
        FechaInicioTraslado = g.FechaInicioTraslado < DateOnly.FromDateTime(ConfiguracionRegional.AhoraLima())
            ? DateOnly.FromDateTime(ConfiguracionRegional.AhoraLima()) : g.FechaInicioTraslado,
        PartidaUbigeo = g.PartidaUbigeo,
        PartidaDireccion = g.PartidaDireccion,
        LlegadaUbigeo = g.LlegadaUbigeo,
        LlegadaDireccion = g.LlegadaDireccion,
        TransportistaRuc = g.TransportistaRuc,
        TransportistaRazonSocial = g.TransportistaRazonSocial,
        TransportistaRegistroMtc = g.TransportistaRegistroMtc,
        VehiculoM1oL = g.VehiculoM1oL,
        Placa = g.Placa,
        ConductorTipoDoc = g.ConductorTipoDoc ?? "1",
        ConductorNumDoc = g.ConductorNumDoc,
        ConductorNombres = g.ConductorNombres,
        ConductorApellidos = g.ConductorApellidos,
        ConductorLicencia = g.ConductorLicencia,
        Observacion = g.Observacion,
        RelacionadoTipo = g.RelacionadoTipo,
        RelacionadoNumero = g.RelacionadoNumero,
        Lineas = g.Detalles.OrderBy(d => d.Id).Select(d => new LineaBorradorGuia(d.ProductoId, d.Codigo, d.Descripcion, d.UnidadMedida, d.Cantidad)).ToList(),
    };

    // ── Consultas ─────────────────────────────────────────────────────────

    public Task<List<GuiaRemision>> ListarAsync(DateOnly desde, DateOnly hasta, CancellationToken ct = default)
    {
        // The range is half-open: midnight of desde up to, but not including, midnight of the day
        // after hasta. For example, desde = hasta gives exactly that whole day.
        var d0 = desde.ToDateTime(TimeOnly.MinValue);
        var d1 = hasta.AddDays(1).ToDateTime(TimeOnly.MinValue);
        // The linked voucher is loaded for display, and results come newest first by Id.
        return _db.GuiasRemision.AsNoTracking().Include(g => g.Comprobante)
            .Where(g => g.FechaEmision >= d0 && g.FechaEmision < d1)
            .OrderByDescending(g => g.Id)
            .ToListAsync(ct);
    }

    /// <summary>Última guía de transporte privado: sugiere placa/conductor en la nueva.</summary>
    public Task<GuiaRemision?> UltimoTransportePrivadoAsync(CancellationToken ct = default) => _db.GuiasRemision
        .AsNoTracking()
        .Where(g => (g.Modalidad == "02" || g.Tipo == "31") && g.Placa != null)
        .OrderByDescending(g => g.Id)
        .FirstOrDefaultAsync(ct);

    /// <summary>
    /// Read-only load with details and voucher; FirstAsync throws when the id does not exist.
    /// </summary>
    public Task<GuiaRemision> ObtenerAsync(long id, CancellationToken ct = default) => _db.GuiasRemision.AsNoTracking()
        .Include(g => g.Detalles).Include(g => g.Comprobante).FirstAsync(g => g.Id == id, ct);

    /// <summary>
    /// URL de consulta de la guía, tomada del primer cbc:DocumentDescription del CDR
    /// que sea una dirección; null si el CDR no la trae o no se puede leer.
    /// </summary>
    public static string? UrlDelCdr(byte[] cdrZip)
    {
        // Only zip and XML format errors are turned into null; other exceptions still reach the
        // caller.
        try
        {
            // The CDR is read entirely in memory from the byte array, without touching disk.
            using var zip = new ZipArchive(new MemoryStream(cdrZip), ZipArchiveMode.Read);
            // The first entry whose name ends in ".xml", in any case, is taken as the CDR
            // document.
            var entrada = zip.Entries.FirstOrDefault(e => e.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));
            if (entrada is null) return null;

            // XmlDocument is loaded from the entry's stream, which is closed right after loading.
            var doc = new XmlDocument();
            using (var s = entrada.Open()) doc.Load(s);

            // Elements are matched by local name in the UBL CommonBasicComponents namespace, so
            // the prefix used in the file does not matter. The first trimmed text starting with
            // "http", in any case, wins.
            return doc.GetElementsByTagName("DocumentDescription", "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2")
                .Cast<XmlNode>()
                .Select(n => n.InnerText.Trim())
                .FirstOrDefault(t => t.StartsWith("http", StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is InvalidDataException or XmlException)
        {
            // A damaged zip or malformed XML yields null, so ProcesarUnaAsync keeps the earlier
            // URL.
            return null;
        }
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null, and anything else is trimmed but keeps its case.
    /// </summary>
    internal static string? Recortar(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>Campos del transportista a mayúsculas, vacíos a null.</summary>
    internal static string? RecortarMayusculas(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim().ToUpperInvariant();
}
