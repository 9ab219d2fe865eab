// STAND-IN, not the real services. A small local server that takes the place, on this machine,
// of the RUC/DNI lookup providers (apiperu.dev's POST shape and decolecta's GET shape) and of the
// WhatsApp senders (Meta Cloud API, UltraMsg, Evolution API) that ServicioConsultaDocumento and
// ServicioWhatsApp call. Lookups answer from the register in registro.json beside this file;
// messages and their PDFs are kept in a folder, with the ids the service reads.
// Start: dotnet run --project stubs/ConsultasWhatsApp -- --urls http://127.0.0.1:5081 --token TOKEN --carpeta /tmp/whatsapp
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PuntoVenta.Stubs.ConsultasWhatsApp;

public static class ServidorSimulado
{
    public static async Task Main(string[] args)
    {
        var opciones = new ConfigurationBuilder().AddCommandLine(args).Build();
        var app = Crear(opciones["urls"] ?? "http://127.0.0.1:5081", opciones["token"] ?? "token-local",
            opciones["carpeta"] ?? Path.Combine(Path.GetTempPath(), "whatsapp-simulado"));
        await app.RunAsync();
    }

    /// <summary>Builds the server on <paramref name="url"/>; only requests carrying
    /// <paramref name="token"/> are served, and sent messages are written to <paramref name="carpeta"/>.</summary>
    public static WebApplication Crear(string url, string token, string carpeta)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var registro = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "registro.json")))!;
        Directory.CreateDirectory(carpeta);

        bool Autorizado(HttpRequest r) =>
            r.Headers.Authorization.ToString() == "Bearer " + token || r.Headers["apikey"].ToString() == token;

        IResult Consultar(HttpRequest r, string tipo, string? numero)
        {
            if (!Autorizado(r)) return Results.Json(new { success = false, message = "Token inválido" }, statusCode: 401);
            var datos = numero is null ? null : registro[tipo]?[numero];
            if (datos is null) return Results.Json(new { success = false, message = "No se encontraron resultados" });
            var copia = datos.DeepClone().AsObject();
            copia[tipo == "dni" ? "numero" : "ruc"] = numero;
            if (tipo == "dni")
                copia["nombre_completo"] = $"{datos["nombres"]} {datos["apellido_paterno"]} {datos["apellido_materno"]}";
            return Results.Json(new JsonObject { ["success"] = true, ["data"] = copia });
        }

        // apiperu.dev: POST {base}/dni {"dni": "…"}  or  POST {base}/ruc {"ruc": "…"}
        foreach (var tipo in new[] { "dni", "ruc" })
            app.MapPost("/api/" + tipo, async (HttpRequest r) =>
            {
                var cuerpo = await JsonNode.ParseAsync(r.Body);
                return Consultar(r, tipo, cuerpo?[tipo]?.GetValue<string>());
            });
        // decolecta: GET {base}/reniec/dni?numero=…  or  GET {base}/sunat/ruc?numero=…
        app.MapGet("/reniec/dni", (HttpRequest r, string? numero) => Consultar(r, "dni", numero));
        app.MapGet("/sunat/ruc", (HttpRequest r, string? numero) => Consultar(r, "ruc", numero));

        string Guardar(string destino, string mensaje, byte[] pdf, string nombre)
        {
            var id = "wamid." + Guid.NewGuid().ToString("N");
            var dir = Directory.CreateDirectory(Path.Combine(carpeta, id)).FullName;
            File.WriteAllBytes(Path.Combine(dir, Path.GetFileName(nombre)), pdf);
            File.WriteAllText(Path.Combine(dir, "mensaje.json"),
                JsonSerializer.Serialize(new { para = destino, mensaje, archivo = nombre }));
            return id;
        }

        IResult NoAutorizado() => Results.Json(new { error = new { message = "Invalid OAuth access token." } }, statusCode: 401);

        // Meta Cloud API: the PDF is uploaded first, then sent to a number by its media id.
        var subidos = new System.Collections.Concurrent.ConcurrentDictionary<string, (byte[] Pdf, string Nombre)>();
        app.MapPost("/{version}/{telefonoId}/media", async (HttpRequest r) =>
        {
            if (!Autorizado(r)) return NoAutorizado();
            var form = await r.ReadFormAsync();
            var archivo = form.Files["file"];
            if (form["messaging_product"] != "whatsapp" || archivo is null)
                return Results.Json(new { error = new { message = "messaging_product and file are required" } }, statusCode: 400);
            using var ms = new MemoryStream();
            await archivo.CopyToAsync(ms);
            var id = Guid.NewGuid().ToString("N");
            subidos[id] = (ms.ToArray(), archivo.FileName);
            return Results.Json(new { id });
        }).DisableAntiforgery();
        app.MapPost("/{version}/{telefonoId}/messages", async (HttpRequest r) =>
        {
            if (!Autorizado(r)) return NoAutorizado();
            var cuerpo = (await JsonNode.ParseAsync(r.Body))!;
            var mediaId = cuerpo["document"]?["id"]?.GetValue<string>();
            if (mediaId is null || !subidos.TryRemove(mediaId, out var subido))
                return Results.Json(new { error = new { message = "Unknown media id" } }, statusCode: 400);
            var id = Guardar(cuerpo["to"]!.GetValue<string>(), cuerpo["document"]?["caption"]?.GetValue<string>() ?? "",
                subido.Pdf, cuerpo["document"]?["filename"]?.GetValue<string>() ?? subido.Nombre);
            return Results.Json(new { messaging_product = "whatsapp", messages = new[] { new { id } } });
        });

        // UltraMsg: the token travels in the body, the PDF as base64.
        app.MapPost("/{instancia}/messages/document", async (HttpRequest r) =>
        {
            var cuerpo = (await JsonNode.ParseAsync(r.Body))!;
            if (cuerpo["token"]?.GetValue<string>() != token) return Results.Json(new { error = "Wrong token" });
            var id = Guardar(cuerpo["to"]!.GetValue<string>(), cuerpo["caption"]?.GetValue<string>() ?? "",
                Convert.FromBase64String(cuerpo["document"]!.GetValue<string>()), cuerpo["filename"]!.GetValue<string>());
            return Results.Json(new { sent = "true", message = "ok", id });
        });

        // Evolution API: header apikey, the PDF as base64.
        app.MapPost("/message/sendMedia/{instancia}", async (HttpRequest r) =>
        {
            if (!Autorizado(r)) return Results.Json(new { status = 401, error = "Unauthorized" }, statusCode: 401);
            var cuerpo = (await JsonNode.ParseAsync(r.Body))!;
            var id = Guardar(cuerpo["number"]!.GetValue<string>(), cuerpo["caption"]?.GetValue<string>() ?? "",
                Convert.FromBase64String(cuerpo["media"]!.GetValue<string>()), cuerpo["fileName"]!.GetValue<string>());
            return Results.Json(new { key = new { id }, status = "PENDING" });
        });
        return app;
    }
}
