/*
 * Kinds of message part. TEXT is zero, so an unset MessagePartType reads as TEXT.
 */
namespace PelreTo.Enums.Logging
{
    public enum MessagePartType
    {
        TEXT,
        PROTOCOL_ASTM,
        PROTOCOL_HL7,
        JSON_OBJECT,
        JSON_ARRAY,
        BINARY,
        ERROR,
        RAW_PROTOCOL,
        HTTP_REQUEST,
        HTTP_RESPONSE,
        EXCEPTION,
        SQL_REQUEST,
        SQL_RESPONSE
    }
}
