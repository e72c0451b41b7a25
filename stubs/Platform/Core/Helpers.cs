// Stand-in for the platform's small helpers: argument checks, string formatting, tracing,
// service look-up, enumerable extensions, URL-safe times and zip extraction.
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;

namespace FendaVia.Em2s;

public static class ValidationHelper
{
    public static void IsNotNull(this object value, string parameterName = null)
    {
        if (value == null)
        {
            throw new ArgumentNullException(parameterName ?? nameof(value));
        }
    }

    public static void IsNotNullOrWhiteSpace(this string value, string parameterName = null)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("The value must not be null, empty or white space.", parameterName ?? nameof(value));
        }
    }

    /// <summary>A time that is given must be UTC.</summary>
    public static void IsUtcDateTime(this DateTime? value, string parameterName = null)
    {
        if (value.HasValue && value.Value.Kind != DateTimeKind.Utc)
        {
            throw new ArgumentException($"The time {value.Value:o} is not UTC.", parameterName ?? nameof(value));
        }
    }

    public static void IsGreaterThan<T>(this T value, T other, string parameterName = null) where T : IComparable<T>
    {
        if (value.CompareTo(other) <= 0)
        {
            throw new ArgumentOutOfRangeException(parameterName ?? nameof(value), value, $"The value must be greater than {other}.");
        }
    }

    public static void AllItemsAreNotNull<T>(this IEnumerable<T> items, string parameterName = null)
    {
        if (items.Any(item => item == null))
        {
            throw new ArgumentException("The collection holds a null item.", parameterName ?? nameof(items));
        }
    }

    /// <summary>Throws for a time after the current UTC time.</summary>
    public static void IsLowerThanCurrentUtcTime(this DateTime value, string parameterName = null)
    {
        if (value > DateTime.UtcNow)
        {
            throw new ArgumentOutOfRangeException(parameterName ?? nameof(value), value, "The time is after the current UTC time.");
        }
    }
}

public static class StringHelper
{
    public static string FormatInvariantCulture(this string format, params object[] args) => string.Format(CultureInfo.InvariantCulture, format, args);

    public static string FormatCurrentCulture(this string format, params object[] args) => string.Format(CultureInfo.CurrentCulture, format, args);
}

public static class TraceSourceExtensions
{
    public static TraceSource Create(this string sourceName) => new TraceSource(sourceName);

    public static void TraceError(this TraceSource source, string message) => source.TraceEvent(TraceEventType.Error, 0, message);

    public static void TraceWarning(this TraceSource source, string message) => source.TraceEvent(TraceEventType.Warning, 0, message);

    public static void TraceVerbose(this TraceSource source, string format, params object[] args) => source.TraceEvent(TraceEventType.Verbose, 0, format, args);
}

public static class ServiceProviderExtensions
{
    /// <summary>The registered service of type T, or default when there is none.</summary>
    public static T GetService<T>(this IServiceProvider provider) => (T)provider.GetService(typeof(T));
}

public static class EnumerableExtensions
{
    public static bool Contains(this IEnumerable<string> source, string value, StringComparison comparison) => source.Any(s => string.Equals(s, value, comparison));

    public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
    {
        foreach (var item in items.ToList())
        {
            collection.Add(item);
        }
    }

    /// <summary>The selected values that are not null.</summary>
    public static IEnumerable<TResult> SelectNonNull<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, TResult> selector) => source.Select(selector).Where(r => r != null);
}

public static class JsonHelper
{
    /// <summary>
    /// The UTC time as URL-safe text: ISO 8601 basic format to the second, e.g. 20240131T154500Z
    /// (read back with DateTime.ParseExact(text, "yyyyMMdd'T'HHmmss'Z'", ...)).
    /// </summary>
    public static string ToJsonTime(DateTime time) => time.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
}

public static class ZipHelper
{
    /// <summary>Extracts every file of the zip into the target folder (keeping sub-folders) and returns their paths.</summary>
    public static IEnumerable<string> UnZipFile(string zipFilePath, string targetDirectory)
    {
        var files = new List<string>();
        using var archive = ZipFile.OpenRead(zipFilePath);
        foreach (var entry in archive.Entries.Where(e => !string.IsNullOrEmpty(e.Name)))
        {
            var path = Path.Combine(targetDirectory, entry.FullName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            entry.ExtractToFile(path, true);
            files.Add(path);
        }

        return files;
    }
}
