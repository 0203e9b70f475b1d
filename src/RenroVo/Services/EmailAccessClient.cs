/*
 * Sends recovery requests to a remote HTTP service. The constructor checks the base address and
 * sets up one HttpClient, owned by this object and released in Dispose. Send accepts only five
 * fixed operation paths and hands off to Post, which encodes the value as JSON, posts it and
 * decodes the reply even on an error status so the server's message can be shown. Every failure
 * surfaces as an InvalidOperationException carrying a message meant for the user.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Kodomo.Access;

namespace RenroVo.Services
{
    public sealed class EmailAccessClient : IDisposable
    {
        private readonly HttpClient client;
        public EmailAccessClient(string baseUrl = "https://recuperacion.example/carniceria-local-acceso/api/v1/")
        {
            Uri address = new Uri(baseUrl);
            // Plain http is accepted only for a loopback host such as localhost; any other
            // non-https address throws.
            if (address.Scheme != "https" && !(address.Scheme == "http" && address.IsLoopback))
                throw new ArgumentException("La recuperación requiere una conexión segura.");
            HttpClientHandler handler = new HttpClientHandler();
            // Redirects are not followed, so a 3xx reply comes back to Post and, not being a
            // success status, ends in an exception.
            handler.AllowAutoRedirect = false;
            // A call over 15 seconds is cancelled and maps to the slow message; a body over 32 KiB
            // makes the request fail and maps to the offline message.
            client = new HttpClient(handler) { BaseAddress = address, Timeout = TimeSpan.FromSeconds(15), MaxResponseContentBufferSize = 32L * 1024 };
        }
        public async Task<AccessResponse> Send<T>(string path, T value)
        {
            // Any other path is refused before a request is made.
            if (path != "email/start" && path != "email/confirm" && path != "reset/start" && path != "reset/confirm" && path != "reset/receipt") throw new ArgumentException("Operación de recuperación no válida.");
            return await Post(client, path, value, "El servicio de recuperación no está disponible. Inténtalo más tarde.",
                "No hay conexión con el servicio de correo. Tus accesos siguen sin cambios.",
                "El servicio tardó demasiado. Puedes volver a intentarlo; tus accesos siguen sin cambios.").ConfigureAwait(false);
        }

        /// <summary>
        /// Posts value as JSON and decodes the answer. unavailable, offline and slow are the
        /// calling service's messages for an unreadable answer, no connection and a timeout.
        /// </summary>
        internal static async Task<AccessResponse> Post<T>(HttpClient client, string path, T value, string unavailable, string offline, string slow)
        {
            try
            {
                using (ByteArrayContent content = new ByteArrayContent(WireJson.Encode(value)))
                {
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    using (HttpResponseMessage response = await client.PostAsync(path, content).ConfigureAwait(false))
                    {
                        byte[] read = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        AccessResponse answer;
                        // Decoding happens before the status check, so an error reply with a
                        // readable body can supply its own message.
                        try { answer = WireJson.Decode<AccessResponse>(read); }
                        catch { throw new InvalidOperationException(unavailable); }
                        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(answer.Message ?? "No fue posible completar la solicitud.");
                        return answer;
                    }
                }
            }
            catch (HttpRequestException)
            {
                // Network failures are turned into the caller's offline message (for access: their
                // access was left unchanged).
                throw new InvalidOperationException(offline);
            }
            catch (TaskCanceledException)
            {
                throw new InvalidOperationException(slow);
            }
        }
        public void Dispose() { client.Dispose(); }
    }
}
