/*
 * Stand-in for .NET's DateOnly, which net48 lacks: a calendar day with only the members this
 * project calls, read and written in JSON as "yyyy-MM-dd".
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace System;

/// <summary>
/// ToString here gives yyyy-MM-dd in the invariant culture, unlike .NET's DateOnly, which uses the
/// current culture's short date.
/// </summary>
[JsonConverter(typeof(DateOnlyJsonConverter))]
public readonly struct DateOnly
{
    private const string ISO = "yyyy-MM-dd";
    private readonly DateTime _day;

    public DateOnly(int year, int month, int day) => _day = new DateTime(year, month, day);

    private DateOnly(DateTime day) => _day = day.Date;

    public string ToString(string format, IFormatProvider? provider) => _day.ToString(format, provider);

    public override string ToString() => ToString(ISO, CultureInfo.InvariantCulture);

    private sealed class DateOnlyJsonConverter : JsonConverter<DateOnly>
    {
        public override DateOnly Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            try { return new(DateTime.ParseExact(reader.GetString()!, ISO, CultureInfo.InvariantCulture)); }
            catch (FormatException e) { throw new JsonException("Not a day.", e); }
        }

        public override void Write(Utf8JsonWriter writer, DateOnly value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.ToString());
    }
}
