// Stand-in for Aras IOM's sign-in classes (Aras.IOM.OAuth): only the members the project calls.
// Discovery and tokens come from the server (here the stand-in server of stubs/ArasServer).
// WindowsTokenProvider stands in for the Windows sign-in service: it asks for a token for the OS
// user. AuthorizationFlowTokenProvider and WpfBrowserNavigator (the browser dialog) are plain
// stand-ins: a browser dialog can't run here.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Aras.IOM.OAuth
{
    public interface ITokenProvider
    {
        Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default);
    }

    public enum ProtocolType
    {
        Identity_4_0
    }

    public enum ResponseMode
    {
        FormPost
    }

    public class DiscoveryDocument
    {
        public string TokenEndpoint { get; set; }
        public ProtocolType ProtocolType { get; set; }
    }

    public class DiscoveryDocumentProvider
    {
        private readonly HttpServerConnection _Server;

        public DiscoveryDocumentProvider(string url)
        {
            _Server = IomFactory.CreateHttpServerConnection(url);
        }

        public async Task<DiscoveryDocument> GetDiscoveryDocumentAsync()
        {
            using HttpClient client = new HttpClient();
            using JsonDocument json = JsonDocument.Parse(await client.GetStringAsync(_Server.BaseUrl + "/Server/OAuthServerDiscovery.aspx"));
            return new DiscoveryDocument
            {
                TokenEndpoint = json.RootElement.GetProperty("token_endpoint").GetString(),
                ProtocolType = Enum.Parse<ProtocolType>(json.RootElement.GetProperty("protocol_type").GetString())
            };
        }
    }

    /// <summary>Posts a grant to the token endpoint; a refusal throws with the server's reason.</summary>
    internal static class TokenRequest
    {
        public static async Task<string> PostAsync(string tokenEndpoint, Dictionary<string, string> grant, CancellationToken cancellationToken)
        {
            using HttpClient client = new HttpClient();
            using HttpResponseMessage response = await client.PostAsync(tokenEndpoint, new FormUrlEncodedContent(grant), cancellationToken);
            using JsonDocument json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException(json.RootElement.GetProperty("error_description").GetString());
            }
            return json.RootElement.GetProperty("access_token").GetString();
        }
    }

    public class PasswordTokenProviderOptions
    {
        public string TokenEndpoint { get; set; }
        public string ClientId { get; set; }
        public string Scope { get; set; }
        public string Database { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    public class PasswordTokenProvider : ITokenProvider
    {
        private readonly PasswordTokenProviderOptions _Options;

        public PasswordTokenProvider(PasswordTokenProviderOptions options)
        {
            _Options = options;
        }

        public Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default)
        {
            return TokenRequest.PostAsync(_Options.TokenEndpoint, new Dictionary<string, string>
            {
                ["grant_type"] = "password",
                ["client_id"] = _Options.ClientId,
                ["scope"] = _Options.Scope,
                ["database"] = _Options.Database,
                ["username"] = _Options.UserName,
                ["password"] = _Options.Password
            }, cancellationToken);
        }
    }

    public class WindowsTokenProviderOptions
    {
        public DiscoveryDocument DiscoveryDocument { get; set; }
        public string ClientId { get; set; }
        public string RedirectUri { get; set; }
        public string Scope { get; set; }
        public string Database { get; set; }
    }

    public class WindowsTokenProvider : ITokenProvider
    {
        private readonly WindowsTokenProviderOptions _Options;

        public WindowsTokenProvider(WindowsTokenProviderOptions options)
        {
            _Options = options;
        }

        public Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default)
        {
            return TokenRequest.PostAsync(_Options.DiscoveryDocument.TokenEndpoint, new Dictionary<string, string>
            {
                ["grant_type"] = "windows",
                ["client_id"] = _Options.ClientId,
                ["scope"] = _Options.Scope,
                ["database"] = _Options.Database,
                ["username"] = Environment.UserName
            }, cancellationToken);
        }
    }

    public class WpfBrowserNavigator
    {
        public string Title { get; set; }
    }

    public class AuthorizationFlowTokenProviderOptions
    {
        public DiscoveryDocument DiscoveryDocument { get; set; }
        public string ClientId { get; set; }
        public string RedirectUri { get; set; }
        public string Scope { get; set; }
        public string Database { get; set; }
        public ResponseMode ResponseMode { get; set; }
        public WpfBrowserNavigator Navigator { get; set; }
    }

    public class AuthorizationFlowTokenProvider : ITokenProvider
    {
        public AuthorizationFlowTokenProvider(AuthorizationFlowTokenProviderOptions options)
        {
        }

        public Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default)
        {
            throw new PlatformNotSupportedException("The browser sign-in dialog needs the Windows desktop.");
        }
    }
}
