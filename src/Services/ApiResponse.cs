/*
 * Provides the JSON shapes the client reads from the server: two System.Text.Json converters that
 * read nullable dates and longs leniently, and the envelope that API responses deserialize into.
 * Both converters map a JSON null or an empty string to null and throw JsonException for any token
 * or text they cannot parse. On write they emit either null, a round-trip "O" date string or a
 * plain number.
 */
namespace BrireVo.Client.Services;

using System;
using System.Text.Json.Serialization;

// CUSTOM CONVERTER: Handle null-safe deserialization of nullable DateTime
public class NullableDateTimeConverter : JsonConverter<DateTime?>
{
    /// <summary>
    /// Accepts only null and string tokens, so a numeric date such as a Unix timestamp falls
    /// through to the final throw.
    /// </summary>
    public override DateTime? Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
    {
        if (reader.TokenType == System.Text.Json.JsonTokenType.Null)
        {
            return null;
        }

        if (reader.TokenType == System.Text.Json.JsonTokenType.String)
        {
            var value = reader.GetString();
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            // Try parsing ISO 8601 format (with Z suffix)
            if (DateTime.TryParseExact(value, "O", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var result))
            {
                // RoundtripKind keeps the zone marker, so a value ending in Z comes back with Kind
                // Utc.
                return result;
            }

            // Fallback to other common formats
            if (DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
            {
                // This fallback uses the invariant culture and accepts looser forms, such as a
                // space instead of T or no fractional seconds.
                return parsed;
            }

            throw new System.Text.Json.JsonException($"Unable to convert \"{value}\" to DateTime?");
        }

        throw new System.Text.Json.JsonException($"Expected string or null token for DateTime?, got {reader.TokenType}");
    }

    public override void Write(System.Text.Json.Utf8JsonWriter writer, DateTime? value, System.Text.Json.JsonSerializerOptions options)
    {
        if (value == null)
        {
            writer.WriteNullValue();
        }
        else
        {
            // "O" writes seven fractional digits plus a Z or an offset, depending on Kind, so the
            // exact-format branch of Read parses it back.
            writer.WriteStringValue(value.Value.ToString("O"));
        }
    }
}

// CUSTOM CONVERTER: Handle null-safe deserialization of nullable long
public class NullableLongConverter : JsonConverter<long?>
{
    /// <summary>
    /// Accepts number tokens and numeric strings. This lets a server that quotes large ids still
    /// fill a long? property.
    /// </summary>
    public override long? Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
    {
        if (reader.TokenType == System.Text.Json.JsonTokenType.Null)
        {
            return null;
        }

        if (reader.TokenType == System.Text.Json.JsonTokenType.Number)
        {
            // GetInt64 throws FormatException for a token with a fraction or one outside the long
            // range, such as 1.5.
            return reader.GetInt64();
        }

        // Handle string representation of numbers
        if (reader.TokenType == System.Text.Json.JsonTokenType.String)
        {
            var value = reader.GetString();
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            // long.TryParse uses the current culture and integer style. Text like "12.5" or "abc"
            // fails here and reaches the throw.
            if (long.TryParse(value, out var result))
            {
                return result;
            }

            throw new System.Text.Json.JsonException($"Unable to convert \"{value}\" to long?");
        }

        throw new System.Text.Json.JsonException($"Expected number, string or null token for long?, got {reader.TokenType}");
    }

    public override void Write(System.Text.Json.Utf8JsonWriter writer, long? value, System.Text.Json.JsonSerializerOptions options)
    {
        if (value == null)
        {
            writer.WriteNullValue();
        }
        else
        {
            // Always writes a number, so a value read from the string "42" is written back as 42.
            writer.WriteNumberValue(value.Value);
        }
    }
}

// GENERIC API RESPONSE (For data payloads)
public class ApiResponse<T>
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    /// <summary>
    /// Left at default when the server sends no payload, as on most failures. Callers check Success
    /// before reading it.
    /// </summary>
    [JsonPropertyName("data")]
    public T? Data { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    // Non-JSON property (set by client)
    public int StatusCode { get; set; }
}
