using Newtonsoft.Json;

namespace Obdavex.ApiManager
{
    /// <summary>
    /// Top-level error envelope returned by the API on a failed request.
    /// </summary>
    public class ApiError
    {
        /// <summary>
        /// Binds by property name with no attributes, so these names must stay as they are.
        /// </summary>
        public bool Success { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// Structured sub-object containing the application error code
        /// and the HTTP status code.
        /// </summary>
        public ApiErrors Errors { get; set; }
    }

    /// <summary>
    /// Machine-readable error details nested inside <see cref="ApiError"/>.
    /// </summary>
    public class ApiErrors
    {
        /// <summary>
        /// Application-level error code.
        /// </summary>
        public int Error_Code { get; set; }

        /// <summary>
        /// HTTP status code returned by the server for this error.
        /// </summary>
        public int Status_Code { get; set; }
    }
}
