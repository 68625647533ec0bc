// net48 has no System.DateOnly: a calendar date with no time or offset, with the members the callers use.
// System.Text.Json writes and reads it as a plain "yyyy-MM-dd" date, as on newer .NET.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace System;

[JsonConverter(typeof(DateOnlyJsonConverter))]
public readonly struct DateOnly : IEquatable<DateOnly>, IComparable<DateOnly>
{
    /// <summary>
    /// Holds the date as a DateTime at midnight, so DateTime's range and validity checks apply to
    /// every value.
    /// </summary>
    private readonly DateTime _date;

    /// <summary>
    /// An impossible day or month throws ArgumentOutOfRangeException from the DateTime constructor.
    /// </summary>
    public DateOnly(int year, int month, int day) => _date = new DateTime(year, month, day);

    /// <summary>
    /// .Date drops the time of day, so any two times on the same day give equal DateOnly values.
    /// </summary>
    private DateOnly(DateTime date) => _date = date.Date;

    public static DateOnly FromDateTime(DateTime dateTime) => new(dateTime);

    public bool Equals(DateOnly other) => _date == other._date;

    public override bool Equals(object? obj) => obj is DateOnly other && Equals(other);

    public override int GetHashCode() => _date.GetHashCode();

    public int CompareTo(DateOnly other) => _date.CompareTo(other._date);

    public static bool operator ==(DateOnly left, DateOnly right) => left.Equals(right);

    public static bool operator !=(DateOnly left, DateOnly right) => !left.Equals(right);

    /// <summary>
    /// A null or empty format falls back to "d", the provider's short date pattern.
    /// </summary>
    public string ToString(string? format, IFormatProvider? provider) => _date.ToString(string.IsNullOrEmpty(format) ? "d" : format, provider);

    public override string ToString() => ToString("d", CultureInfo.CurrentCulture);

    private sealed class DateOnlyJsonConverter : JsonConverter<DateOnly>
    {
        /// <summary>
        /// A JSON null reaches this as an empty string, which ParseExact rejects with a
        /// FormatException, as it does any text not in the "yyyy-MM-dd" shape.
        /// </summary>
        public override DateOnly Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => new(DateTime.ParseExact(reader.GetString() ?? string.Empty, "yyyy-MM-dd", CultureInfo.InvariantCulture));

        public override void Write(Utf8JsonWriter writer, DateOnly value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }
}
