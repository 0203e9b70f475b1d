/*
 * Posts JSON requests to the branch-transfer service and returns either a TransferReply or an
 * exception. The constructor accepts only https, or plain http to a loopback host. It builds one
 * HttpClient with a 30-second timeout; when no handler is supplied, that client does not follow
 * redirects. RequestAsync encodes the body with WireJson and adds the bearer token and epoch
 * header when they are given. It decodes the reply body even on error statuses, so the service's
 * own message can reach the user.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Kodomo.Access;
using Kodomo.Access.Transfers;

namespace RenroVo.Services
{
    /// <summary>Cliente HTTP del servicio de traspasos entre sucursales.</summary>
    public sealed class TransferClient : ITransferClient, IDisposable
    {
        private readonly HttpClient client;
        public TransferClient(HttpMessageHandler handler, string baseUrl)
        {
            Uri address = new Uri(baseUrl);
            if (address.Scheme != "https" && !(address.Scheme == "http" && address.IsLoopback))
                throw new ArgumentException("Los traspasos requieren una conexión segura.");
            client = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = address, Timeout = TimeSpan.FromSeconds(30) };
        }
        public async Task<TransferReply> RequestAsync(string route, string token, object data, string epoch, CancellationToken cancellation = default)
        {
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Post, route) { Content = new ByteArrayContent(WireJson.Encode(data)) })
                {
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    if (!string.IsNullOrEmpty(token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    if (!string.IsNullOrEmpty(epoch)) request.Headers.Add("X-Transfer-Epoch", epoch);
                    using (var response = await client.SendAsync(request, cancellation).ConfigureAwait(false))
                    {
                        byte[] read = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        TransferReply answer;
                        // A body that does not decode still becomes a CloudRequestException that
                        // carries the HTTP status. Callers that check the status, such as
                        // TransferService, which blocks on 409, therefore still see the status
                        // code.
                        try { answer = WireJson.Decode<TransferReply>(read); }
                        catch { throw new CloudRequestException((int)response.StatusCode, "El servicio de traspasos no está disponible."); }
                        // On error statuses the service's own Message is preferred, and the
                        // generic text is used only when Message is null.
                        if (!response.IsSuccessStatusCode) throw new CloudRequestException((int)response.StatusCode, answer.Message ?? "El servicio de traspasos rechazó la solicitud.");
                        return answer;
                    }
                }
            }
            catch (HttpRequestException)
            {
                // A failed HttpRequestException from SendAsync or from reading the body is
                // reported as a lost connection.
                throw new InvalidOperationException("No hay conexión con el servicio de traspasos.");
            }
        }
        /// <summary>
        /// The HttpClient was built with the handler it owns, so disposing it also disposes that
        /// handler, including one passed in by the caller.
        /// </summary>
        public void Dispose() { client.Dispose(); }
    }
}
