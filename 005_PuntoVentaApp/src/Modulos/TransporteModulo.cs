/*
 * Maintains the carrier, driver and vehicle catalogs as three switchable views. The constructor
 * registers one loader per view. Each loader opens its own context, reads active rows through
 * ServicioTransporte, rebuilds the shared _grid and its footer, and fills Tabla_ with the same
 * rows for reporting. Insert, the Nuevo and Editar buttons and double-click all go through
 * EditarAsync, which checks the permission, picks a form by the active view, then reloads that
 * view. Each form edits a copy of the record and saves it through GuardarAsync in a fresh context.
 */
namespace PuntoVenta.App.Modulos;

using PuntoVenta.App.Servicios;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Reportes;
using PuntoVenta.Data;
using PuntoVenta.Data.Servicios;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Wpf = System.Windows.Controls;

/// <summary>Mantenimiento de transportistas, conductores y vehículos para la guía de remisión.</summary>
public sealed class TransporteModulo : ModuloPeriodo
{
    public override string Titulo => "Transporte";

    /// <summary>
    /// Every loader replaces this, so handlers that read it at click time act on the grid currently
    /// shown.
    /// </summary>
    private System.Windows.Controls.DataGrid _grid = null!;

    /// <summary>
    /// Identity document choices for the driver form. The code is what gets stored in
    /// Conductor.TipoDoc, and the first entry is the fallback when no code matches.
    /// </summary>
    private static readonly (string Codigo, string Nombre)[] Documentos =
    [
        ("1", "DNI"), ("4", "Carné de extranjería"), ("7", "Pasaporte"),
    ];

    public TransporteModulo()
    {
        // Each tuple pairs an icon glyph and a label with the loader that builds that view.
        // EsVista later compares against these same method groups.
        Construir("TRANSPORTISTAS, CONDUCTORES Y VEHÍCULOS",
            ("\uE898", "Transportistas", TransportistasAsync),
            ("\uE77B", "Conductores", ConductoresAsync),
            ("\uE8D7", "Vehículos", VehiculosAsync));
        OcultarFechas();
    }

    /// <summary>
    /// Every time the module is shown, Vista reloads the active view.
    /// </summary>
    public override Task AlMostrarAsync() => Vista();

    public override async Task<bool> TeclaAsync(Key tecla, ModifierKeys mod)
    {
        // Unmodified Insert opens a blank form for the active view. Any other key or modifier
        // falls through to the base handling.
        if (mod == ModifierKeys.None && tecla == Key.Insert) { await EditarAsync(null); return true; }
        return await base.TeclaAsync(tecla, mod);
    }

    /// <summary>
    /// Takes a Transportista, Conductor or Vehiculo, or null for a new record. An object of the
    /// wrong type also becomes null through the as casts, so it opens a blank form.
    /// </summary>
    private async Task EditarAsync(object? existente)
    {
        // Users without the vender permission get a message, and nothing is opened or reloaded.
        if (!Sesion.Puede("vender")) { MessageBox.Show(Dueño, "Su usuario no puede editar datos de transporte.", Titulo); return; }
        // Any view that is neither carriers nor drivers is handled as the vehicle view.
        if (EsVista(TransportistasAsync)) await EditarTransportistaAsync(existente as Transportista);
        else if (EsVista(ConductoresAsync)) await EditarConductorAsync(existente as Conductor);
        else await EditarVehiculoAsync(existente as Vehiculo);
        // Runs after the form method returns and rebuilds the grid from the database.
        await Vista();
    }

    /// <summary>
    /// Footer for carriers and vehicles, whose grid rows are the entities themselves. Editar reads
    /// _grid when clicked and does nothing without a selection.
    /// </summary>
    private UIElement Pie() => ConPie(_grid,
        Piezas.Accion("\uE710", "Nuevo", async (_, _) => await EditarAsync(null), "INS", true),
        Piezas.Accion("\uE70F", "Editar", async (_, _) => { if (_grid?.SelectedItem is { } s) await EditarAsync(s); }));

    private async Task TransportistasAsync()
    {
        Subtitulo.Text = "Empresas de transporte (guía remitente con transporte público)";
        // Each load uses its own context, which the finally block disposes even if the query or
        // grid setup throws.
        var db = Sesion.NuevoContexto();
        try
        {
            // Asks the service with incluirInactivos false, so only rows it treats as active reach
            // the grid and report.
            var datos = await new ServicioTransporte(db).TransportistasAsync(incluirInactivos: false);
            _grid = Piezas.Tabla();
            Piezas.Columna(_grid, "RUC", nameof(Transportista.Ruc), 130);
            Piezas.Columna(_grid, "Razón social", nameof(Transportista.RazonSocial), 0);
            Piezas.Columna(_grid, "Registro MTC", nameof(Transportista.RegistroMtc), 160);
            Piezas.Columna(_grid, "Activo", nameof(Transportista.Activo), 80);
            _grid.ItemsSource = datos;
            // Double-click on the new grid does the same as Editar.
            _grid.MouseDoubleClick += async (_, _) => { if (_grid.SelectedItem is { } s) await EditarAsync(s); };
            Contenido.Content = Pie();
            // The report copy is titled with today's date as dd/MM/yyyy.
            Tabla_ = new TablaReporte("Transportistas", DateTime.Now.ToString("dd/MM/yyyy"),
                [new ColumnaReporte("RUC", TipoDato.Texto, 1), new ColumnaReporte("Razón social", TipoDato.Texto, 2), new ColumnaReporte("Registro MTC", TipoDato.Texto, 1)]);
            // Activo is left out of the report, so each row supplies three values to match the
            // three columns.
            foreach (var t in datos) Tabla_.Agregar(t.Ruc, t.RazonSocial, t.RegistroMtc);
        }
        finally { if (db is not null) await db.DisposeAsync(); }
    }

    private async Task ConductoresAsync()
    {
        Subtitulo.Text = "Conductores";
        var db = Sesion.NuevoContexto();
        try
        {
            // Rows are wrapped in FilaConductor so the grid shows joined document and name text
            // and Sí or No instead of raw fields.
            var datos = (await new ServicioTransporte(db).ConductoresAsync(incluirInactivos: false))
                .Select(c => new FilaConductor(c)).ToList();
            _grid = Piezas.Tabla();
            Piezas.Columna(_grid, "Documento", nameof(FilaConductor.Documento), 150);
            Piezas.Columna(_grid, "Apellidos y nombres", nameof(FilaConductor.Nombre), 0);
            Piezas.Columna(_grid, "Licencia", nameof(FilaConductor.Licencia), 130);
            Piezas.Columna(_grid, "Celular", nameof(FilaConductor.Telefono), 120);
            Piezas.Columna(_grid, "Activo", nameof(FilaConductor.Activo), 80);
            _grid.ItemsSource = datos;
            // Rows here are FilaConductor, so the wrapped Conductor is passed on. Passing the row
            // itself would fail the as Conductor cast in EditarAsync and open a blank form.
            _grid.MouseDoubleClick += async (_, _) => { if (_grid.SelectedItem is FilaConductor f) await EditarAsync(f.C); };
            // Builds its own footer instead of calling Pie, for the same unwrapping reason.
            Contenido.Content = ConPie(_grid,
                Piezas.Accion("\uE710", "Nuevo", async (_, _) => await EditarAsync(null), "INS", true),
                Piezas.Accion("\uE70F", "Editar", async (_, _) => { if (_grid.SelectedItem is FilaConductor f) await EditarAsync(f.C); }));
            Tabla_ = new TablaReporte("Conductores", DateTime.Now.ToString("dd/MM/yyyy"),
                [new ColumnaReporte("Documento", TipoDato.Texto, 1), new ColumnaReporte("Apellidos y nombres", TipoDato.Texto, 2),
                 new ColumnaReporte("Licencia", TipoDato.Texto, 1), new ColumnaReporte("Celular", TipoDato.Texto, 1)]);
            // The report gets the same formatted text the grid shows.
            foreach (var f in datos) Tabla_.Agregar(f.Documento, f.Nombre, f.Licencia, f.Telefono);
        }
        finally { if (db is not null) await db.DisposeAsync(); }
    }

    private async Task VehiculosAsync()
    {
        Subtitulo.Text = "Vehículos";
        var db = Sesion.NuevoContexto();
        try
        {
            var datos = await new ServicioTransporte(db).VehiculosAsync(incluirInactivos: false);
            _grid = Piezas.Tabla();
            Piezas.Columna(_grid, "Placa", nameof(Vehiculo.Placa), 110);
            Piezas.Columna(_grid, "Marca", nameof(Vehiculo.Marca), 150);
            Piezas.Columna(_grid, "Modelo", nameof(Vehiculo.Modelo), 0);
            Piezas.Columna(_grid, "TUC / cert. habilitación", nameof(Vehiculo.Tuc), 200);
            Piezas.Columna(_grid, "Placa secundaria", nameof(Vehiculo.PlacaSecundaria), 140);
            Piezas.Columna(_grid, "Activo", nameof(Vehiculo.Activo), 80);
            _grid.ItemsSource = datos;
            _grid.MouseDoubleClick += async (_, _) => { if (_grid.SelectedItem is { } s) await EditarAsync(s); };
            Contenido.Content = Pie();
            Tabla_ = new TablaReporte("Vehículos", DateTime.Now.ToString("dd/MM/yyyy"),
                [new ColumnaReporte("Placa", TipoDato.Texto, 1), new ColumnaReporte("Marca", TipoDato.Texto, 1),
                 new ColumnaReporte("Modelo", TipoDato.Texto, 1), new ColumnaReporte("TUC", TipoDato.Texto, 1), new ColumnaReporte("Placa secundaria", TipoDato.Texto, 1)]);
            foreach (var v in datos) Tabla_.Agregar(v.Placa, v.Marca, v.Modelo, v.Tuc, v.PlacaSecundaria);
        }
        finally { if (db is not null) await db.DisposeAsync(); }
    }

    private Task EditarTransportistaAsync(Transportista? existente)
    {
        // The form edits a copy, so the entity behind the grid row stays unchanged if the form is
        // closed without saving. Id and CreadoPor are carried over so they reach GuardarAsync
        // unchanged.
        var t = existente is null
            ? new Transportista()
            : new Transportista { Id = existente.Id, Ruc = existente.Ruc, RazonSocial = existente.RazonSocial,
                RegistroMtc = existente.RegistroMtc, Activo = existente.Activo, CreadoPor = existente.CreadoPor };
        var f = new Ficha(Dueño, existente is null ? "Nuevo transportista" : t.RazonSocial, 480);
        var ruc = f.Texto("RUC *", t.Ruc, 180);
        var razon = f.Texto("Razón social *", t.RazonSocial);
        var consultar = new Button { Content = "Consultar SUNAT", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
        // Places the lookup button directly below the RUC box rather than at the end of the panel.
        f.Panel.Children.Insert(f.Panel.Children.IndexOf(ruc) + 1, consultar);
        consultar.Click += async (_, _) =>
        {
            // Looks up whatever is typed in the RUC box. A hit overwrites only the razón social
            // text. A miss shows the service error, or a default message, inside the form.
            var r = await new ServicioConsultaDocumento(Comprobantes.Http, Sesion.Configuracion).ConsultarAsync(ruc.Text);
            if (r.Datos is null) f.Error(r.Error ?? "No se encontró el RUC.");
            else razon.Text = r.Datos.Nombre;
        };
        var mtc = f.Texto("Número de registro MTC", t.RegistroMtc);
        var activo = new CheckBox { Content = "Activo", IsChecked = t.Activo, Margin = new Thickness(0, 8, 0, 0) };
        f.Panel.Children.Add(activo);
        // Control values are copied into the entity only inside this save callback.
        f.Mostrar(async () =>
        {
            t.Ruc = ruc.Text;
            t.RazonSocial = razon.Text;
            t.RegistroMtc = mtc.Text;
            // Unchecked and indeterminate both save as inactive.
            t.Activo = activo.IsChecked == true;
            var db = Sesion.NuevoContexto();
            try
            {
                var error = await new ServicioTransporte(db).GuardarAsync(t);
                // A non-null message from GuardarAsync is thrown as an exception, so a rejected
                // record never reaches return true.
                if (error is not null) throw new InvalidOperationException(error);
            }
            finally { if (db is not null) await db.DisposeAsync(); }
            return true;
        }, ruc);
        // Returns at once after handing the callback to Mostrar; saving happens inside that
        // callback.
        return Task.CompletedTask;
    }

    private Task EditarConductorAsync(Conductor? existente)
    {
        var c = existente is null
            ? new Conductor()
            : new Conductor { Id = existente.Id, TipoDoc = existente.TipoDoc, NumDoc = existente.NumDoc,
                Nombres = existente.Nombres, Apellidos = existente.Apellidos, Licencia = existente.Licencia,
                Telefono = existente.Telefono, Activo = existente.Activo, CreadoPor = existente.CreadoPor };
        var f = new Ficha(Dueño, existente is null ? "Nuevo conductor" : $"{c.Nombres} {c.Apellidos}", 480);

        // Tuples let the list display Item2, the name, while Item1, the code, is what gets saved.
        var tipos = Documentos.Select(d => Tuple.Create(d.Codigo, d.Nombre)).ToList();
        // When no entry matches c.TipoDoc, the first entry is selected.
        var tipo = f.Lista("Tipo de documento", tipos, "Item2", tipos.FirstOrDefault(o => o.Item1 == c.TipoDoc) ?? tipos[0], false);
        var numero = f.Texto("Número *", c.NumDoc, 180);
        var reniec = new Button { Content = "Consultar RENIEC", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
        // Added before the name boxes, so the button sits right after the number field.
        f.Panel.Children.Add(reniec);
        var nombres = f.Texto("Nombres *", c.Nombres);
        var apellidos = f.Texto("Apellidos *", c.Apellidos);
        reniec.Click += async (_, _) =>
        {
            var r = await new ServicioConsultaDocumento(Comprobantes.Http, Sesion.Configuracion).ConsultarAsync(numero.Text);
            if (r.Datos is null) { f.Error(r.Error ?? "No se encontró el DNI."); return; }
            // The looked-up full name is split on spaces, ignoring repeated spaces.
            var partes = r.Datos.Nombre.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Up to two leading words become apellidos, always leaving at least one word for
            // nombres. For example, four words give Math.Min(2, 3) = 2, so the first two are
            // apellidos and the last two nombres. Two words give 1 and 1. A single word gives 0,
            // so apellidos is emptied.
            apellidos.Text = string.Join(' ', partes.Take(Math.Min(2, partes.Length - 1)));
            // Skips the same count that Take used, so every word lands in exactly one box.
            nombres.Text = string.Join(' ', partes.Skip(Math.Min(2, partes.Length - 1)));
        };

        var licencia = f.Texto("Licencia de conducir * (9 a 10 caracteres, p. ej. Q40404040)", c.Licencia, 220);
        var telefono = f.Texto("Celular", c.Telefono, 180);
        var activo = new CheckBox { Content = "Activo", IsChecked = c.Activo, Margin = new Thickness(0, 8, 0, 0) };
        f.Panel.Children.Add(activo);
        f.Mostrar(async () =>
        {
            // SelectedItem comes from tipos, so casting it back to Tuple<string, string> recovers
            // the code in Item1.
            c.TipoDoc = ((Tuple<string, string>)tipo.SelectedItem).Item1;
            c.NumDoc = numero.Text;
            c.Nombres = nombres.Text;
            c.Apellidos = apellidos.Text;
            c.Licencia = licencia.Text;
            c.Telefono = telefono.Text;
            c.Activo = activo.IsChecked == true;
            var db = Sesion.NuevoContexto();
            try
            {
                var error = await new ServicioTransporte(db).GuardarAsync(c);
                if (error is not null) throw new InvalidOperationException(error);
            }
            finally { if (db is not null) await db.DisposeAsync(); }
            return true;
        }, numero);
        return Task.CompletedTask;
    }

    private Task EditarVehiculoAsync(Vehiculo? existente)
    {
        // As with carriers, the form edits a copy, keeping Id and CreadoPor.
        var v = existente is null
            ? new Vehiculo()
            : new Vehiculo { Id = existente.Id, Placa = existente.Placa, Marca = existente.Marca, Modelo = existente.Modelo,
                Tuc = existente.Tuc, PlacaSecundaria = existente.PlacaSecundaria, Activo = existente.Activo, CreadoPor = existente.CreadoPor };
        var f = new Ficha(Dueño, existente is null ? "Nuevo vehículo" : v.Placa, 480);
        var placa = f.Texto("Placa *", v.Placa, 160);
        var marca = f.Texto("Marca", v.Marca);
        var modelo = f.Texto("Modelo", v.Modelo);
        var tuc = f.Texto("TUC o certificado de habilitación vehicular (guía transportista)", v.Tuc);
        var secundaria = f.Texto("Placa secundaria (carreta / semirremolque)", v.PlacaSecundaria, 160);
        var activo = new CheckBox { Content = "Activo", IsChecked = v.Activo, Margin = new Thickness(0, 8, 0, 0) };
        f.Panel.Children.Add(activo);
        f.Mostrar(async () =>
        {
            v.Placa = placa.Text;
            v.Marca = marca.Text;
            v.Modelo = modelo.Text;
            v.Tuc = tuc.Text;
            v.PlacaSecundaria = secundaria.Text;
            v.Activo = activo.IsChecked == true;
            var db = Sesion.NuevoContexto();
            try
            {
                // The same error-to-exception rule applies as in the other forms.
                var error = await new ServicioTransporte(db).GuardarAsync(v);
                if (error is not null) throw new InvalidOperationException(error);
            }
            finally { if (db is not null) await db.DisposeAsync(); }
            return true;
        }, placa);
        return Task.CompletedTask;
    }

    /// <summary>Conductor como fila de la lista.</summary>
    private sealed record FilaConductor(Conductor C)
    {
        /// <summary>
        /// NombreTipo turns the stored code into its label, which is placed before the number.
        /// </summary>
        public string Documento => $"{ValidadorDocumento.NombreTipo(C.TipoDoc)} {C.NumDoc}";
        public string Nombre => $"{C.Apellidos}, {C.Nombres}";
        public string Licencia => C.Licencia;
        /// <summary>
        /// A null phone is shown as an empty cell.
        /// </summary>
        public string Telefono => C.Telefono ?? "";
        /// <summary>
        /// Shown as Sí or No text instead of the boolean the other grids bind directly.
        /// </summary>
        public string Activo => C.Activo ? "Sí" : "No";
    }
}
