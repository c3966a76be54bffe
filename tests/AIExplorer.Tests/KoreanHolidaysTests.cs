using AIExplorer.Services;

namespace AIExplorer.Tests;

public class KoreanHolidaysTests
{
    [Fact]
    public void SubstituteDayFollowsHolidayOnWeekend()
    {
        // 2026-03-01 (삼일절) is a Sunday, so Monday 03-02 is its substitute day.
        var days = KoreanHolidays.ForYear(2026);
        Assert.Equal("삼일절", days[new DateTime(2026, 3, 1)]);
        Assert.True(days.ContainsKey(new DateTime(2026, 3, 2)));
        Assert.Empty(KoreanHolidays.ForYear(2019));
    }
}
