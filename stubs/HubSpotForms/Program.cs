// Stand-in for HubSpot's form submission service, which can't be had here. It takes the submissions
// that HubSpotFormClient posts (submittedAt, and fields of objectTypeId, name and value), refuses with
// 400 one whose required registration field is empty or whose email is no address, and keeps each
// accepted submission as one JSON line appended to the file named by the setting SubmissionsFile
// (default: submissions.jsonl beside the program), prints it, and answers 200.
// Start: dotnet run --project stubs/HubSpotForms -- --urls http://127.0.0.1:5080
using System.Net.Mail;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var submissionsFile = app.Configuration["SubmissionsFile"] ?? Path.Combine(AppContext.BaseDirectory, "submissions.jsonl");
var submissionsFileLock = new object();
string[] requiredFields = ["firstname", "lastname", "email", "company", "jobtitle", "country"];

app.MapPost("/submissions/v3/integration/submit/{portalId}/{formGuid}", (string portalId, string formGuid, FormSubmission submission) =>
{
    var values = new Dictionary<string, string?>();
    foreach (var field in submission.Fields ?? [])
    {
        if (!string.IsNullOrWhiteSpace(field.Name))
        {
            values[field.Name] = field.Value;
        }
    }

    var missing = requiredFields.Where(name => string.IsNullOrWhiteSpace(values.GetValueOrDefault(name))).ToList();
    if (missing.Count > 0)
    {
        return Results.BadRequest(new { status = "error", message = $"Required fields have no value: {string.Join(", ", missing)}." });
    }

    var email = values["email"]!.Trim();
    if (!MailAddress.TryCreate(email, out var address) || address.Address != email)
    {
        return Results.BadRequest(new { status = "error", message = $"Email is not a valid address: {email}." });
    }

    var accepted = new { portalId, formGuid, submittedAt = submission.SubmittedAt, fields = values };
    var line = JsonSerializer.Serialize(accepted);
    lock (submissionsFileLock)
    {
        File.AppendAllText(submissionsFile, line + Environment.NewLine);
    }

    Console.WriteLine(line);
    return Results.Ok(accepted);
});

app.Run();

internal sealed record FormSubmission(string? SubmittedAt, List<FormField>? Fields);

internal sealed record FormField(string? ObjectTypeId, string? Name, string? Value);
