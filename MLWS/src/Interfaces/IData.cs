/*
 * Declares the error fields a service reply exposes, bound to the JSON keys "error" and "message".
 */
using Newtonsoft.Json;
namespace MLWS.Interfaces
{
    public interface IData
    {

        [JsonProperty(PropertyName = "error")]
        string Error { get; set; }


        [JsonProperty(PropertyName = "message")]
        string ErrorMessage { get; set; }
    }
}
