// STAND-IN for SUNAT's web services (billService SOAP and the REST API for dispatch guides), for
// tests and local runs only; see ServidorSunat.cs. It is NOT SUNAT.
// Start: dotnet run --project stubs/SunatStandIn -- --urls http://127.0.0.1:PORT
namespace SunatStandIn;

public static class Program
{
    public static async Task Main(string[] args)
    {
        var url = "http://127.0.0.1:5080";
        for (var i = 0; i < args.Length - 1; i++)
            if (args[i] == "--urls") url = args[i + 1].Split(';')[0];
        using var servidor = ServidorSunat.Iniciar(url, eco: true);
        Console.WriteLine($"Stand-in de SUNAT (billService y API GRE) escuchando en {servidor.UrlBase}. Ctrl+C para terminar.");
        var fin = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; fin.TrySetResult(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => fin.TrySetResult();
        await fin.Task;
    }
}
