/*
 * Computes one year's public holidays, substitute days included, as a date-to-name map that is
 * cached per year. Fixed-date and lunar holidays are collected as rows carrying a group and a
 * weekend rule, and rows are merged by date into joined names. Each group is then checked for days
 * that fall on a weekend or clash with another holiday, and one substitute day is placed after
 * that group.
 */
using System.Collections.Concurrent;
using System.Globalization;

namespace AIExplorer.Services;

internal static class KoreanHolidays
{
    private static readonly ConcurrentDictionary<int, IReadOnlyDictionary<DateTime, string>> Cache = new();

    internal static IReadOnlyDictionary<DateTime, string> ForYear(int year) =>
        Cache.GetOrAdd(year, Build);

    /// <summary>
    /// Weekend 0 never substitutes; 1 substitutes Sundays and clashes; 2 also substitutes
    /// Saturdays.
    /// </summary>
    private record Holiday(DateTime Date, string Name, string Group, int Weekend);

    private static IReadOnlyDictionary<DateTime, string> Build(int year)
    {
        var result = new Dictionary<DateTime, string>();
        // Outside 2021–2050 an empty map is returned, and that empty map is cached too.
        if (year is < 2021 or > 2050)
            return result;
        var rows = new List<Holiday>();
        var lunar = new KoreanLunisolarCalendar();
        void Add(DateTime date, string name, int weekend = 0, string? group = null) =>
            rows.Add(new (date.Date, name, group ?? name, weekend));
        void Fixed(int month, int day, string name, int weekend = 0) =>
            Add(new (year, month, day), name, weekend);
        DateTime Lunar(int month, int day)
        {
            var leap = lunar.GetLeapMonth(year);
            // A leap month shifts the later months up by one in the calendar's numbering, so month
            // 8 becomes 9 when the leap month index is 5.
            return lunar.ToDateTime(year, leap > 0 && month >= leap ? month + 1 : month, day, 0, 0, 0, 0);
        }
        void Triple(DateTime day, string name)
        {
            Add(day.AddDays(-1), name + " 연휴", 1, name);
            Add(day, name, 1, name);
            Add(day.AddDays(1), name + " 연휴", 1, name);
        }
        Fixed(1, 1, "신정");
        Triple(Lunar(1, 1), "설날");
        Fixed(3, 1, "삼일절", year >= 2022 ? 2 : 0);
        if (year >= 2026) Fixed(5, 1, "노동절", 2);
        Fixed(5, 5, "어린이날", 2);
        Add(Lunar(4, 8), "부처님오신날", year >= 2023 ? 2 : 0);
        Fixed(6, 6, "현충일");
        if (year >= 2026) Fixed(7, 17, "제헌절", 2);
        Fixed(8, 15, "광복절", 2);
        Triple(Lunar(8, 15), "추석");
        Fixed(10, 3, "개천절", 2);
        Fixed(10, 9, "한글날", 2);
        Fixed(12, 25, "성탄절", year >= 2023 ? 2 : 0);
        if (year == 2022) { Fixed(3, 9, "대통령선거"); Fixed(6, 1, "전국동시지방선거"); }
        if (year == 2023) Fixed(10, 2, "임시공휴일");
        if (year == 2024) { Fixed(4, 10, "국회의원선거"); Fixed(10, 1, "임시공휴일"); }
        if (year == 2025) { Fixed(1, 27, "임시공휴일"); Fixed(6, 3, "대통령선거"); }
        if (year == 2026) Fixed(6, 3, "전국동시지방선거");

        foreach (var group in rows.GroupBy(row => row.Date))
            result[group.Key] = string.Join(" · ", group.Select(item => item.Name).Distinct());
        var consumed = new HashSet<DateTime>();
        // Groups are handled in order of their last day, so an earlier substitute is already in
        // the map when a later group looks for a free day.
        foreach (var entry in rows.Where(row => row.Weekend > 0).GroupBy(row => row.Group).OrderBy(items => items.Max(row => row.Date)))
        {
            // A weekday counts only when a holiday from another group shares that date.
            var eventDays = entry.Where(row => row.Date.DayOfWeek == DayOfWeek.Sunday ||
                    (row.Weekend == 2 && row.Date.DayOfWeek == DayOfWeek.Saturday) ||
                    (row.Date.DayOfWeek != DayOfWeek.Saturday && row.Date.DayOfWeek != DayOfWeek.Sunday &&
                     rows.Any(other => other.Date == row.Date && other.Group != row.Group)))
                .Select(row => row.Date).ToArray();
            // Groups whose qualifying days were all compensated already are skipped, so each clash
            // yields only one substitute.
            if (eventDays.Length == 0 || eventDays.All(consumed.Contains)) continue;
            consumed.UnionWith(eventDays);
            var day = entry.Max(row => row.Date).AddDays(1);
            // Finds the first weekday after the group's last day that is not already a holiday; a
            // date that lands in the next year is dropped.
            while (day.DayOfWeek == DayOfWeek.Sunday || day.DayOfWeek == DayOfWeek.Saturday || result.ContainsKey(day))
                day = day.AddDays(1);
            if (day.Year == year)
                result[day] = "대체공휴일 · " + entry.Key;
        }
        return result;
    }
}
