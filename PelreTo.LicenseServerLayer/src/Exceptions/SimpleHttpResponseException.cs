/*
 * Exception that carries the HTTP status code and the parsed server error body; the body's Message
 * also becomes the exception's own Message.
 */
using System;
using System.Net;
using PelreTo.LicenseServerLayer.Models.Responses;

namespace PelreTo.LicenseServerLayer.Exceptions;

public class SimpleHttpResponseException : Exception
{
    public HttpStatusCode StatusCode { get; private set; }
    public ErrorResponse FullMessage { get; private set; }
    public SimpleHttpResponseException(HttpStatusCode statusCode, ErrorResponse content)
        : base(content.Message)
    {
        StatusCode = statusCode;
        FullMessage = content;
    }

    /// <summary>
    /// Copies the status and error body from another instance but does not pass it on as the inner
    /// exception.
    /// </summary>
    public SimpleHttpResponseException(SimpleHttpResponseException ex)
        : base(ex.Message)
    {
        StatusCode = ex.StatusCode;
        FullMessage = ex.FullMessage;
    }
}
