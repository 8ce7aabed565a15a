/*
 * Request and response shapes for a login call that carries a grant type and a refresh token;
 * JsonProperty maps each property to its snake_case JSON name, such as access_token.
 */
using Newtonsoft.Json;

namespace SyreRix.SharedKernel.Services
{
    public class HttpLoginRequest
    {
        [JsonProperty(PropertyName = "grant_type")]
        public string GrantType { get; set; }

        [JsonProperty(PropertyName = "refresh_token")]
        public string RefreshToken { get; set; }
    }

    public class HttpLoginResponse
    {
        [JsonProperty(PropertyName = "access_token")]
        public string AccessToken { get; set; }

        [JsonProperty(PropertyName = "refresh_token")]
        public string RefreshToken { get; set; }
    }
}
