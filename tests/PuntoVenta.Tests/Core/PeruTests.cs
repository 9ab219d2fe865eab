/*
 * Checks the Peru-specific helpers one at a time: document number validation and type deduction,
 * amounts written in words for the legend, sol formatting and Lima time, TOTP code checks, report
 * column formatting, and reading a spreadsheet into rows of strings. The tests share no state.
 * Only the spreadsheet test writes a file, and it deletes that file in finally.
 */
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Reportes;
using PuntoVenta.Core.Seguridad;
using PuntoVenta.Core.Texto;
using Xunit;

namespace PuntoVenta.Tests.Nucleo;

public class PeruTests
{
    [Fact]
    public void Documentos_SeValidanPorTipo()
    {
        // 20131312955 passes and 20131312956 fails, and only the last digit differs, so the check
        // digit is what rejects the second number.
        Assert.True(ValidadorDocumento.EsRucValido("20131312955"));
        Assert.True(ValidadorDocumento.EsRucValido("20000000001"));
        Assert.False(ValidadorDocumento.EsRucValido("20131312956"));
        Assert.Equal("El RUC no es válido.", ValidadorDocumento.Validar("6", "20131312956"));
        Assert.Null(ValidadorDocumento.Validar("1", "45678912"));
        // Eight digits give type 1, while seven digits give no type at all.
        Assert.Equal("1", ValidadorDocumento.DeducirTipo("45678912"));
        Assert.Null(ValidadorDocumento.DeducirTipo("4567891"));
        // Blank input and a letter inside the number each return a message instead of null.
        Assert.NotNull(ValidadorDocumento.Validar("1", "  "));
        Assert.NotNull(ValidadorDocumento.Validar("1", "4567891A"));
    }

    [Fact]
    public void ImporteEnLetras_Leyenda()
    {
        Assert.Equal("SON: MIL DOSCIENTOS TREINTA Y CUATRO CON 50/100 SOLES", ImporteEnLetras.Convertir(1234.50m, "SOLES"));
        // VEINTIÚN is the shortened form used before MIL, 101 reads CIENTO UNO, and 05 keeps its
        // leading zero.
        Assert.Equal("SON: VEINTIÚN MIL CIENTO UNO CON 05/100 SOLES", ImporteEnLetras.Convertir(21101.05m, "SOLES"));
        // The empty thousands group is left out, and a bare hundred reads CIEN.
        Assert.Equal("SON: UN MILLÓN CIEN CON 00/100 SOLES", ImporteEnLetras.Convertir(1_000_100m, "SOLES"));
        Assert.Equal("SON: CERO CON 99/100 SOLES", ImporteEnLetras.Convertir(0.99m, "SOLES"));
    }

    [Fact]
    public void Regional_MontoEnSolesYHoraDeLima()
    {
        Assert.Equal("S/ 1,234.50", ConfiguracionRegional.FormatearMonto(1234.5m));
        // Lima is five hours behind UTC, and the small margin covers the time between the two
        // clock reads.
        Assert.InRange((DateTime.UtcNow - ConfiguracionRegional.AhoraLima()).TotalHours, 4.99, 5.01);
    }

    [Fact]
    public void Totp_RechazaCodigosQueNoSonDelSecreto()
    {
        // A five-character code and a code containing a letter are rejected whatever the current
        // time is.
        Assert.False(CodigoTotp.Validar("REEMPLAZAR_SECRETO_ACTIVACION", "12345"));
        Assert.False(CodigoTotp.Validar("REEMPLAZAR_SECRETO_ACTIVACION", "12a456"));
        // Of the 1,000,000 six-digit codes at most 3 (the time window) pass; both of these passing is out of reach.
        Assert.False(CodigoTotp.Validar("REEMPLAZAR_SECRETO_ACTIVACION", "000000") && CodigoTotp.Validar("REEMPLAZAR_SECRETO_ACTIVACION", "999999"));
    }

    [Fact]
    public void Reporte_FormateaSegunLaColumna()
    {
        var tabla = new TablaReporte("Ventas", null, [new("Fecha", TipoDato.Fecha), new("Cant.", TipoDato.Numero), new("Total", TipoDato.Moneda)]);
        tabla.Agregar(new DateOnly(2026, 3, 5), 2.5m, 1234.5m);

        // Dates print as dd/MM/yyyy, numbers print without forced decimals, and money prints with
        // a thousands separator and two decimals; only the date column is left-aligned.
        Assert.Equal(["05/03/2026", "2.5", "1,234.50"], tabla.Filas[0].Select((v, i) => tabla.Formatear(v, i)));
        Assert.Equal([false, true, true], tabla.Columnas.Select(c => c.Derecha));
    }

    [Fact]
    public void LectorTabla_LeeElExcelDigemid()
    {
        var ruta = Path.Combine(Path.GetTempPath(), $"digemid-{Guid.NewGuid():N}.xlsx");
        MiniExcelLibs.MiniExcel.SaveAs(ruta, new[] { new Dictionary<string, object> { ["Código DIGEMID"] = 1234, ["Nombre Comercial"] = "PARACETAMOL 500 mg" } });
        try
        {
            var filas = LectorTabla.Leer(ruta).ToList();

            // The first row holds the headers, and Normalizar lowercases them and strips accents,
            // so "Código DIGEMID" compares as "codigo digemid"; the numeric cell 1234 comes back
            // as the string "1234".
            Assert.Equal(["codigo digemid", "nombre comercial"], filas[0].Select(TextoBusqueda.Normalizar));
            Assert.Equal(["1234", "PARACETAMOL 500 mg"], filas[1]);
        }
        finally { File.Delete(ruta); }
    }
}
