using System.Security.Cryptography;
using System.Text;

namespace PelreTo.BackupLayer.Http;

/// <summary>
/// Firmador Signature Version 4 para peticiones REST contra Amazon S3 y
/// compatibles. Implementación mínima pero correcta: método HTTP, URI canónica,
/// query canónica ordenada, encabezados canónicos, hash de payload y scope.
/// </summary>
public static class S3SigV4Signer
{
    private const string Algorithm = "AWS4-HMAC-SHA256";

    /// <summary>
    /// Construye la firma SigV4 para una petición HTTP.
    /// </summary>
    /// <param name="httpMethod">Método en MAYÚSCULAS (GET, PUT, DELETE…).</param>
    /// <param name="canonicalUri">URI canónica (path) sin query string.</param>
    /// <param name="canonicalQuery">
    /// Query canónica: <c>k=v</c> codificados, separados por <c>&amp;</c> y
    /// ordenados lexicográficamente por nombre codificado.
    /// </param>
    /// <param name="host">Encabezado host literal (con puerto si no es el por defecto).</param>
    /// <param name="amzDate">Fecha ISO8601 básica UTC (yyyyMMddTHHmmssZ).</param>
    /// <param name="payloadHash">
    /// SHA256 hex del cuerpo o el literal <c>UNSIGNED-PAYLOAD</c>.
    /// </param>
    /// <param name="region">Región AWS o de tu servicio S3-compatible.</param>
    /// <param name="service">Servicio (s3 por defecto).</param>
    /// <param name="accessKey">AWS Access Key ID.</param>
    /// <param name="secretKey">AWS Secret Access Key.</param>
    /// <param name="dateStamp">yyyyMMdd correspondiente a <paramref name="amzDate"/>.</param>
    /// <param name="extraHeaders">
    /// Encabezados adicionales que también se firman.
    /// </param>
    public static string Sign(
        string httpMethod,
        string canonicalUri,
        string? canonicalQuery,
        string host,
        string amzDate,
        string payloadHash,
        string region,
        string service,
        string accessKey,
        string secretKey,
        string dateStamp,
        IReadOnlyList<(string Header, string Value)>? extraHeaders = null)
    {
        // Encabezados canónicos firmados (DEBEN estar en minúsculas y ordenados).
        List<(string Header, string Value)> signedHeaders =
        [
            ("host", host),
        ];

        // Extra headers must be given in lowercase and also be sent on the request; only sorting
        // is done here.
        if (extraHeaders is not null)
        {
            signedHeaders.AddRange(extraHeaders);
        }

        signedHeaders.Add(("x-amz-content-sha256", payloadHash));
        signedHeaders.Add(("x-amz-date", amzDate));
        // SigV4 requires the headers sorted by name; ordinal order matches byte order for
        // lowercase ASCII names.
        signedHeaders.Sort((a, b) => string.CompareOrdinal(a.Header, b.Header));

        // Every canonical header line ends in a newline, and the join in canonicalRequest adds one
        // more, leaving the blank line the format needs.
        string canonicalHeaders = string.Join("\n", signedHeaders.Select(h => $"{h.Header}:{h.Value}")) + "\n";
        string signedHeaderNames = string.Join(";", signedHeaders.Select(h => h.Header));

        // Six fields joined by newlines in this fixed order; the payload hash must match the
        // x-amz-content-sha256 header sent.
        string canonicalRequest = string.Join("\n",
            httpMethod,
            canonicalUri,
            canonicalQuery ?? "",
            canonicalHeaders,
            signedHeaderNames,
            payloadHash);

        // e.g. "20240101/us-east-1/s3/aws4_request"; dateStamp must be the date part of amzDate.
        string credentialScope = $"{dateStamp}/{region}/{service}/aws4_request";
        string stringToSign = string.Join("\n",
            Algorithm,
            amzDate,
            credentialScope,
            Sha256Hex(canonicalRequest));

        // Derivación de la clave de firma (AWS SigV4 estándar).
        byte[] kDate = HmacSha256("AWS4" + secretKey, dateStamp);
        // Each key is derived from the previous one, so this order cannot change: date, region,
        // service, then the fixed terminator.
        byte[] kRegion = HmacSha256(kDate, region);
        byte[] kService = HmacSha256(kRegion, service);
        byte[] kSigning = HmacSha256(kService, "aws4_request");
        byte[] signature = HmacSha256(kSigning, stringToSign);

        return $"{Algorithm} Credential={accessKey}/{credentialScope},SignedHeaders={signedHeaderNames},Signature={HexEncode(signature)}";
    }

    internal static byte[] HmacSha256(byte[] key, string data)
    {
        using HMACSHA256 hmac = new(key);
        return hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
    }

    internal static byte[] HmacSha256(string key, string data) => HmacSha256(Encoding.UTF8.GetBytes(key), data);

    internal static string Sha256Hex(string data)
    {
        using SHA256 sha = SHA256.Create();
        return HexEncode(sha.ComputeHash(Encoding.UTF8.GetBytes(data)));
    }

    /// <summary>
    /// SigV4 requires lowercase hex; Convert.ToHexString returns uppercase.
    /// </summary>
    internal static string HexEncode(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
}
