/*
 * Wraps three customer calls to a remote web service: insert, update and fetch customer data. Each
 * call builds a multipart form with a fixed idsistema field and the upper-cased clienteId sent as
 * rfc. It posts the form with a bearer header over one shared HttpClient, then parses the JSON
 * body. No exception escapes these methods: failures come back as empty or false results with a
 * message. The methods share no state beyond the client, so they can be called in any order.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text;

namespace SysaLor.Core.Services
{
    public class ApiService
    {
        /// <summary>
        /// One static client serves every call, while each request is built fresh, so the
        /// Authorization header stays on that request alone.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// Returns the customer number the service assigns, or an empty string on any failure, with
        /// the service message or error text alongside.
        /// </summary>
        public static async Task<(string NoCliente, string Message)> InsertCustomerAsync(string cliente, string tel, string clienteId, string email, string diasprogramacion = "", string fecharespaldo = "")
        {
            try
            {
                using var content = new MultipartFormDataContent();
                content.Add(new StringContent(cliente ?? ""), "cliente");
                content.Add(new StringContent(tel ?? ""), "tel");
                // clienteId goes out under the form name rfc, upper-cased: "abc123" becomes
                // "ABC123", and null sends an empty field.
                content.Add(new StringContent(clienteId?.ToUpper() ?? ""), "rfc");
                content.Add(new StringContent("200"), "idsistema"); // Static
                content.Add(new StringContent(email ?? ""), "email");
                content.Add(new StringContent("1"), "idintegradr");
                
                // Null or empty optional values are left out of the form entirely rather than sent
                // blank.
                if (!string.IsNullOrEmpty(diasprogramacion)) content.Add(new StringContent(diasprogramacion), "diasprogramacion");
                if (!string.IsNullOrEmpty(fecharespaldo)) content.Add(new StringContent(fecharespaldo), "fecharespaldo");

                var request = new HttpRequestMessage(HttpMethod.Post, "https://api.backupservice.example/facturacion/ws/api/objects/addcustomerb.php")
                {
                    Content = content
                };
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", "YOUR_API_TOKEN");

                var response = await _httpClient.SendAsync(request);
                
                var responseString = await response.Content.ReadAsStringAsync();
                // The body is read before the status check so a failed response can echo it in the
                // returned message.
                if (response.IsSuccessStatusCode)
                {
                    using var doc = JsonDocument.Parse(responseString);
                    var root = doc.RootElement;
                    
                    // A message that is present but neither a string nor null makes GetString
                    // throw, which the catch turns into an empty number and the exception text.
                    string message = root.TryGetProperty("message", out var msgProp) ? msgProp.GetString() ?? "" : "";
                    
                    if (root.TryGetProperty("status", out var statusProp) && statusProp.ValueKind != JsonValueKind.Null)
                    {
                        // Only JSON true or the string "true" in any case counts as success here;
                        // a numeric 1 does not, unlike in the update and fetch calls.
                        bool isSuccess = statusProp.ValueKind == JsonValueKind.True || 
                                        (statusProp.ValueKind == JsonValueKind.String && statusProp.GetString()?.ToLower() == "true");
                        
                        if (isSuccess)
                        {
                            // Primero revisa 'nocliente', luego 'noclinete' (con error de dedo / typo en la API)
                            if (root.TryGetProperty("nocliente", out var noClienteProp))
                            {
                                // JsonElement.ToString gives the raw text of a number or the
                                // unquoted value of a string, so 42 and "42" both yield "42".
                                return (noClienteProp.ToString(), message); // It might be string or number
                            }
                            else if (root.TryGetProperty("noclinete", out var noClineteProp))
                            {
                                return (noClineteProp.ToString(), message);
                            }
                        }
                    }
                    // Reached when status is missing, null or false, or is true with neither
                    // number field present.
                    return ("", message);
                }
                // For example, "HTTP NotFound: " followed by the response body.
                return ("", $"HTTP {response.StatusCode}: {responseString}");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error en API (Insert): " + ex.Message);
                return ("", ex.Message);
            }
        }

        /// <summary>
        /// Reports whether the service accepted the update, with its message; the form carries the
        /// same fields as insert except idintegradr.
        /// </summary>
        public static async Task<(bool Success, string Message)> UpdateCustomerAsync(string cliente, string tel, string clienteId, string email, string diasprogramacion = "", string fecharespaldo = "")
        {
            try
            {
                using var content = new MultipartFormDataContent();
                content.Add(new StringContent("200"), "idsistema");
                content.Add(new StringContent(clienteId?.ToUpper() ?? ""), "rfc");
                content.Add(new StringContent(cliente ?? ""), "cliente");
                content.Add(new StringContent(email ?? ""), "email");
                content.Add(new StringContent(tel ?? ""), "tel");
                
                if (!string.IsNullOrEmpty(diasprogramacion)) content.Add(new StringContent(diasprogramacion), "diasprogramacion");
                if (!string.IsNullOrEmpty(fecharespaldo)) content.Add(new StringContent(fecharespaldo), "fecharespaldo");

                var request = new HttpRequestMessage(HttpMethod.Post, "https://api.backupservice.example/facturacion/ws/api/objects/updcustomerb.php")
                {
                    Content = content
                };
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", "YOUR_API_TOKEN");

                var response = await _httpClient.SendAsync(request);
                
                var responseString = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    using var doc = JsonDocument.Parse(responseString);
                    var root = doc.RootElement;
                    
                    string message = root.TryGetProperty("message", out var msgProp) ? msgProp.GetString() ?? "" : "";
                    
                    if (root.TryGetProperty("status", out var statusProp) && statusProp.ValueKind != JsonValueKind.Null)
                    {
                        // Accepts JSON true, the number 1 or the string "true" in any case; a
                        // number that does not fit an Int32, such as 1.5, makes GetInt32 throw and
                        // ends in the catch.
                        bool isSuccess = statusProp.ValueKind == JsonValueKind.True || 
                                        (statusProp.ValueKind == JsonValueKind.Number && statusProp.GetInt32() == 1) ||
                                        (statusProp.ValueKind == JsonValueKind.String && statusProp.GetString()?.ToLower() == "true");
                        return (isSuccess, message);
                    }
                    // A missing or null status is treated as failure, but the service message is
                    // still returned.
                    return (false, message);
                }
                return (false, $"HTTP {response.StatusCode}: {responseString}");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error en API (Update): " + ex.Message);
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Looks up a customer by clienteId and returns its FechaVence and Clienteid strings on
        /// success, or empty strings and a reason otherwise.
        /// </summary>
        public static async Task<(bool Success, string FechaVence, string ClienteId, string Message)> GetCustomerDataAsync(string clienteId)
        {
            try
            {
                using var content = new MultipartFormDataContent();
                content.Add(new StringContent("200"), "idsistema");
                content.Add(new StringContent(clienteId?.ToUpper() ?? ""), "rfc");

                var request = new HttpRequestMessage(HttpMethod.Post, "https://api.backupservice.example/facturacion/ws/api/customer/customer_datab.php")
                {
                    Content = content
                };
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", "YOUR_API_TOKEN");

                var response = await _httpClient.SendAsync(request);
                
                var responseString = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    using var doc = JsonDocument.Parse(responseString);
                    var root = doc.RootElement;

                    bool estado = false;
                    // A null status here simply leaves estado false, since none of the three
                    // accepted kinds match.
                    if (root.TryGetProperty("status", out var statusProp))
                    {
                        if (statusProp.ValueKind == JsonValueKind.True) estado = true;
                        else if (statusProp.ValueKind == JsonValueKind.Number && statusProp.GetInt32() == 1) estado = true;
                        else if (statusProp.ValueKind == JsonValueKind.String && statusProp.GetString()?.ToLower() == "true") estado = true;
                    }

                    if (estado)
                    {
                        string fechaVence = root.TryGetProperty("FechaVence", out var fvProp) ? fvProp.GetString() ?? "" : "";
                        string id = root.TryGetProperty("Clienteid", out var idProp) ? idProp.GetString() ?? "" : "";
                        // The fixed "Success" replaces any message the service sent on this path.
                        return (true, fechaVence, id, "Success");
                    }

                    // A present message wins even when it is null, which yields an empty string;
                    // "Error desconocido" is used only when the property is absent.
                    string msgError = root.TryGetProperty("message", out var msgProp) ? msgProp.GetString() ?? "" : "Error desconocido";
                    return (false, "", "", msgError);
                }
                // Unlike the other two calls, the response body is not included in this message.
                return (false, "", "", $"HTTP {response.StatusCode}");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error en API (GetCustomerData): " + ex.Message);
                return (false, "", "", ex.Message);
            }
        }
    }
}
