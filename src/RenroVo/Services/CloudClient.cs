/*
 * Posts a JSON-encoded object to a path under one base address and decodes the reply as a
 * CloudReply, adding a bearer token when one is given. Transport failures and timeouts become
 * InvalidOperationException with user-facing messages. Replies that can't be decoded, or that
 * carry a failing status, become CloudRequestException with the HTTP status code. Send runs the
 * same path for synchronous callers.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Kodomo.Access;
using Kodomo.Access.Backups;

namespace RenroVo.Services
{
    /// <summary>Cliente de la Cuenta Kodomo: cuentas, sucursales, equipos y respaldos.</summary>
    public sealed class CloudClient : IDisposable
    {
        /// <summary>
        /// Created once per instance, with its base address, and released by Dispose.
        /// </summary>
        private readonly HttpClient client;
        public CloudClient(string baseUrl)
        {
            Uri address = new Uri(baseUrl);
            // Accepts https, or plain http only when the host is a loopback address; any other
            // scheme throws before the HttpClient is built.
            if (address.Scheme != "https" && !(address.Scheme == "http" && address.IsLoopback))
                throw new ArgumentException("La nube requiere una conexión segura.");
            // Redirects are not followed, so a 3xx reply reaches SendAsync as a non-success status
            // instead of being resent elsewhere.
            client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = address, Timeout = TimeSpan.FromMinutes(5) };
        }
        public async Task<CloudReply> SendAsync(string path, string token, object value)
        {
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new ByteArrayContent(WireJson.Encode(value)) })
                {
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    // A null or empty token sends the request with no Authorization header.
                    if (!string.IsNullOrEmpty(token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    using (var response = await client.SendAsync(request).ConfigureAwait(false))
                    {
                        byte[] read = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        CloudReply answer;
                        // The body is decoded before the status is checked, so a body that isn't a
                        // CloudReply gets the generic message even on a success status.
                        try { answer = WireJson.Decode<CloudReply>(read); }
                        catch { throw new CloudRequestException((int)response.StatusCode, "La nube no está disponible. Inténtalo más tarde."); }
                        // A refused request shows the service's own Message when it has one,
                        // otherwise a generic refusal.
                        if (!response.IsSuccessStatusCode) throw new CloudRequestException((int)response.StatusCode, answer.Message ?? "La nube rechazó la solicitud.");
                        return answer;
                    }
                }
            }
            catch (HttpRequestException)
            {
                throw new InvalidOperationException("No hay conexión con la nube. Tus datos locales siguen sin cambios.");
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports its five-minute Timeout as a TaskCanceledException, which
                // lands here.
                throw new InvalidOperationException("La nube tardó demasiado. Puedes volver a intentarlo.");
            }
        }
        /// <summary>Synchronous form for the forms; every await above leaves the caller's context.</summary>
        public CloudReply Send(string path, string token, object value) { return SendAsync(path, token, value).GetAwaiter().GetResult(); }
        public void Dispose() { client.Dispose(); }
    }
}
