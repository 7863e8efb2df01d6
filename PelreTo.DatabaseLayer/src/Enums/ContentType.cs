/*
 * Enums for HTTP methods and content types whose members each carry a StringValueAttribute, so
 * GetStringValue (which reads the attribute off the member's field by reflection) returns the text
 * to send, e.g. ContentType.ApplicationJson gives "application/json"; a member added without the
 * attribute makes GetStringValue return null.
 */
using PelreTo.DatabaseLayer.Attributes;

namespace PelreTo.DatabaseLayer.Enums
{
    // HTTP Method constants
    public enum HttpMethods
    {
        [StringValue("GET")]
        GET,
        [StringValue("POST")]
        POST,
        [StringValue("PUT")]
        PUT,
        [StringValue("DELETE")]
        DELETE,
        [StringValue("PATCH")]
        PATCH
    }

    // HTTP content-type constants
    public enum ContentType
    {
        /// <summary>
        /// Member names differ in form from the content-type strings, so header values must come
        /// from GetStringValue and not from ToString().
        /// </summary>
        [StringValue("text/plain")]
        TextPlain,
        [StringValue("text/html")]
        TextHtml,
        [StringValue("text/css")]
        TextCss,
        [StringValue("text/javascript")]
        TextJavascript,
        [StringValue("image/jpeg")]
        ImageJpeg,
        [StringValue("image/png")]
        ImagePng,
        [StringValue("image/gif")]
        ImageGif,
        [StringValue("application/json")]
        ApplicationJson,
        [StringValue("application/xml")]
        ApplicationXml,
        [StringValue("application/pdf")]
        ApplicationPdf,
        [StringValue("application/octet-stream")]
        ApplicationOctetStream,
        [StringValue("multipart/form-data")]
        MultipartFormData
    }
}
