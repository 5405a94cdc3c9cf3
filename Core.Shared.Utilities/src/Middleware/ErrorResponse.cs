namespace Core.Shared.Utilities.Middleware
{
    /// <summary>
    /// The body of a failed response: { "ErrorMessage": "..." }.
    /// </summary>
    public class ErrorResponse
    {
        public string ErrorMessage { get; set; }
    }
}
