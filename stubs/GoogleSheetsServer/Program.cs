// Stand-in for Google's servers (docs.google.com and sheets.googleapis.com), which cannot be reached
// here. It serves one spreadsheet from a folder of CSV files: each file is a sheet named after the
// file, the folder's name is the spreadsheet's title, and --id gives its spreadsheet id. It answers
// the paths GoogleSheetsDataSource calls: the edit page and the gviz CSV export of the public path,
// and the Sheets v4 spreadsheet and values reads of the sign-in path (any bearer token is taken);
// other ids answer 404. Kestrel serves them over HTTPS (--urls); --proxy names a plain HTTP proxy
// endpoint that tunnels every CONNECT to that HTTPS listener, so a client sent there by HTTPS_PROXY
// reaches this program when it asks for Google's hosts. See the README for how test.sh starts it.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using CsvHelper;

var app = WebApplication.Create(args);
var folder = Path.GetFullPath(app.Configuration["sheets"]!).TrimEnd('/');
var spreadsheetId = app.Configuration["id"]!;
var title = Path.GetFileName(folder);
var sheets = Directory.GetFiles(folder, "*.csv").Order()
    .ToDictionary(f => Path.GetFileNameWithoutExtension(f), f => (Csv: File.ReadAllText(f), Rows: ReadRows(f)));

IResult? Refuse(string id, HttpRequest request, bool signedIn) =>
    id != spreadsheetId ? Error(StatusCodes.Status404NotFound, "Requested entity was not found.")
    : signedIn && !request.Headers.Authorization.ToString().StartsWith("Bearer ")
        ? Error(StatusCodes.Status401Unauthorized, "Request is missing required authentication credential.")
        : null;

app.MapGet("/spreadsheets/d/{id}/edit", (string id, HttpRequest request) => Refuse(id, request, false)
    ?? Results.Content($"<html><head><title>{title} - Google Sheets</title></head><body>"
        + string.Concat(sheets.Keys.Select((name, i) => $"<div aria-label=\"{name}\" id=\"sheet-button-{i}\"></div>"))
        + "</body></html>", "text/html"));

app.MapGet("/spreadsheets/d/{id}/gviz/tq", (string id, string sheet, HttpRequest request) => Refuse(id, request, false)
    ?? (sheets.TryGetValue(sheet, out var data) ? Results.Text(data.Csv, "text/csv") : Results.NotFound()));

app.MapGet("/v4/spreadsheets/{id}", (string id, HttpRequest request) => Refuse(id, request, true)
    ?? Results.Json(new
    {
        spreadsheetId,
        properties = new { title },
        // A sheet's grid is larger than its data, as a new Google sheet's 1000 rows are.
        sheets = sheets.Select(s => new { properties = new { title = s.Key, gridProperties = new { rowCount = Math.Max(1000, s.Value.Rows.Count) } } })
    }));

// A range is a sheet name, quoted or not, optionally followed by rows such as !1:1.
app.MapGet("/v4/spreadsheets/{id}/values/{range}", (string id, string range, HttpRequest request) =>
{
    if (Refuse(id, request, true) is { } refused) return refused;
    var match = Regex.Match(range, @"^(?:'((?:[^']|'')*)'|([^'!]+))(?:!(\d+):(\d+))?$");
    var name = match.Groups[1].Success ? match.Groups[1].Value.Replace("''", "'") : match.Groups[2].Value;
    if (!match.Success || !sheets.TryGetValue(name, out var data))
        return Error(StatusCodes.Status400BadRequest, $"Unable to parse range: {range}");
    var rows = match.Groups[3].Success
        ? data.Rows.Skip(int.Parse(match.Groups[3].Value) - 1).Take(int.Parse(match.Groups[4].Value) - int.Parse(match.Groups[3].Value) + 1)
        : data.Rows;
    return Results.Json(new { range, majorDimension = "ROWS", values = rows });
});

await app.StartAsync();

var target = new Uri(app.Urls.First());
var proxy = new TcpListener(IPEndPoint.Parse(app.Configuration["proxy"]!));
proxy.Start();
app.Logger.LogInformation("Proxy on {Proxy} tunnels CONNECT to {Target}", proxy.LocalEndpoint, target);
_ = Task.Run(async () =>
{
    while (true) _ = Tunnel(await proxy.AcceptTcpClientAsync());
});
await app.WaitForShutdownAsync();

// Reads one proxy request; a CONNECT is answered 200 and joined to the HTTPS listener, anything else 405.
async Task Tunnel(TcpClient client)
{
    using (client)
    {
        var stream = client.GetStream();
        var head = new StringBuilder();
        var buffer = new byte[1];
        while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(buffer) == 1)
            head.Append((char)buffer[0]);
        if (!head.ToString().StartsWith("CONNECT "))
        {
            await stream.WriteAsync("HTTP/1.1 405 Method Not Allowed\r\nContent-Length: 0\r\n\r\n"u8.ToArray());
            return;
        }
        using var upstream = new TcpClient();
        await upstream.ConnectAsync(target.Host, target.Port);
        await stream.WriteAsync("HTTP/1.1 200 Connection Established\r\n\r\n"u8.ToArray());
        await Task.WhenAny(stream.CopyToAsync(upstream.GetStream()), upstream.GetStream().CopyToAsync(stream));
    }
}

static IResult Error(int code, string message) =>
    Results.Json(new { error = new { code, message } }, statusCode: code);

static List<string[]> ReadRows(string path)
{
    using var parser = new CsvParser(new StreamReader(path), CultureInfo.InvariantCulture);
    var rows = new List<string[]>();
    while (parser.Read()) rows.Add(parser.Record!);
    return rows;
}
