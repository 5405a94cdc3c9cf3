namespace Core.Shared.Utilities.Middleware
{
    /// <summary>
    /// The body of a successful response: { "Data": ... }.
    /// </summary>
    public class DefaultResponse<T>
    {
        public T Data { get; set; }
    }
}
