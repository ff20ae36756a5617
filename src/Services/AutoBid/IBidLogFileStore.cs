/*
 * Contract for per-day bid log files: append entry batches asynchronously, and read back one day
 * or a date range, with each read capped at maxEntries.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BeltaVex.Services.AutoBid;

/// <summary>일자별 입찰 로그 파일 쓰기/조회 계약.</summary>
public interface IBidLogFileStore
{
    Task AppendAsync(IReadOnlyList<AutoBidLogEntry> entries, CancellationToken ct = default);

    IReadOnlyList<AutoBidLogEntry> LoadDay(DateTime day, int maxEntries);

    IReadOnlyList<AutoBidLogEntry> LoadRange(DateTime from, DateTime to, int maxEntries);
}
