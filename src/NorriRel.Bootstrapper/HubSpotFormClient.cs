/*
 * Sends one installation registration to a HubSpot form-submission endpoint. SubmitAsync checks
 * that the email parses and that its domain resolves, then posts a JSON body holding a millisecond
 * timestamp and the fields built by BuildFields. Bad input, an unresolvable domain and a
 * non-success HTTP status all surface as InvalidOperationException carrying a user-facing message,
 * so a caller has one exception type to catch for these. The parameterless constructor uses a
 * shared HttpClient, a DNS lookup and an endpoint that an environment variable can override, while
 * the other constructor takes all three from the caller.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace NorriRel.Bootstrapper;

internal sealed class HubSpotFormClient
{
    /// <summary>
    /// Every instance built by the parameterless constructor reuses this client, and its 20-second
    /// timeout caps each submission.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(20)
    };
    /// <summary>
    /// Web defaults give camelCase names, so HubSpotFormField serializes as objectTypeId, name and
    /// value.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    internal const string PortalId = "YOUR_HUBSPOT_PORTAL_ID";
    internal const string FormGuid = "YOUR_HUBSPOT_FORM_GUID";
    internal const string ContactOrigin = "Ativação de instalação Community";
    internal const string TermsVersion = "2026-08-13";
    private const string DefaultSubmissionUrl =
        $"https://api.hsforms.com/submissions/v3/integration/submit/{PortalId}/{FormGuid}";

    private readonly HttpClient httpClient;
    /// <summary>
    /// Returning false makes SubmitAsync reject the address before any HTTP request is sent.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<bool>> domainResolver;
    private readonly string submissionUrl;

    internal HubSpotFormClient()
        : this(SharedHttpClient, ResolveDomainAsync, ResolveSubmissionUrl())
    {
    }

    internal HubSpotFormClient(
        HttpClient httpClient,
        Func<string, CancellationToken, Task<bool>> domainResolver,
        string submissionUrl)
    {
        this.httpClient = httpClient;
        this.domainResolver = domainResolver;
        this.submissionUrl = submissionUrl;
    }

    internal async Task SubmitAsync(
        RegistrationData registrationData,
        CancellationToken cancellationToken = default)
    {
        var domain = ExtractEmailDomain(registrationData.Email);
        // The domain check runs before posting, so an address whose domain does not resolve never
        // reaches the form service.
        if (!await domainResolver(domain, cancellationToken))
        {
            throw new InvalidOperationException(
                "We could not verify this email address. Check for typos or use another address.");
        }

        var submission = new
        {
            submittedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(),
            fields = BuildFields(registrationData)
        };
        using var response = await httpClient.PostAsJsonAsync(
            submissionUrl,
            submission,
            JsonOptions,
            cancellationToken);
        // The using declaration disposes the response on both the success and the failure path.
        if (response.IsSuccessStatusCode) return;

        throw new InvalidOperationException(BuildSubmissionError(response.StatusCode));
    }

    /// <summary>
    /// Each value is trimmed by Field. MarketingOptIn becomes the string "true" or "false", and the
    /// terms version and contact origin come from constants rather than from registrationData.
    /// </summary>
    internal static IReadOnlyList<HubSpotFormField> BuildFields(RegistrationData registrationData)
    {
        return
        [
            Field("firstname", registrationData.FirstName),
            Field("lastname", registrationData.LastName),
            Field("email", registrationData.Email),
            Field("company", registrationData.Company),
            Field("jobtitle", registrationData.JobTitle),
            Field("country", registrationData.DeclaredCountry),
            Field("peltevo_community_usage_type", registrationData.UsageType),
            Field("peltevo_community_product_version", registrationData.ProductVersion),
            Field("peltevo_community_installer_version", registrationData.InstallerVersion),
            Field("peltevo_community_operating_system", registrationData.OperatingSystem),
            Field("peltevo_community_locale", registrationData.Locale),
            Field("peltevo_community_terms_version", TermsVersion),
            Field("peltevo_community_marketing_opt_in", registrationData.MarketingOptIn ? "true" : "false"),
            Field("origem_do_contato", ContactOrigin)
        ];
    }

    internal static string ExtractEmailDomain(string email)
    {
        try
        {
            var address = new MailAddress(email.Trim());
            if (!string.Equals(address.Address, email.Trim(), StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(address.Host) ||
                !address.Host.Contains('.'))
            {
                throw new FormatException();
            }

            return address.Host;
        }
        catch (FormatException)
        {
            // Both parser errors and the checks above end here as FormatException, so the caller
            // sees the same exception type that SubmitAsync uses.
            throw new InvalidOperationException("Enter a valid email address.");
        }
    }

    private static HubSpotFormField Field(string name, string value)
    {
        return new(ObjectTypeId: "0-1", Name: name, Value: value.Trim());
    }

    private static async Task<bool> ResolveDomainAsync(
        string domain,
        CancellationToken cancellationToken)
    {
        try
        {
            // Any nonzero count of addresses means the domain resolves. A SocketException, such as
            // an unknown host, maps to false, and other exceptions, including cancellation,
            // propagate to the caller.
            var addresses = await Dns.GetHostAddressesAsync(domain, cancellationToken);
            return addresses.Length > 0;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    private static string ResolveSubmissionUrl()
    {
        var overrideUrl = Environment.GetEnvironmentVariable("PELTEVO_COMMUNITY_HUBSPOT_FORM_URL");
        // A blank or whitespace-only variable falls back to the built-in endpoint, and any other
        // value is trimmed before use.
        return string.IsNullOrWhiteSpace(overrideUrl)
            ? DefaultSubmissionUrl
            : overrideUrl.Trim();
    }

    private static string BuildSubmissionError(HttpStatusCode statusCode)
    {
        // Status 400 and 429 get specific messages, and any code of 500 or above reads as
        // unavailable. Anything else shows its number; for example, 403 yields "(HTTP 403)".
        return statusCode switch
        {
            HttpStatusCode.BadRequest =>
                "HubSpot rejected the registration data. Check the fields and try again.",
            HttpStatusCode.TooManyRequests =>
                "The registration service is temporarily busy. Wait a moment and try again.",
            _ when (int)statusCode >= 500 =>
                "The registration service is temporarily unavailable. Try again shortly.",
            _ =>
                $"The registration could not be completed (HTTP {(int)statusCode})."
        };
    }
}

internal sealed record HubSpotFormField(
    string ObjectTypeId,
    string Name,
    string Value);

/// <summary>
/// BuildFields sends each string here, plus the opt-in flag, as one form field.
/// </summary>
internal sealed record RegistrationData(
    string FirstName,
    string LastName,
    string Email,
    string Company,
    string JobTitle,
    string DeclaredCountry,
    string UsageType,
    string Locale,
    string ProductVersion,
    string InstallerVersion,
    string OperatingSystem,
    bool MarketingOptIn);
