// Stand-in for the platform's core helpers: collection and date-time extensions.
using System.Collections.ObjectModel;

namespace FendaVia.Em2s.Core
{
    public static class ReadOnlyCollectionExtensions
    {
        public static ReadOnlyCollection<T> ToReadOnlyCollection<T>(this IEnumerable<T> source) => new ReadOnlyCollection<T>(source.ToList());
    }
}

namespace FendaVia.Em2s.Core.Common
{
    public static class DateTimeHelper
    {
        /// <summary>The smallest time, as UTC.</summary>
        public static readonly DateTime UtcMinValueInSeconds = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
    }

    public static class DateTimeExtensions
    {
        /// <summary>Rounds the time down to a whole multiple of the period.</summary>
        public static DateTime RoundDate(this DateTime date, TimeSpan period)
        {
            return new DateTime(date.Ticks - (date.Ticks % period.Ticks), date.Kind);
        }
    }
}
