using System;
using System.Net.Http;
using System.Net.Http.Headers;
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
            client = new HttpClient(handler) { BaseAddress = address, Timeout = TimeSpan.FromSeconds(15), MaxResponseContentBufferSize = 32L * 1024 };
        }
        public async Task<AccessResponse> Send<T>(string path, T value)
        {
            if (path != "reports/verify/start" && path != "reports/verify/confirm" && path != "reports/send") throw new ArgumentException("Operación de informes no válida.");
            try
            {
                using (ByteArrayContent content = new ByteArrayContent(WireJson.Encode(value)))
                {
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    using (HttpResponseMessage response = await client.PostAsync(path, content).ConfigureAwait(false))
                    {
                        byte[] read = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        AccessResponse answer;
                        try { answer = WireJson.Decode<AccessResponse>(read); }
                        catch { throw new InvalidOperationException("El servicio de informes no está disponible. Inténtalo más tarde."); }
                        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(answer.Message ?? "No fue posible completar la solicitud.");
                        return answer;
                    }
                }
            }
            catch (HttpRequestException)
            {
                throw new InvalidOperationException("No hay conexión con el servicio de informes. Se volverá a intentar más tarde.");
            }
            catch (TaskCanceledException)
            {
                throw new InvalidOperationException("El servicio de informes tardó demasiado. Se volverá a intentar más tarde.");
            }
        }
        public void Dispose() { client.Dispose(); }
    }
}
