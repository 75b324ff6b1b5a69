/*
 * Registers a new client with the cloud service. CreateAsync posts an empty body to the clients
 * endpoint with the given User-Agent header, then maps the JSON reply onto a Client.
 */
using System.Net.Http;
using System.Threading.Tasks;

using Carbon.Data.Sequences;
using Carbon.Json;

namespace Almeto.Transporter.Models
{
    public class Client
    {
        public Uid Id { get; set; }

        public string UserAgent { get; set; }

        public JsonObject Properties { get; set; }                

        public static async Task<Client> CreateAsync(string userAgent)
        {
            using (var http = new HttpClient())
            {
                http.DefaultRequestHeaders.Add("User-Agent", userAgent);
                         
                using (var response = await http.PostAsync((System.Environment.GetEnvironmentVariable("ALMETO_CLOUD")?.TrimEnd('/') ?? "https://cloud.example") + "/clients", new StringContent(string.Empty)))
                {
                    var result = await response.Content.ReadAsStringAsync();

                    return JsonObject.Parse(result).As<Client>();
                }
            }
        }

    }
    
}
