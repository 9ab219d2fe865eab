/*
 * Builds and runs a modal WPF editor for a remittance-guide draft and then drives sending it to
 * SUNAT. The draft can come from a stored sales document, or a caller can pass one in.
 * MostrarAsync lays out a four-column grid of fields filled from the draft, toggles rows and
 * buttons as modality, motive and freight payer change, and fills fields from registered vehicles,
 * drivers and carriers or from document lookups. On emit, every control is copied back into the
 * draft, the service validates it, and it is registered or corrected. Only after the window closes
 * with a result does EnviarAhoraAsync submit and poll the guide, and the guide view is shown last.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Data.Servicios;
using PuntoVenta.Sunat;

namespace PuntoVenta.App.Modulos;

/// <summary>Edición, emisión y envío de guías de remisión.</summary>
internal static class GuiaRemisionDialog
{
    /// <summary>
    /// Arma el borrador desde un comprobante y abre el editor de la guía.
    /// </summary>
    public static async Task DesdeComprobanteAsync(Window owner, long comprobanteId)
    {
        BorradorGuia borrador;
        try
        {
            // The context lives only while the draft is built and is disposed before the editor
            // opens, so the dialog never holds this connection.
            await using var db = Sesion.NuevoContexto();
            borrador = await new ServicioGuiasRemision(db, Sesion.Configuracion)
                .DesdeComprobanteAsync(comprobanteId);
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException is turned into a message box and stops the flow; any
            // other exception propagates to the caller.
            MessageBox.Show(owner, ex.Message, "Guía de remisión");
            return;
        }

        // The returned guide is discarded here; MostrarAsync itself sends the guide and shows its
        // view when one is emitted.
        await MostrarAsync(owner, borrador);
    }

    /// <summary>
    /// Envía la guía a SUNAT y consulta su estado unas veces mientras siga en proceso.
    /// Devuelve el mensaje a mostrar al usuario.
    /// </summary>
    public static async Task<string> EnviarAhoraAsync(long guiaId)
    {
        var cfg = Sesion.Configuracion;
        await using var db = Sesion.NuevoContexto();
        var servicio = new ServicioGuiasRemision(db, cfg);
        // The configuration, API credential and certificate checks all return a message before
        // anything is sent, so the guide stays as it is in the database.
        if (!cfg.FacturacionElectronicaActiva)
            return "La facturación electrónica está desactivada (Configuración → SUNAT). "
                   + "La guía queda pendiente.";
        if (!servicio.ApiConfigurada)
            return "Falta registrar el client_id y client_secret de la API de guías "
                   + "(Configuración → SUNAT). La guía queda pendiente.";
        // A null certificate ends the flow with a message here; this call sits outside the try, so
        // its exceptions are not converted into a message.
        var certificado = Comprobantes.Certificado();
        if (certificado == null)
            return "No se pudo cargar el certificado digital. La guía queda pendiente.";

        try
        {
            // Called once before polling starts; an InvalidOperationException from it or from the
            // loop becomes the returned message.
            await servicio.ReintentarAsync(guiaId);
            var cliente = servicio.CrearCliente(Comprobantes.Http);
            // At most four processing rounds. If the state stays "enviado" every time, that is
            // four calls and four 3-second waits, about 12 seconds, and then the "still
            // processing" message is returned. Any other state ends the loop at once with its name
            // and SUNAT's response text.
            for (var intento = 0; intento < 4; intento++)
            {
                // Clearing the tracker makes each round materialize the row again from the
                // database instead of reusing the instance the previous round tracked.
                db.ChangeTracker.Clear();
                var guia = db.GuiasRemision.First(x => x.Id == guiaId);
                await servicio.ProcesarUnaAsync(guia, cliente, certificado);
                // "enviado" is the only state that keeps polling; every other state is reported
                // immediately.
                if (guia.EstadoSunat != "enviado")
                    return $"{guia.NumeroTexto}: {EstadoSunat.Nombre(guia.EstadoSunat)}. " +
                           guia.MensajeRespuesta;
                // The delay also runs after the fourth round, right before the fallback message.
                await Task.Delay(TimeSpan.FromSeconds(3));
            }
            return "SUNAT recibió la guía y aún la está procesando. El estado se actualizará solo "
                   + "en unos minutos.";
        }
        catch (InvalidOperationException ex)
        {
            // Service failures come back as text, so callers always get a string to show and never
            // need a try of their own.
            return ex.Message;
        }
    }

    /// <summary>Editor de la guía; al emitir la envía a SUNAT y muestra su vista.</summary>
    /// <param name="guiaCorregir">Id de la guía que se corrige, o null para una guía nueva.</param>
    public static async Task<GuiaRemision?> MostrarAsync(
        Window owner, BorradorGuia b, long? guiaCorregir = null)
    {
        var cfg = Sesion.Configuracion;
        var esTransportista = b.EsTransportista;
        var titulo = esTransportista ? "guía de remisión transportista" : "guía de remisión";
        // The title says "Nueva" for a new guide and "Corregir" when a guide id is given, with the
        // carrier wording when the draft is a carrier guide.
        var v = Piezas.Ventana(owner, guiaCorregir == null ? $"Nueva {titulo}" : $"Corregir {titulo}",
            1080, 860);
        var raiz = new DockPanel { Margin = new Thickness(18, 12, 18, 12) };

        // Bloques: traslado · destinatario · transporte · bienes. Cada uno es un formulario.
        var grid = new Grid();
        // Four equal star columns; Campo places each field by a start column and a span within
        // these four.
        for (var i = 0; i < 4; i++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The row counter starts at -1 so that the first NuevaFila or Titulo produces row 0. Campo
        // always places controls in the current row, so every block must call NuevaFila first.
        var fila = -1;
        void NuevaFila()
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            fila++;
        }
        void Titulo(string titulo)
        {
            NuevaFila();
            var t = new TextBlock { Text = titulo, FontWeight = FontWeights.Bold,
                Foreground = Ui.Recurso("MarcaTexto"), Margin = new Thickness(0, 10, 0, 2) };
            Grid.SetRow(t, fila);
            Grid.SetColumnSpan(t, 4);
            grid.Children.Add(t);
        }

        // Wraps a label and a control in a panel positioned at the current row. The row index is
        // what AjustarVisibilidad later uses to hide whole rows.
        void Campo(int columna, int ancho, string etiqueta, UIElement control)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 0, 10, 4) };
            panel.Children.Add(Ui.Etiqueta(etiqueta));
            panel.Children.Add(control);
            Grid.SetRow(panel, fila);
            Grid.SetColumn(panel, columna);
            Grid.SetColumnSpan(panel, ancho);
            grid.Children.Add(panel);
            // Enter-to-advance is wired only for text boxes and combos, so buttons and date
            // pickers keep their own Enter handling.
            if (control is TextBox or ComboBox) Ui.EnterAvanza(control);
        }

        // ---- Traslado y motivo -----------------------------------------------
        var tiposDoc = new[] { ("6", "RUC"), ("1", "DNI"), ("4", "Carné de extranjería"), ("7", "Pasaporte") };

        // The draft stores modality as a code: "02" checks the private button and "01" the public
        // one. EmitirAsync writes back the same mapping.
        var privado = new RadioButton { Content = "Privado (vehículo propio)", GroupName = "modalidad",
            IsChecked = b.Modalidad == "02", Margin = new Thickness(0, 4, 14, 0) };
        var publico = new RadioButton { Content = "Público (empresa de transporte)", GroupName = "modalidad",
            IsChecked = b.Modalidad == "01", Margin = new Thickness(0, 4, 14, 0) };
        var m1l = new CheckBox { Content = "Auto o moto (categoría M1 / L): no pide placa ni conductor",
            IsChecked = b.VehiculoM1oL, Margin = new Thickness(0, 4, 0, 0) };

        Titulo("TRASLADO");
        NuevaFila();
        // Selection happens by code; a draft motive that matches no item leaves the combo empty.
        var motivoBox = TipoDocCombo(PuntoVenta.Sunat.MotivoTraslado.Todos, b.Motivo);
        var descripcionMotivo = Caja(b.DescripcionMotivo);
        // The draft keeps a DateOnly and the picker needs a DateTime, so midnight is attached.
        var inicio = new DatePicker { SelectedDate = b.FechaInicioTraslado.ToDateTime(TimeOnly.MinValue),
            FontSize = 14 };

        // Carrier guides show the issuer and its MTC registry in place of the motive fields; the
        // motive combo still exists and is read on emit.
        if (!esTransportista)
        {
            Campo(0, 2, "Motivo del traslado", motivoBox);
            Campo(2, 1, "Descripción (obligatoria si es \"Otros\")", descripcionMotivo);
        }
        else
        {
            // La empresa es el transportista: aquí no se elige motivo.
            var emisor = new TextBlock
            {
                Text = $"Emisor: {cfg.RazonSocial} · Registro MTC {(string.IsNullOrWhiteSpace(cfg.RegistroMtc) ? "(falta: Configuración → SUNAT)" : cfg.RegistroMtc)}",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 18, 10, 0)
            };
            Grid.SetRow(emisor, fila);
            Grid.SetColumnSpan(emisor, 3);
            grid.Children.Add(emisor);
        }
        Campo(3, 1, "Fecha de inicio del traslado", inicio);

        NuevaFila();
        // A zero or negative weight starts the box blank rather than showing "0". Non-zero values
        // are written in invariant format with up to three decimals, e.g. 12.5 shows as "12.5".
        var peso = Caja(b.PesoBrutoKg > 0
            ? b.PesoBrutoKg.ToString("0.###", CultureInfo.InvariantCulture) : "");
        // A null bundle count gives a null string, which Caja turns into an empty box.
        var bultos = Caja(b.Bultos?.ToString());
        var observacion = Caja(b.Observacion);
        Campo(0, 1, "Peso bruto total (kg) *", peso);
        Campo(1, 1, "Bultos (opcional)", bultos);
        Campo(2, 2, "Observación", observacion);

        // ---- Destinatario ------------------------------------------------------
        Titulo("DESTINATARIO");
        NuevaFila();
        // Document types pair a code with a label; the code is what is stored and compared, e.g.
        // "6" for RUC.
        var tipoDestino = TipoDocCombo(tiposDoc, b.DestinatarioTipoDoc);
        var docDestino = Caja(b.DestinatarioNumDoc);
        var nombreDestino = Caja(b.DestinatarioNombre, mayusculas: true);
        var consultar = new Button { Content = "Consultar", Margin = new Thickness(0, 18, 10, 4) };
        Campo(0, 1, "Tipo de documento", tipoDestino);
        var nroDestino = new DockPanel();
        DockPanel.SetDock(consultar, Dock.Right);
        consultar.Margin = new Thickness(6, 0, 0, 0);
        nroDestino.Children.Add(consultar);
        nroDestino.Children.Add(docDestino);
        Campo(1, 1, "Número", nroDestino);
        Campo(2, 2, "Nombre o razón social", nombreDestino);

        // ---- Transporte ----------------------------------------------------------
        var tipoRemitente = TipoDocCombo(tiposDoc, b.RemitenteTipoDoc);
        var docRemitente = Caja(b.RemitenteNumDoc);
        var nombreRemitente = Caja(b.RemitenteNombre, mayusculas: true);
        var elegirRemitente = new Button { Content = "Consultar", Margin = new Thickness(6, 0, 0, 0) };
        var pagador = TipoDocCombo(PuntoVenta.Sunat.PagadorFlete.Todos, b.PagadorFlete);
        var tipoPagador = TipoDocCombo(tiposDoc, b.PagadorTipoDoc);
        var docPagador = Caja(b.PagadorNumDoc);
        var nombrePagador = Caja(b.PagadorNombre, mayusculas: true);

        // Sender and freight blocks are added only for carrier guides; for other guides their
        // controls are created but never placed in the grid.
        if (esTransportista)
        {
            Titulo("REMITENTE (quien le entrega la mercadería)");
            NuevaFila();
            Campo(0, 1, "Tipo de documento", tipoRemitente);
            var nroRemitente = new DockPanel();
            DockPanel.SetDock(elegirRemitente, Dock.Right);
            nroRemitente.Children.Add(elegirRemitente);
            nroRemitente.Children.Add(docRemitente);
            Campo(1, 1, "Número", nroRemitente);
            Campo(2, 2, "Nombre o razón social", nombreRemitente);

            Titulo("FLETE");
            NuevaFila();
            Campo(0, 1, "Flete a cargo de", pagador);
            Campo(1, 1, "Doc. del pagador (si no es el remitente)", tipoPagador);
            Campo(2, 1, "Número", docPagador);
            Campo(3, 1, "Nombre o razón social", nombrePagador);
        }

        Titulo("PUNTOS DE PARTIDA Y LLEGADA (ubigeo INEI de 6 dígitos, p. ej. 150101 Lima Cercado)");
        NuevaFila();
        var ubigeoPartida = Caja(b.PartidaUbigeo);
        var dirPartida = Caja(b.PartidaDireccion, mayusculas: true);
        Campo(0, 1, "Ubigeo de partida", ubigeoPartida);
        Campo(1, 3, "Dirección de partida", dirPartida);
        NuevaFila();
        // When the draft has no arrival ubigeo, the configured one is used as the starting value.
        var ubigeoLlegada = Caja(string.IsNullOrWhiteSpace(b.LlegadaUbigeo) ? cfg.Ubigeo : b.LlegadaUbigeo);
        var dirLlegada = Caja(b.LlegadaDireccion, mayusculas: true);
        Campo(0, 1, "Ubigeo de llegada", ubigeoLlegada);
        Campo(1, 3, "Dirección de llegada", dirLlegada);

        Titulo("TRANSPORTE");
        NuevaFila();

        // ---- Modalidad y vehículo --------------------------------------------------
        var modalidadFila = new WrapPanel();
        // Only non-carrier guides can choose modality or M1/L. A carrier is forced to private
        // without M1/L, so the driver rows always stay visible for it.
        if (!esTransportista)
        {
            modalidadFila.Children.Add(privado);
            modalidadFila.Children.Add(publico);
            modalidadFila.Children.Add(m1l);
        }
        else
        {
            // Un transportista solo lleva vehículo propio.
            privado.IsChecked = true;
            m1l.IsChecked = false;
        }
        var elegirVehiculo = new Button { Content = "Elegir vehículo (F7)",
            Margin = new Thickness(14, 2, 6, 0) };
        var elegirConductor = new Button { Content = "Elegir conductor (F8)",
            Margin = new Thickness(0, 2, 6, 0) };
        var elegirTransportista = new Button { Content = "Elegir transportista (F7)",
            Margin = new Thickness(0, 2, 6, 0) };
        modalidadFila.Children.Add(elegirVehiculo);
        modalidadFila.Children.Add(elegirConductor);
        modalidadFila.Children.Add(elegirTransportista);
        Campo(0, 4, esTransportista ? "Vehículo y conductor" : "Modalidad", modalidadFila);

        NuevaFila();
        var placa = Caja(b.Placa, mayusculas: true);
        // Drivers cannot be identified by RUC, so the first document type is dropped from their
        // list.
        var tipoConductor = TipoDocCombo(tiposDoc.Skip(1), b.ConductorTipoDoc);
        var docConductor = Caja(b.ConductorNumDoc);
        var licencia = Caja(b.ConductorLicencia, mayusculas: true);
        Campo(0, 1, "Placa", placa);
        Campo(1, 1, "Doc. del conductor", tipoConductor);
        Campo(2, 1, "Número", docConductor);
        Campo(3, 1, "Licencia de conducir", licencia);
        // Row numbers are captured right after each block is placed. For a non-carrier guide this
        // gives 10 for plate and licence, 11 for driver names and 12 for the carrier row; a
        // carrier guide adds five rows before them.
        var filaPrivado1 = fila;

        NuevaFila();
        var nombresConductor = Caja(b.ConductorNombres, mayusculas: true);
        var apellidosConductor = Caja(b.ConductorApellidos, mayusculas: true);
        Campo(0, 2, "Nombres del conductor", nombresConductor);
        Campo(2, 2, "Apellidos del conductor", apellidosConductor);
        var filaPrivado2 = fila;

        // Solo el transportista anota su TUC y la placa secundaria.
        TextBox? tuc = null;
        TextBox? placaSecundaria = null;
        // The TUC and secondary plate boxes exist only for carrier guides; every later use is
        // inside a carrier-only branch, which is why the null-forgiving accesses hold.
        if (esTransportista)
        {
            NuevaFila();
            tuc = Caja(b.Tuc, mayusculas: true);
            placaSecundaria = Caja(b.PlacaSecundaria, mayusculas: true);
            Campo(0, 2, "TUC / certificado de habilitación vehicular (MTC)", tuc);
            Campo(2, 1, "Placa secundaria (carreta, opcional)", placaSecundaria);
        }
        NuevaFila();

        var rucTransportista = Caja(b.TransportistaRuc);
        var razonTransportista = Caja(b.TransportistaRazonSocial, mayusculas: true);
        var mtc = Caja(b.TransportistaRegistroMtc, mayusculas: true);
        Campo(0, 1, "RUC del transportista", rucTransportista);
        Campo(1, 2, "Razón social del transportista", razonTransportista);
        Campo(3, 1, "Registro MTC", mtc);
        // The carrier row sits after the optional TUC row, so its index differs between the two
        // kinds of guide.
        var filaPublico = fila;

        // Recomputes row visibility, pick buttons and enabled states from the current controls; it
        // is cheap to call repeatedly. Private rows show only for private transport without M1/L,
        // and the carrier row only for public transport without M1/L, so checking M1/L hides both.
        void AjustarVisibilidad()
        {
            var esPrivado = esTransportista || privado.IsChecked == true;
            foreach (UIElement hijo in grid.Children)
            {
                var r = Grid.GetRow(hijo);
                // Every child in a captured row is toggled, labels included, because each field
                // panel carries its own row index.
                if (r == filaPrivado1 || r == filaPrivado2)
                    hijo.Visibility = esPrivado && m1l.IsChecked != true ? Visibility.Visible : Visibility.Collapsed;
                if (r == filaPublico)
                    hijo.Visibility = !esPrivado && m1l.IsChecked != true ? Visibility.Visible : Visibility.Collapsed;
            }
            // The pick buttons follow the same rule as the rows they fill.
            elegirVehiculo.Visibility = elegirConductor.Visibility =
                esPrivado && m1l.IsChecked != true ? Visibility.Visible : Visibility.Collapsed;
            elegirTransportista.Visibility = !esPrivado && m1l.IsChecked != true ? Visibility.Visible : Visibility.Collapsed;

            // Los datos del pagador solo se piden si el flete no es del remitente.
            var esOtro = (pagador.SelectedValue as string) != "Remitente";
            // The payer's document fields are enabled whenever the payer is anything other than
            // "Remitente", including when nothing is selected.
            foreach (UIElement control in new UIElement[] { tipoPagador, docPagador, nombrePagador })
                control.IsEnabled = esOtro;

            // Carrier guides have no motive, so the recipient rule below applies only to the other
            // kind.
            if (esTransportista) return;

            // Si el motivo indica que el destinatario es el mismo remitente, se usan los datos de la empresa.
            var esRemitente = PuntoVenta.Sunat.MotivoTraslado.DestinatarioEsRemitente(
                motivoBox.SelectedValue as string);
            foreach (UIElement control in new UIElement[]
                     { tipoDestino, docDestino, nombreDestino, consultar })
                control.IsEnabled = !esRemitente;
            // When the motive makes the recipient the sender, the recipient fields are locked and
            // overwritten with the company's RUC and name. Switching back only unlocks them; the
            // company data stays until it is edited.
            if (esRemitente)
            {
                tipoDestino.SelectedValue = "6";
                docDestino.Text = cfg.Ruc;
                nombreDestino.Text = cfg.RazonSocial;
            }
        }
        // Only Checked is handled on the radios; in one group, checking one of them raises Checked
        // on that one, which covers both directions.
        privado.Checked += (_, _) => AjustarVisibilidad();
        publico.Checked += (_, _) => AjustarVisibilidad();
        m1l.Click += (_, _) => AjustarVisibilidad();
        motivoBox.SelectionChanged += (_, _) => AjustarVisibilidad();
        pagador.SelectionChanged += (_, _) => AjustarVisibilidad();
        // Vehículo, conductor y transportista se eligen de los registrados.
        async Task ElegirVehiculoAsync()
        {
            // Each pick opens its own short-lived context, so the dialog never keeps one open.
            await using var db = Sesion.NuevoContexto();
            var lista = await new ServicioTransporte(db).VehiculosAsync();
            var elegido = ElegirDeLista.Mostrar(v, "Vehículo", lista,
                x => $"{x.Placa}   {x.Marca} {x.Modelo}" + (x.Tuc == null ? "" : "   TUC " + x.Tuc),
                "Registre vehículos en Guías de remisión → Vehículos.");
            // Closing the picker without a choice leaves every field unchanged.
            if (elegido == null) return;
            placa.Text = elegido.Placa;
            // TUC and secondary plate are copied only for carrier guides, where those boxes exist;
            // missing values become empty text.
            if (esTransportista)
            {
                tuc!.Text = elegido.Tuc ?? "";
                placaSecundaria!.Text = elegido.PlacaSecundaria ?? "";
            }
        }

        async Task ElegirConductorAsync()
        {
            await using var db = Sesion.NuevoContexto();
            var lista = await new ServicioTransporte(db).ConductoresAsync();
            var elegido = ElegirDeLista.Mostrar(v, "Conductor", lista,
                x => $"{x.Apellidos}, {x.Nombres}   {x.NumDoc}   Lic. {x.Licencia}",
                "Registre conductores en Guías de remisión → Conductores.");
            if (elegido == null) return;
            // Picking a driver overwrites all five driver fields at once.
            tipoConductor.SelectedValue = elegido.TipoDoc;
            docConductor.Text = elegido.NumDoc;
            nombresConductor.Text = elegido.Nombres;
            apellidosConductor.Text = elegido.Apellidos;
            licencia.Text = elegido.Licencia;
        }

        async Task ElegirTransportistaAsync()
        {
            await using var db = Sesion.NuevoContexto();
            var lista = await new ServicioTransporte(db).TransportistasAsync();
            var elegido = ElegirDeLista.Mostrar(v, "Transportista", lista,
                x => $"{x.Ruc}   {x.RazonSocial}" + (x.RegistroMtc == null ? "" : "   MTC " + x.RegistroMtc),
                "Registre transportistas en Guías de remisión → Transportistas.");
            if (elegido == null) return;
            // A carrier without an MTC registry clears the field rather than keeping an older
            // value.
            rucTransportista.Text = elegido.Ruc;
            razonTransportista.Text = elegido.RazonSocial;
            mtc.Text = elegido.RegistroMtc ?? "";
        }
        elegirVehiculo.Click += async (_, _) => await ElegirVehiculoAsync();
        elegirConductor.Click += async (_, _) => await ElegirConductorAsync();
        elegirTransportista.Click += async (_, _) => await ElegirTransportistaAsync();

        // One shared message area serves lookup and emission errors; errorTexto is its text
        // element.
        var error = Ui.CajaMensaje(out var errorTexto);

        // Consulta el documento y completa el nombre, y la dirección y el ubigeo si se piden.
        async Task ConsultarAsync(TextBox numero, TextBox nombre, TextBox? direccion, TextBox? ubigeo)
        {
            // A blank number skips the service call silently.
            if (string.IsNullOrWhiteSpace(numero.Text)) return;
            var consulta = await new ServicioConsultaDocumento(Comprobantes.Http, cfg)
                .ConsultarAsync(numero.Text);
            // On failure the service's own error is shown when it gives one, else a generic
            // not-found message, and no field is touched.
            if (consulta.Datos == null) { Ui.MostrarError(error, errorTexto, consulta.Error ?? "No se encontró el documento."); return; }
            nombre.Text = consulta.Datos.Nombre;
            // The name is always overwritten, but an address is filled only when the box is empty
            // and the lookup returned one, so a typed address survives.
            if (direccion != null && string.IsNullOrWhiteSpace(direccion.Text)
                                  && !string.IsNullOrWhiteSpace(consulta.Datos.Direccion))
                direccion.Text = consulta.Datos.Direccion;
            // The ubigeo is replaced only by a result of exactly six characters.
            if (ubigeo != null && consulta.Datos.Ubigeo is { Length: 6 } u) ubigeo.Text = u;
        }
        // The sender lookup fills the departure address and ubigeo when used for a carrier guide;
        // the recipient lookup fills the arrival ones.
        elegirRemitente.Click += async (_, _) => await ConsultarAsync(docRemitente, nombreRemitente,
            esTransportista ? dirPartida : null, esTransportista ? ubigeoPartida : null);
        consultar.Click += async (_, _) =>
            await ConsultarAsync(docDestino, nombreDestino, dirLlegada, ubigeoLlegada);
        rucTransportista.LostFocus += async (_, _) =>
        {
            // Looking up the carrier on focus loss only when the RUC has 11 characters and no name
            // is typed yet avoids overwriting a name the user entered.
            if (rucTransportista.Text.Trim().Length == 11 && string.IsNullOrWhiteSpace(razonTransportista.Text))
                await ConsultarAsync(rucTransportista, razonTransportista, null, null);
        };

        // ---- Bienes a trasladar ----------------------------------------------
        var lineas = new ObservableCollection<LineaBorradorGuia>(b.Lineas);
        // The grid is bound to an observable copy of the draft lines, so adds and removes redraw
        // it; the draft gets the list back only in EmitirAsync.
        var bienes = Piezas.Tabla(28, 14);
        bienes.Height = 170;
        bienes.ItemsSource = lineas;
        Piezas.Columna(bienes, "Código", "Codigo", 130);
        Piezas.Columna(bienes, "Descripción", "Descripcion");
        Piezas.Columna(bienes, "Unidad", nameof(LineaBorradorGuia.UnidadMedida), 80);
        Piezas.Columna(bienes, "Cantidad", nameof(LineaBorradorGuia.Cantidad), 100,
            formato: "#,##0.###", derecha: true);

        void Agregar()
        {
            // Corrections keep their original goods, so adding is blocked here as well as on the
            // buttons.
            if (guiaCorregir != null) return;
            var p = BuscarProductoDialog.Mostrar(v, "");
            if (p == null) return;
            // Weighed products get 3 and 0.001 where other products get 0 and 1; the starting
            // value is 1 and the upper argument is 999999. Cancelling returns null and adds
            // nothing.
            var cantidad = EntradaNumeroDialog.Pedir(v, "Cantidad", p.Nombre, 1m,
                p.EsPesable ? 3 : 0, p.EsPesable ? 0.001m : 1, 999999);
            if (cantidad == null) return;
            lineas.Add(new LineaBorradorGuia(p.Id, p.Codigo, p.Nombre, p.UnidadMedida, cantidad.Value));
        }

        var agregarProducto = Piezas.Accion("\uE710", "Agregar producto", (_, _) => Agregar(), "F10");
        var quitarProducto = Piezas.Accion("\uE74D", "Quitar", (_, _) =>
        {
            if (bienes.SelectedItem is LineaBorradorGuia sel) lineas.Remove(sel);
        }, "SUPR");
        // The buttons are disabled for corrections; F10 and Delete are guarded separately in their
        // own handlers.
        if (guiaCorregir != null)
        {
            agregarProducto.IsEnabled = false;
            quitarProducto.IsEnabled = false;
        }

        var bloqueBienes = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var barra = new DockPanel { LastChildFill = false };
        barra.Children.Add(new TextBlock { Text = "BIENES A TRASLADAR", FontWeight = FontWeights.Bold,
            Foreground = Ui.Recurso("MarcaTexto"), VerticalAlignment = VerticalAlignment.Center });
        DockPanel.SetDock(quitarProducto, Dock.Right);
        DockPanel.SetDock(agregarProducto, Dock.Right);
        barra.Children.Add(quitarProducto);
        barra.Children.Add(agregarProducto);
        DockPanel.SetDock(barra, Dock.Top);
        bloqueBienes.Children.Add(barra);
        bloqueBienes.Children.Add(bienes);

        // ---- Error y acciones ---------------------------------------------------
        var pie = new DockPanel { Margin = new Thickness(0, 10, 0, 0), LastChildFill = false };
        pie.Children.Add(new TextBlock { Text = "Enter siguiente campo · F7 vehículo · F8 conductor · F10 agregar producto · F12 emitir · Esc cancelar",
            Foreground = Ui.Recurso("TintaSuave"), VerticalAlignment = VerticalAlignment.Center });
        // The primary button's label reflects whether a new guide is emitted or an existing one is
        // saved and resent.
        var emitir = new Button { Content = guiaCorregir == null
            ? "Emitir guía (F12)" : "Guardar y reenviar (F12)", Style = (Style)Application.Current
            .FindResource("Primario") };
        DockPanel.SetDock(emitir, Dock.Right);
        pie.Children.Add(emitir);
        var inferior = new StackPanel();
        inferior.Children.Add(error); inferior.Children.Add(pie);
        DockPanel.SetDock(inferior, Dock.Bottom);
        raiz.Children.Add(inferior);

        var cuerpo = new StackPanel();
        cuerpo.Children.Add(grid);
        cuerpo.Children.Add(bloqueBienes);
        raiz.Children.Add(new ScrollViewer { Content = cuerpo,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        v.Content = raiz;

        // Set by EmitirAsync before it closes the window with a true result; the code after
        // ShowDialog reads it.
        GuiaRemision? resultado = null;
        emitir.Click += async (_, _) => await EmitirAsync();
        v.PreviewKeyDown += async (_, e) =>
        {
            // While typing in the date box, only F12 is intercepted, so keys such as Escape and
            // Delete reach the date picker.
            if (e.OriginalSource is DatePickerTextBox && e.Key != Key.F12) return;
            switch (e.Key)
            {
                case Key.Escape:
                    e.Handled = true;
                    // Setting a false result closes the modal window, so ShowDialog returns and
                    // the method returns null.
                    v.DialogResult = false;
                    break;
                case Key.F12:
                    e.Handled = true;
                    // The enabled check keeps F12 from starting a second emission while one is
                    // running.
                    if (emitir.IsEnabled) await EmitirAsync();
                    break;
                case Key.F10:
                    e.Handled = true;
                    Agregar();
                    break;
                case Key.F7:
                    // F7 follows modality: private transport, which includes every carrier guide,
                    // picks a vehicle, and public transport picks a carrier.
                    if (esTransportista || privado.IsChecked == true)
                    {
                        e.Handled = true;
                        await ElegirVehiculoAsync();
                    }
                    else
                    {
                        e.Handled = true;
                        await ElegirTransportistaAsync();
                    }
                    break;
                case Key.F8:
                    e.Handled = true;
                    await ElegirConductorAsync();
                    break;
                case Key.Delete:
                    // Delete removes a line only while focus is inside the grid and not in a cell
                    // being edited, so Delete still edits text; a correction keeps its lines.
                    if (guiaCorregir == null && bienes.IsKeyboardFocusWithin && e.OriginalSource is not TextBox
                        && bienes.SelectedItem is LineaBorradorGuia sel)
                    {
                        e.Handled = true;
                        lineas.Remove(sel);
                    }
                    break;
            }
        };
        v.Loaded += async (_, _) =>
        {
            // Una guía nueva repite el último vehículo y conductor.
            if (guiaCorregir == null && string.IsNullOrWhiteSpace(b.Placa) && !b.VehiculoM1oL)
            {
                // Only a new guide whose draft has no plate and no M1/L flag is prefilled with the
                // most recent private transport's plate and driver.
                await using var db = Sesion.NuevoContexto();
                var ultimo = await new ServicioGuiasRemision(db, cfg).UltimoTransportePrivadoAsync();
                if (ultimo != null)
                {
                    placa.Text = ultimo.Placa;
                    tipoConductor.SelectedValue = ultimo.ConductorTipoDoc;
                    docConductor.Text = ultimo.ConductorNumDoc;
                    nombresConductor.Text = ultimo.ConductorNombres;
                    apellidosConductor.Text = ultimo.ConductorApellidos;
                    licencia.Text = ultimo.ConductorLicencia;
                }
            }
            // Run once after load so the rows match the initial radios, checkbox and combos before
            // any event fires.
            AjustarVisibilidad();
            (esTransportista && string.IsNullOrWhiteSpace(docRemitente.Text)
                ? docRemitente
                : string.IsNullOrWhiteSpace(docDestino.Text) ? docDestino : peso).Focus();
        };

        // ShowDialog blocks until the window closes; a cancel or a close without a result returns
        // null without sending anything.
        if (v.ShowDialog() != true || resultado == null) return null;
        // Sending happens only after the guide is saved and the window is closed, and its outcome
        // is folded into the confirmation message.
        var mensaje = await EnviarAhoraAsync(resultado.Id);
        MessageBox.Show(owner,
            $"Guía {resultado.NumeroTexto} {(guiaCorregir == null ? "emitida" : "corregida")}.\n\n{mensaje}",
            "Guía de remisión", MessageBoxButton.OK, MessageBoxImage.Information);
        await GuiaVistaDialog.MostrarAsync(owner, resultado.Id);
        return resultado;

        // Copies every control into the draft and asks the service to validate it. It then saves
        // the draft as a new guide or as a correction of the given id, closing the window only on
        // success.
        async Task EmitirAsync()
        {
            error.Visibility = Visibility.Collapsed;
            b.Motivo = (string)motivoBox.SelectedValue;
            b.DescripcionMotivo = descripcionMotivo.Text;
            // With no date picked, today is used.
            b.FechaInicioTraslado = DateOnly.FromDateTime(inicio.SelectedDate ?? DateTime.Today);
            // Unreadable weight text becomes 0, leaving validation to reject it; readable values
            // are rounded to three decimals, e.g. 12.34567 becomes 12.346.
            b.PesoBrutoKg = Math.Round(Numeros.TryLeer(peso.Text, out var p) ? p : 0m, 3);
            // Blank or non-integer bundle text is stored as null rather than zero.
            b.Bultos = int.TryParse(bultos.Text.Trim(), out var bulto) ? bulto : null;
            b.Observacion = observacion.Text;
            b.DestinatarioTipoDoc = (string)tipoDestino.SelectedValue;
            b.DestinatarioNumDoc = docDestino.Text.Trim();
            b.DestinatarioNombre = nombreDestino.Text.Trim();
            b.PartidaUbigeo = ubigeoPartida.Text.Trim();
            b.PartidaDireccion = dirPartida.Text.Trim();
            b.LlegadaUbigeo = ubigeoLlegada.Text.Trim();
            b.LlegadaDireccion = dirLlegada.Text.Trim();
            // Written back with the same code mapping used to set the radios.
            b.Modalidad = privado.IsChecked == true ? "02" : "01";
            b.VehiculoM1oL = m1l.IsChecked == true;
            b.Placa = placa.Text;
            b.ConductorTipoDoc = (string)tipoConductor.SelectedValue;
            b.ConductorNumDoc = docConductor.Text;
            b.ConductorNombres = nombresConductor.Text;
            b.ConductorApellidos = apellidosConductor.Text;
            b.ConductorLicencia = licencia.Text;
            b.TransportistaRuc = rucTransportista.Text;
            b.TransportistaRazonSocial = razonTransportista.Text;
            b.TransportistaRegistroMtc = mtc.Text;
            // Sender, payer, TUC and secondary plate are written only for carrier guides;
            // otherwise the draft keeps whatever values it already had.
            if (esTransportista)
            {
                b.RemitenteTipoDoc = (string)tipoRemitente.SelectedValue;
                b.RemitenteNumDoc = docRemitente.Text.Trim();
                b.RemitenteNombre = nombreRemitente.Text.Trim();
                b.PagadorFlete = (string)pagador.SelectedValue;
                b.PagadorTipoDoc = (string)tipoPagador.SelectedValue;
                b.PagadorNumDoc = docPagador.Text.Trim();
                b.PagadorNombre = nombrePagador.Text.Trim();
                b.Tuc = tuc!.Text;
                b.PlacaSecundaria = placaSecundaria!.Text;
            }
            // The draft receives a snapshot of the grid's lines at this moment.
            b.Lineas = lineas.ToList();

            // Disabled for the whole save, so neither the button nor F12 can trigger a second one.
            emitir.IsEnabled = false;
            try
            {
                await using var db = Sesion.NuevoContexto();
                var servicio = new ServicioGuiasRemision(db, cfg);
                // Validation returns one message per problem; any message stops the save and shows
                // them all, one per line.
                var faltan = servicio.Validar(b);
                if (faltan.Count > 0)
                {
                    Ui.MostrarError(error, errorTexto, string.Join("\n", faltan));
                    return;
                }
                // A correction updates the existing guide and reloads it, so resultado always
                // holds the stored guide either way.
                if (guiaCorregir != null)
                {
                    await servicio.CorregirAsync(guiaCorregir.Value, b, Sesion.Usuario.Id);
                    resultado = await servicio.ObtenerAsync(guiaCorregir.Value);
                }
                else
                    resultado = await servicio.RegistrarAsync(b, Sesion.Usuario.Id);
                // A true result closes the window, which lets the code after ShowDialog run.
                v.DialogResult = true;
            }
            catch (InvalidOperationException ex)
            {
                Ui.MostrarError(error, errorTexto, ex.Message);
            }
            finally
            {
                // Re-enabled on every path, including validation failures and exceptions, so the
                // user can retry.
                emitir.IsEnabled = true;
            }
        }
    }

    internal static TextBox Caja(string texto, bool mayusculas = false)
    {
        // A null text gives an empty box.
        var caja = new TextBox { Text = texto ?? "", FontSize = 15 };
        // Upper casing converts characters the user types, which keeps names, plates and addresses
        // in capitals.
        caja.CharacterCasing = mayusculas ? CharacterCasing.Upper : CharacterCasing.Normal;
        return caja;
    }

    internal static ComboBox TipoDocCombo(
        IEnumerable<(string valor, string etiqueta)> items, string? valor)
    {
        // Items are stored as tuples: Item2 is the shown label and Item1 is the code read through
        // SelectedValue.
        var combo = new ComboBox { DisplayMemberPath = "Item2", SelectedValuePath = "Item1", FontSize = 14 };
        foreach (var (v, e) in items) combo.Items.Add(Tuple.Create(v, e));
        // Selecting by code means a null or unknown code leaves nothing selected, and the later
        // string casts then yield null.
        combo.SelectedValue = valor;
        return combo;
    }
}
