/*
 * Reads Svea date values into DateTime or DateTime? members as UTC and writes them back as UTC
 * timestamps. Missing, blank or unparseable values become DateTime.MinValue for DateTime targets
 * and null for nullable ones.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;

/// <summary>
/// Parses Svea's JSON date fields into CLR <see cref="DateTime"/> on the UTC <see cref="DateTimeKind.Utc"/>.
/// </summary>
/// <remarks>
/// Three shapes are handled:
/// <list type="bullet">
///   <item><description><c>"0001-01-01T00:00:00"</c> — naïve ISO 8601 without a timezone marker; read as UTC.</description></item>
///   <item><description><c>"2026-05-19T15:12:54Z"</c> — UTC.</description></item>
///   <item><description><c>"2026-05-19T15:12:54+03:00"</c> / <c>"-04:00"</c> — with explicit offset; converted to the UTC instant.</description></item>
/// </list>
/// Null, empty or unparseable values become <see cref="DateTime.MinValue"/> for
/// <see cref="DateTime"/> targets and <c>null</c> for nullable targets.
/// </remarks>
public class SveaDateTimeConverter : JsonConverter
{
    /// <inheritdoc />
    public override bool CanConvert(Type objectType)
    {
        return objectType == typeof(DateTime) || objectType == typeof(DateTime?);
    }

    /// <inheritdoc />
    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        // Only String and Date tokens are read; a JSON null, a number or any other token goes
        // straight to the fallback at the end.
        switch (reader.TokenType)
        {
            case JsonToken.String:
            {
                var s = reader.Value as string;
                if (string.IsNullOrWhiteSpace(s))
                    return objectType == typeof(DateTime) ? DateTime.MinValue : null;

                // AssumeUniversal counts a string without an offset, such as 2026-05-19T15:12:54,
                // as UTC, while Z or an explicit offset is honoured, so 15:12:54+03:00 becomes
                // 12:12:54 UTC.
                if (DateTimeOffset.TryParse(
                        s.Trim(),
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal,
                        out var parsedDto))
                {
                    // Returning UtcDateTime gives Kind Utc for every parsed string shape.
                    return parsedDto.UtcDateTime;
                }

                break; // unparseable; fall through to the default value
            }

            case JsonToken.Date:
            {
                // JSON.NET already materialised this as a CLR DateTime or
                // DateTimeOffset. Extract the instant in UTC so the offset
                // is not lost.
                if (reader.Value is DateTimeOffset dto)
                    return dto.UtcDateTime;

                // A Local value is shifted to UTC; an Unspecified value (no offset) is read as UTC.
                var dt = (DateTime)reader.Value;
                return dt.Kind == DateTimeKind.Local ? dt.ToUniversalTime() : DateTime.SpecifyKind(dt, DateTimeKind.Utc);
            }
        }

        return objectType == typeof(DateTime) ? DateTime.MinValue : null;
    }

    /// <inheritdoc />
    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        // ToUniversalTime treats an Unspecified value as local time; the format carries no Z
        // marker and drops fractional seconds.
        if (value is DateTime dt)
            writer.WriteValue(dt.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
        else
            writer.WriteNull();
    }
}
