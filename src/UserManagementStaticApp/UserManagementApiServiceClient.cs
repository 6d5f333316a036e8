/*
 * Wraps an HttpClient to call the module endpoints under "api/modules/{collection}": fetch one
 * document by id, create, update, bulk create-or-update, and three paged POST searches that take a
 * text query or a list of aggregate stages. Each public method builds a relative path with Path
 * and a body with Json or StringContent, then hands both to SendAsync. SendAsync returns the
 * numeric status code together with the parsed body for every answer, so callers must check
 * StatusCode themselves. Because the paths are relative, the given HttpClient needs a BaseAddress.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UserManagementStaticApp
{
    /// <summary>
    /// Pairs the numeric HTTP status with the parsed body; the setters are private, so the pair
    /// cannot change once built.
    /// </summary>
    public class SwaggerResponse<TResult>
    {
        public SwaggerResponse(int statusCode, TResult result)
        {
            StatusCode = statusCode;
            Result = result;
        }

        public int StatusCode { get; private set; }
        public TResult Result { get; private set; }
    }

    public class GenericResponse
    {
        public string Message { get; set; }
    }

    public class GetModuleResponse : GenericResponse
    {
        public JToken Result { get; set; }
    }

    public class GetModuleListResponse : GetModuleResponse
    {
        public long TotalCount { get; set; }
    }

    /// <summary>
    /// A plain string-to-object dictionary, so each bulk item is serialized as one JSON object
    /// whose keys become property names.
    /// </summary>
    public class AddModuleRequest : Dictionary<string, object>
    {
    }

    /// <summary>
    /// Client of the UserManagement API: module collections of JSON documents, searched with MongoDB query text.
    /// </summary>
    public class UserManagementApiServiceClient
    {
        /// <summary>
        /// The client is passed in, not created here, and this class never disposes it.
        /// </summary>
        private readonly HttpClient _httpClient;

        public UserManagementApiServiceClient(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public Task<SwaggerResponse<GetModuleResponse>> GetModuleAsync(string collectionName, string id)
        {
            // A null id becomes an empty segment, which gives a trailing slash such as
            // "api/modules/Role/". Escaping keeps an id like "a/b" as the single segment "a%2Fb".
            return SendAsync<GetModuleResponse>(HttpMethod.Get, Path(collectionName, Uri.EscapeDataString(id ?? string.Empty)), null);
        }

        public Task<SwaggerResponse<GenericResponse>> CreateModuleCollectionAsync(string collectionName, IDictionary<string, object> module)
        {
            // A null rest means no extra segment, so the POST goes to the collection path itself.
            return SendAsync<GenericResponse>(HttpMethod.Post, Path(collectionName, null), Json(module));
        }

        public Task<SwaggerResponse<GenericResponse>> UpdateModuleCollectionAsync(string collectionName, string id, IDictionary<string, object> module)
        {
            return SendAsync<GenericResponse>(HttpMethod.Put, Path(collectionName, Uri.EscapeDataString(id ?? string.Empty)), Json(module));
        }

        public Task<SwaggerResponse<GenericResponse>> CreateorUpdateModuleCollectionAsync(string collectionName, IEnumerable<AddModuleRequest> modules)
        {
            // The whole sequence is sent as one JSON array in a single request.
            return SendAsync<GenericResponse>(HttpMethod.Post, Path(collectionName, "bulk"), Json(modules));
        }

        public Task<SwaggerResponse<GetModuleListResponse>> SearchWithMongoQueryAsync(string collectionName, int pageNo, int pageSize, string query)
        {
            // The query text is sent raw as text/plain rather than as JSON, and a null query
            // becomes an empty body.
            return ListAsync(collectionName, "search", pageNo, pageSize, new StringContent(query ?? string.Empty, Encoding.UTF8, "text/plain"));
        }

        public Task<SwaggerResponse<GetModuleListResponse>> SearchWithMongoQueryAIgentAsync(string collectionName, int pageNo, int pageSize, string query)
        {
            return ListAsync(collectionName, "search-aigent", pageNo, pageSize, new StringContent(query ?? string.Empty, Encoding.UTF8, "text/plain"));
        }

        public Task<SwaggerResponse<GetModuleListResponse>> SearchWithMongoAggregateAsync(string collectionName, int pageNo, int pageSize, IEnumerable<string> stages)
        {
            // Each stage is a string, so the body is a JSON array of strings. A stage written as
            // {"$match":{}} arrives quoted, as ["{\"$match\":{}}"].
            return ListAsync(collectionName, "aggregate", pageNo, pageSize, Json(stages));
        }

        private Task<SwaggerResponse<GetModuleListResponse>> ListAsync(string collectionName, string action, int pageNo, int pageSize, HttpContent body)
        {
            // Only integers go into the query string, so nothing there needs escaping. For
            // example, collection "Role", action "search", page 2 and size 10 give
            // "api/modules/Role/search?pageNo=2&pageSize=10".
            return SendAsync<GetModuleListResponse>(HttpMethod.Post, Path(collectionName, $"{action}?pageNo={pageNo}&pageSize={pageSize}"), body);
        }

        private static string Path(string collectionName, string rest)
        {
            // Uri.EscapeDataString throws ArgumentNullException on a null collection name, so
            // every method here needs one.
            var path = "api/modules/" + Uri.EscapeDataString(collectionName);
            return rest == null ? path : path + "/" + rest;
        }

        private static HttpContent Json(object body)
        {
            // Uses JsonConvert's default settings: property names stay as declared and null values
            // are written.
            return new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        }

        /// <summary>Sends the request; any answer, success or not, comes back with its status code and body.
        /// An error answer whose body is not JSON comes back with that body as its message.</summary>
        private async Task<SwaggerResponse<TResult>> SendAsync<TResult>(HttpMethod method, string path, HttpContent content) where TResult : GenericResponse, new()
        {
            // The using disposes the request, and with it the content passed in, once the answer
            // has been read.
            using var request = new HttpRequestMessage(method, path) { Content = content };
            using var response = await _httpClient.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();
            TResult result;
            try
            {
                // A body of "null" or an empty body deserializes to null, which becomes a fresh
                // TResult, so Result is never null.
                result = JsonConvert.DeserializeObject<TResult>(body) ?? new TResult();
            }
            catch (JsonException) when (!response.IsSuccessStatusCode)
            {
                result = new TResult { Message = body };
            }
            // Non-success statuses are returned, not thrown.
            return new SwaggerResponse<TResult>((int)response.StatusCode, result);
        }
    }
}
