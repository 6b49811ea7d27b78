/*
 * A result envelope holds a success flag and an error message; its generic form always marks
 * success when constructed.
 */
namespace EvdeZa.Service
{
    public class ApiResult
    {
        public bool Success { get; set; }

        public string ErrorMessage { get; set; }
    }

    public class ApiResult<T> : ApiResult
    {
        public ApiResult(T result)
        {
            Success = true;
            Result = result;
        }

        public T Result { get; set; }
    }
}
