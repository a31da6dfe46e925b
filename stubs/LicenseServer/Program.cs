// Stand-in for the licence server, which cannot be had here. It serves the paths DraviTraClient
// calls and refuses every licence: activation, deactivation, features, the key list and key
// generation answer 403; validation answers 200 with isValid false. Support tickets are accepted
// and logged. Start it with HTTPS on 127.0.0.1 (see the README) and point the client at it with
// DRAVITRA_BASEURL.
var app = WebApplication.Create(args);

IResult Refuse(string error, string message) =>
    Results.Json(new { error, message }, statusCode: StatusCodes.Status403Forbidden);

app.MapPost("/api/license/activate", () => Refuse("invalid_key", "Activation key is not valid."));
app.MapPost("/api/license/validate", () => Results.Json(new { isValid = false, status = "invalid" }));
app.MapPost("/api/license/deactivate", () => Refuse("not_activated", "No activation found for this key."));
app.MapPost("/api/license/features/csv", () => Refuse("invalid_key", "Activation key is not valid."));
app.MapGet("/api/license", () => Refuse("unauthorized", "Access token is not valid."));
app.MapPost("/api/activationkey/generate", () => Refuse("unauthorized", "Access token is not valid."));
app.MapPost("/api/support/ticket", async (HttpRequest request, ILogger<Program> logger) =>
{
    using var reader = new StreamReader(request.Body);
    logger.LogInformation("Support ticket: {Ticket}", await reader.ReadToEndAsync());
    return Results.Ok(new { received = true });
});

app.Run();
