// .NET Framework 4.8 has no DateOnly/TimeOnly, and no served package brings them. The code only
// matches them in type patterns beside DateTime (no net48 data provider returns them), so these two
// small structs give those patterns their types, with the members the code calls.
namespace System;

public readonly struct DateOnly
{
    private readonly DateTime _date;
    public DateOnly(DateTime date) => _date = date.Date;
    public DateTime ToDateTime(TimeOnly time) => _date + new TimeSpan(time.Ticks);
    public DateTime ToDateTime(TimeOnly time, DateTimeKind kind) => DateTime.SpecifyKind(ToDateTime(time), kind);
    public int Year => _date.Year;
    public int Month => _date.Month;
    public int Day => _date.Day;
    public override string ToString() => _date.ToString("d");
}

public readonly struct TimeOnly
{
    public TimeOnly(long ticks) => Ticks = ticks;
    public long Ticks { get; }
    public static TimeOnly MinValue => default;
    public override string ToString() => new TimeSpan(Ticks).ToString();
}
