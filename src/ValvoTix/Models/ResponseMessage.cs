/*
 * Generic envelope used for every WebSocket reply, holding a status code, a message, a success
 * flag and optional typed data. Callers choose the outcome by picking a factory, and each factory
 * sets IsSuccessful to match. Fail puts its error text in the same Message field, so clients read
 * both outcomes from Message. Fail leaves Data at its default. EmptyContent is the type argument
 * when a reply carries no data.
 */
using Newtonsoft.Json;

namespace ValvoTix.Models
{
    public class ResponseMessage<T>
    {
        public T? Data { get; set; }
        public int StatusCode { get; set; }
        public string? Message { get; set; }
        public bool IsSuccessful { get; set; }

        public static ResponseMessage<T> Success(int statusCode, string message)
        {
            return new ResponseMessage<T>()
            {
                Message = message,
                StatusCode = statusCode,
                IsSuccessful = true
            };
        }
        public static ResponseMessage<T> Success(int statusCode, string message,T data)
        {
            return new ResponseMessage<T>()
            {
                Message = message,
                StatusCode = statusCode,
                IsSuccessful = true,
                Data = data
            };
        }
        
        public static ResponseMessage<T> Fail(int statusCode, string error)
        {
            return new ResponseMessage<T>()
            {
                StatusCode = statusCode,
                Message = error,
                IsSuccessful = false
            };
        }
    }

    public class EmptyContent { }
}
