/*
 * Exception for failed WebPay API calls: one constructor records HTTP status, error code, message
 * and raw body, while the other wraps an inner exception with status 0, which leaves every status
 * flag false.
 */
namespace MelveVo.Plugin.Payments.SveaCheckout.Services
{
    public class SveaException : Exception
    {
        public SveaException(int status, string code, string message, string rawBody)
            : base(Compose(status, code, message))
        {
            Status = status;
            Code = code;
            Detail = message;
            RawBody = rawBody;
        }

        public SveaException(string message, Exception inner)
            : base(message, inner)
        {
            Status = 0;
            Detail = message;
        }

        public int Status { get; }
        public string Code { get; }
        public string Detail { get; }
        public string RawBody { get; }

        public bool IsUnauthorized => Status == 401 || Status == 403;
        public bool IsNotFound => Status == 404;
        public bool IsBadRequest => Status == 400;

        /// <summary>
        /// Without a message it falls back to the status, so 404 with code E1 reads "Svea responded
        /// with HTTP 404. (Svea error code: E1)"; otherwise the trimmed message is used, with the
        /// code appended when present.
        /// </summary>
        private static string Compose(int status, string code, string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return $"Svea responded with HTTP {status}.{(string.IsNullOrWhiteSpace(code) ? "" : $" (Svea error code: {code})")}";
            var detail = message.Trim();
            if (!string.IsNullOrWhiteSpace(code))
                detail = $"{detail} (Svea error code: {code})";
            return detail;
        }
    }
}
