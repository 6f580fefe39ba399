/*
 * Immutable records that carry storage query results to callers: a summary of today's activity,
 * and a view of one day with its timeline segments, items and application paths.
 */
using System;
using System.Collections.Generic;

namespace DalraRo.Storage;

internal sealed record TodaySummary(double ActiveMinutes, double CapturedMinutes, int Blocks, List<AppTime> TopApps, double[] HourlyActiveMinutes, int UnsyncedToday, DateTimeOffset? FirstActivity);
internal sealed record DayView(double ActiveMinutes, List<DaySegment> Timeline, List<DayItem> Items, Dictionary<string, string> AppPaths);
internal sealed record DayItem(string Label, string Cat, string App, double Minutes);
