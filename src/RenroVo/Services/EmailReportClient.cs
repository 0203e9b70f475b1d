/*
 * Sends report requests to the maker's report service through the shared EmailAccessClient.Post
 * helper, with its own HttpClient and error texts. Only three report paths are allowed, and the
 * base address must be https or loopback http.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Kodomo.Access;

namespace RenroVo.Services
{
    /// <summary>Posts to the maker's report service, in the same way as EmailAccessClient.</summary>
    public sealed class EmailReportClient : IDisposable
    {
        private readonly HttpClient client;
        public EmailReportClient(string baseUrl)
        {
            Uri address = new Uri(baseUrl);
            // Only https, or plain http on a loopback address.
            if (address.Scheme != "https" && !(address.Scheme == "http" && address.IsLoopback))
                throw new ArgumentException("Los informes por correo requieren una conexión segura.");
            HttpClientHandler handler = new HttpClientHandler { AllowAutoRedirect = false };
            // A reply longer than 32 KB (32768 bytes) can't be buffered and fails; fifteen seconds
            // is the limit for the whole request.
            client = new HttpClient(handler) { BaseAddress = address, Timeout = TimeSpan.FromSeconds(15), MaxResponseContentBufferSize = 32L * 1024 };
        }
        public async Task<AccessResponse> Send<T>(string path, T value)
        {
            // Any path other than the three report operations throws before a request is made.
            if (path != "reports/verify/start" && path != "reports/verify/confirm" && path != "reports/send") throw new ArgumentException("Operación de informes no válida.");
            // The three messages are the user texts for an unavailable, unreachable or slow report
            // service.
            return await EmailAccessClient.Post(client, path, value, "El servicio de informes no está disponible. Inténtalo más tarde.",
                "No hay conexión con el servicio de informes. Se volverá a intentar más tarde.",
                "El servicio de informes tardó demasiado. Se volverá a intentar más tarde.").ConfigureAwait(false);
        }
        /// <summary>
        /// Releases the HttpClient built in the constructor.
        /// </summary>
        public void Dispose() { client.Dispose(); }
    }
}
