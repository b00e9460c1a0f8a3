// Esempio: manda un comando al servizio Teltaren e stampa la risposta.
// dotnet run --project examples/ipc-client -- <Comando> [--kind K] [--path P] [--id G] [--ids a,b]
//     [--enabled true|false] [--after N] [--password X] [--token T]
using System.Text.Encodings.Web;
using System.Text.Json;
using Teltaren.Core;
using Teltaren.Core.Ipc;

if (args.Length == 0 || !Enum.TryParse<IpcCommand>(args[0], true, out var command))
{
    Console.Error.WriteLine("Uso: <Comando> [--kind K] [--path P] [--id G] [--ids a,b] [--enabled true|false] "
        + "[--after N] [--password X] [--token T]\nComandi: " + string.Join(", ", Enum.GetNames<IpcCommand>()));
    return 2;
}

var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
for (var i = 1; i + 1 < args.Length; i += 2)
    options[args[i].TrimStart('-')] = args[i + 1];
string? Option(string name) => options.GetValueOrDefault(name);

try
{
    var request = new IpcRequest(command,
        Kind: Option("kind") is { } kind ? Enum.Parse<ScanKind>(kind, true) : null,
        Id: Option("id") is { } id ? Guid.Parse(id) : null,
        Enabled: Option("enabled") is { } enabled ? bool.Parse(enabled) : null,
        // il servizio ha un'altra cartella corrente: il percorso gli arriva assoluto
        Path: Option("path") is { } path ? Path.GetFullPath(path) : null,
        After: Option("after") is { } after ? long.Parse(after) : null,
        Ids: Option("ids")?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
        Password: Option("password"),
        Token: Option("token"));
    var response = await new IpcClient().SendAsync(request);
    Console.WriteLine(JsonSerializer.Serialize(response, new JsonSerializerOptions(IpcPipe.Json)
        { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
    return response.Ok ? 0 : 1;
}
catch (Exception e) when (e is FormatException or ArgumentException or IOException or OperationCanceledException or TimeoutException)
{
    Console.Error.WriteLine("Errore: " + (e is OperationCanceledException ? "il servizio non risponde" : e.Message));
    return 1;
}
