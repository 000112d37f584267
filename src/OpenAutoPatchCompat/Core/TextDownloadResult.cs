/*
 * Carries the outcome of a text download in one of three shapes, each built only by a static
 * factory: success with content, not found with status 404, or failure with a status code and
 * message supplied by the caller.
 */
namespace OpenAutoPatchCompat.Core
{
    public sealed class TextDownloadResult
    {
        /// <summary>
        /// Starts both strings empty, and the factories turn null arguments into empty strings, so
        /// readers get a non-null string whichever factory ran.
        /// </summary>
        private TextDownloadResult()
        {
            Content = string.Empty;
            ErrorMessage = string.Empty;
        }

        public bool IsSuccess { get; private set; }
        public bool IsNotFound { get; private set; }
        public int StatusCode { get; private set; }
        public string Content { get; private set; }
        public string ErrorMessage { get; private set; }

        public static TextDownloadResult Success(string content)
        {
            return new TextDownloadResult
            {
                IsSuccess = true,
                Content = content ?? string.Empty
            };
        }

        public static TextDownloadResult NotFound()
        {
            return new TextDownloadResult
            {
                IsNotFound = true,
                StatusCode = 404
            };
        }

        /// <summary>
        /// Leaves IsSuccess and IsNotFound false, so even Failed(404, ...) is distinguishable from
        /// NotFound().
        /// </summary>
        public static TextDownloadResult Failed(int statusCode, string errorMessage)
        {
            return new TextDownloadResult
            {
                StatusCode = statusCode,
                ErrorMessage = errorMessage ?? string.Empty
            };
        }
    }
}
