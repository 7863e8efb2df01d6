/*
 * Classifies API call failures; None means no error occurred.
 */
namespace PelreTo.Models
{
    public enum ApiErrorCategory
    {
        None,
        Connection,
        HttpError,
        Parsing,
        Validation,
        Timeout
    }
}
