/*
 * HTTP Basic authentication handler that decodes the base64 credentials of the Authorization
 * header and compares them with the configured user name and password. A missing or non-Basic
 * header gives no result, leaving the decision to other schemes. Bad base64 or wrong credentials
 * fail. Success issues a principal with a single name claim, and a challenge adds the Basic
 * WWW-Authenticate header.
 */
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace CloudExport.App.Authentication
{
    /// <summary>
    /// HTTP Basic authentication against the settings BasicAuthentication:Username and BasicAuthentication:Password
    /// </summary>
    public class BasicAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
    {
        private readonly IConfiguration _configuration;

        public BasicAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger,
            UrlEncoder encoder, IConfiguration configuration) : base(options, logger, encoder)
        {
            _configuration = configuration;
        }

        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            // TryParse fails on an absent header, and a Basic header with no parameter is handled
            // the same way as no header.
            if (!AuthenticationHeaderValue.TryParse(Request.Headers.Authorization, out var header)
                || !"Basic".Equals(header.Scheme, StringComparison.OrdinalIgnoreCase) || header.Parameter == null)
                return Task.FromResult(AuthenticateResult.NoResult());

            string credentials;
            try
            {
                credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter));
            }
            catch (FormatException)
            {
                return Task.FromResult(AuthenticateResult.Fail("Invalid Authorization header"));
            }

            // Splits at the first colon only, so "user:a:b" gives user "user" and password "a:b";
            // without a colon the whole text is the user name and the password is empty.
            var separator = credentials.IndexOf(':');
            var username = separator < 0 ? credentials : credentials.Substring(0, separator);
            var password = separator < 0 ? "" : credentials.Substring(separator + 1);
            var expectedUsername = _configuration["BasicAuthentication:Username"];
            var expectedPassword = _configuration["BasicAuthentication:Password"];
            // An unset or empty configured user name rejects every request, so no Basic login
            // succeeds until it is configured.
            if (string.IsNullOrEmpty(expectedUsername) || username != expectedUsername || password != expectedPassword)
                return Task.FromResult(AuthenticateResult.Fail("Invalid username or password"));

            var identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, username) }, Scheme.Name);
            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name)));
        }

        protected override Task HandleChallengeAsync(AuthenticationProperties properties)
        {
            // Set before the base challenge, which writes the 401 status.
            Response.Headers.WWWAuthenticate = "Basic realm=\"CloudExport\"";
            return base.HandleChallengeAsync(properties);
        }
    }
}
