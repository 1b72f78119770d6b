/*
 * Tests HubSpotFormClient in two ways. One test posts a real registration to a loopback
 * HttpListener, reached through the PELTEVO_COMMUNITY_HUBSPOT_FORM_URL variable, and checks the
 * JSON it receives. The others inject a RecordingHandler and a domain-check delegate, so refused
 * statuses and email checks run without a network. BuildFields and ExtractEmailDomain are also
 * called directly as static helpers.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using NorriRel.Bootstrapper;

namespace NorriRel.Bootstrapper.Tests;

public class HubSpotFormClientTests
{
    /// <summary>
    /// Shared input. The padded first name lets the first test check trimming, and the loopback-IP
    /// email lets it check that such an address is sent unchanged.
    /// </summary>
    private static readonly RegistrationData Registration = new(
        " Ana ", "Souza", "ana@127.0.0.1", "Norri Ltda", "Planner", "Brasil",
        "education", "pt-BR", "1.2.3", "1.2.4", "Windows 11", MarketingOptIn: true);

    [Fact]
    public async Task RegistrationPostsTheFormFieldsToTheConfiguredEndpoint()
    {
        // Binding port 0 makes the OS pick a free port; the probe is stopped at once so
        // HttpListener can bind that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Serves exactly one request: it reads the whole body, closes the response with its
        // default 200 so SubmitAsync can finish, and returns the path with the parsed JSON.
        var received = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            using var reader = new StreamReader(context.Request.InputStream);
            var body = await reader.ReadToEndAsync();
            context.Response.Close();
            return (context.Request.Url!.AbsolutePath, Json: JsonDocument.Parse(body));
        });

        // The surrounding spaces check that the client trims the configured URL. The finally block
        // clears the variable so later tests do not post here.
        Environment.SetEnvironmentVariable("PELTEVO_COMMUNITY_HUBSPOT_FORM_URL", $" http://127.0.0.1:{port}/submit/p/f ");
        try
        {
            await new HubSpotFormClient().SubmitAsync(Registration);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PELTEVO_COMMUNITY_HUBSPOT_FORM_URL", null);
        }

        var (path, json) = await received;
        // JsonDocument holds pooled memory, so it is disposed after the asserts.
        using (json)
        {
            Assert.Equal("/submit/p/f", path);
            Assert.True(long.TryParse(json.RootElement.GetProperty("submittedAt").GetString(), out _));
            var fields = json.RootElement.GetProperty("fields").EnumerateArray().ToList();
            Assert.All(fields, field => Assert.Equal("0-1", field.GetProperty("objectTypeId").GetString()));
            var values = fields.ToDictionary(
                field => field.GetProperty("name").GetString()!,
                field => field.GetProperty("value").GetString());
            // Expects the trimmed value of " Ana ".
            Assert.Equal("Ana", values["firstname"]);
            Assert.Equal("ana@127.0.0.1", values["email"]);
            Assert.Equal("Brasil", values["country"]);
            Assert.Equal("education", values["peltevo_community_usage_type"]);
            Assert.Equal("1.2.3", values["peltevo_community_product_version"]);
            Assert.Equal("1.2.4", values["peltevo_community_installer_version"]);
            Assert.Equal("pt-BR", values["peltevo_community_locale"]);
            Assert.Equal("true", values["peltevo_community_marketing_opt_in"]);
            Assert.Equal(HubSpotFormClient.TermsVersion, values["peltevo_community_terms_version"]);
            Assert.Equal(HubSpotFormClient.ContactOrigin, values["origem_do_contato"]);
        }

        // Opting out must still send the field, with the value "false".
        var declined = HubSpotFormClient.BuildFields(Registration with { MarketingOptIn = false });
        Assert.Equal("false", declined.Single(field => field.Name == "peltevo_community_marketing_opt_in").Value);
    }

    [Theory]
    [InlineData(400, "HubSpot rejected the registration data. Check the fields and try again.")]
    [InlineData(429, "The registration service is temporarily busy. Wait a moment and try again.")]
    [InlineData(503, "The registration service is temporarily unavailable. Try again shortly.")]
    [InlineData(403, "The registration could not be completed (HTTP 403).")]
    public async Task RefusedSubmissionGivesTheMessageOfItsStatus(int status, string message)
    {
        // The handler answers every send with the given status, and the domain check always
        // passes, so only the status decides the outcome.
        var handler = new RecordingHandler((HttpStatusCode)status);
        var client = new HubSpotFormClient(new HttpClient(handler), (_, _) => Task.FromResult(true), "http://127.0.0.1/submit");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.SubmitAsync(Registration));

        Assert.Equal(message, error.Message);
        // Exactly one request means the client does not retry these statuses.
        Assert.Equal(1, handler.Requests);
    }

    [Fact]
    public async Task EmailWhoseDomainDoesNotResolveIsRefusedBeforePosting()
    {
        var handler = new RecordingHandler(HttpStatusCode.OK);
        string? askedDomain = null;
        var client = new HubSpotFormClient(
            new HttpClient(handler),
            (domain, _) => { askedDomain = domain; return Task.FromResult(false); },
            "http://127.0.0.1/submit");

        // The address is padded with spaces, yet the delegate must get the bare domain; because
        // the delegate returns false, no request may be sent.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => client.SubmitAsync(Registration with { Email = " ana@norri.example " }));

        Assert.Equal("We could not verify this email address. Check for typos or use another address.", error.Message);
        Assert.Equal("norri.example", askedDomain);
        Assert.Equal(0, handler.Requests);
    }

    [Theory]
    [InlineData("ana.norri.example")]
    [InlineData("Ana <ana@norri.example>")]
    [InlineData("ana@localhost")]
    public void MalformedEmailIsRefused(string email)
    {
        // A missing @, a display-name form and a single-label domain are each refused with the
        // same message.
        var error = Assert.Throws<InvalidOperationException>(() => HubSpotFormClient.ExtractEmailDomain(email));

        Assert.Equal("Enter a valid email address.", error.Message);
    }

    /// <summary>
    /// Counts SendAsync calls and returns a fixed status without touching the network.
    /// </summary>
    private sealed class RecordingHandler(HttpStatusCode status) : HttpMessageHandler
    {
        public int Requests { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests++;
            return Task.FromResult(new HttpResponseMessage(status));
        }
    }
}
