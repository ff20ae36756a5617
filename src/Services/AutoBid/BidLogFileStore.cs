/*
 * Persists bid-log rows as one CSV file per calendar day in the folder given by AppDataPaths, and
 * reads them back. AppendAsync groups rows by date, adds the header and BOM only when a file is
 * new or empty, and lets one writer run at a time. LoadDay keeps the last N data lines of one
 * file, and LoadRange spreads a total cap over the days that have files, newest first, then
 * returns the rows oldest first. Csv and ParseCsv are a matched pair that keep each row on one
 * physical line. Every public method does nothing while HasUser is false.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Text;
using BeltaVex.Infrastructure.Storage;
using Microsoft.Extensions.Logging;

namespace BeltaVex.Services.AutoBid;

// 입찰 로그를 일자별 CSV 파일(bidlog-yyyy-MM-dd.csv)로 이 PC 안에 보관한다.
public sealed class BidLogFileStore : IBidLogFileStore
{
    /// <summary>
    /// ToLine writes and TryParse reads fields by these positions, so adding or reordering a column
    /// means changing all three together. TryParse rejects lines with fewer fields than this.
    /// </summary>
    private static readonly string[] Header =
    {
        "Time", "TargetId", "Account", "Product", "Campaign", "Group", "Target", "Keyword",
        "TargetRank", "OldBid", "CurrentRank", "NewBid", "Action", "Status", "RowStatus", "Message"
    };

    private readonly ILogger<BidLogFileStore> _logger;
    private readonly AppDataPaths _paths;
    /// <summary>
    /// Admits one AppendAsync at a time, so two calls cannot interleave bytes or both treat a file
    /// as new and write two headers.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    /// <summary>
    /// Holds the last folder that was logged, so Dir logs only when the folder changes.
    /// </summary>
    private string? _loggedDir;

    public BidLogFileStore(ILogger<BidLogFileStore> logger, AppDataPaths paths)
    {
        _logger = logger;
        _paths = paths;
    }

    // 입찰 로그 저장 폴더. 매번 계산하되(루트 모드 전환 반영), 폴더가 바뀔 때만 로그로 남긴다.
    private string Dir
    {
        get
        {
            // Read on every access, so a folder change takes effect on the next call without
            // reconstructing the store.
            var dir = _paths.BidLogDir;
            if (_loggedDir != dir)
            {
                _loggedDir = dir;
                _logger.LogInformation("[BidLog] 입찰 로그 저장 폴더: {Dir}", dir);
            }
            return dir;
        }
    }

    /// <summary>
    /// The time of day is ignored by the format, so every entry from one date maps to the same
    /// file.
    /// </summary>
    private string PathFor(DateTime day)
        => Path.Combine(Dir, $"bidlog-{day:yyyy-MM-dd}.csv");

    public async Task AppendAsync(IReadOnlyList<AutoBidLogEntry> entries, CancellationToken ct = default)
    {
        // A null or empty list is a no-op and never touches the semaphore.
        if (entries is null || entries.Count == 0)
        {
            return;
        }

        // 미로그인 상태면 기록하지 않는다.
        if (!_paths.HasUser)
        {
            return;
        }

        // The semaphore is acquired before the try, so a cancellation while waiting throws without
        // reaching the finally, and nothing is released that was not taken.
        await _writeGate.WaitAsync(ct).ConfigureAwait(false);
        // If writing one day's file throws, the loop ends and later day groups in the same call
        // are not written. The error is logged and not rethrown.
        try
        {
            // 도착하는 대로 일자 파일에 기록하고 즉시 Flush 한다.
            foreach (var day in entries.GroupBy(e => e.Time.Date))
            {
                var path = PathFor(day.Key);
                var info = new FileInfo(path);
                // An existing zero-length file also counts as new, so it still gets the header and
                // BOM.
                var newFile = !info.Exists || info.Length == 0;

                var sb = new StringBuilder();
                if (newFile)
                {
                    sb.AppendLine(string.Join(",", Header.Select(Csv)));
                }
                foreach (var entry in day)
                {
                    sb.AppendLine(ToLine(entry));
                }

                // 새 파일에만 BOM — 여러 번 append 해도 파일당 BOM 1회 유지.
                var encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: newFile);
                var bytes = encoding.GetBytes(sb.ToString());
                if (newFile)
                {
                    bytes = encoding.GetPreamble().Concat(bytes).ToArray();
                }

                // Append mode creates a missing file. FileShare.Read lets LoadDay read while this
                // write is open.
                using var stream = new FileStream(
                    path, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Delete);
                await stream.WriteAsync(bytes, ct).ConfigureAwait(false);
                // Flushing each day's bytes before the next group means a later failure does not
                // lose rows already written.
                await stream.FlushAsync(ct).ConfigureAwait(false);
            }
        }
        // 취소는 오류가 아니므로 로그 없이 호출자에게 전파한다.
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // 로그 저장 실패가 입찰 처리 전체를 막지 않도록 삼킨다(파일은 보관 보조 수단).
            _logger.LogError(ex, "[BidLog] 입찰 로그 파일 저장 실패");
        }
        finally
        {
            _writeGate.Release();
        }
    }

    /// <summary>
    /// Returns up to maxEntries of the newest parsed rows in file order. It returns empty when the
    /// cap is zero or negative, no user is logged in, the file is missing, or any exception occurs
    /// (which is logged).
    /// </summary>
    public IReadOnlyList<AutoBidLogEntry> LoadDay(DateTime day, int maxEntries)
    {
        if (maxEntries <= 0 || !_paths.HasUser)
        {
            return Array.Empty<AutoBidLogEntry>();
        }

        var path = PathFor(day);
        if (!File.Exists(path))
        {
            return Array.Empty<AutoBidLogEntry>();
        }

        try
        {
            // 파일 끝쪽 최신 maxEntries 줄만 남긴다.
            var tail = new Queue<string>(Math.Min(maxEntries, 4096));
            // The first line is always skipped as the header, since AppendAsync starts every file
            // with one. StreamReader strips the BOM.
            var isHeader = true;
            var totalLines = 0;
            using (var stream = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
            {
                string? line;
                while ((line = reader.ReadLine()) is not null)
                {
                    if (isHeader)
                    {
                        isHeader = false;
                        continue;
                    }
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    // Counts every non-blank data line, not only the kept ones. It is used only in
                    // the log message.
                    totalLines++;
                    // This is a sliding window. With maxEntries 2 and lines a, b, c, the queue
                    // ends holding b and c.
                    if (tail.Count == maxEntries)
                    {
                        tail.Dequeue();
                    }
                    tail.Enqueue(line);
                }
            }

            var entries = new List<AutoBidLogEntry>(tail.Count);
            var skipped = 0;
            foreach (var line in tail)
            {
                // Parsing happens after trimming, so bad lines inside the window make the result
                // shorter. Older lines are not pulled in to replace them.
                if (TryParse(line, out var entry))
                {
                    entries.Add(entry);
                }
                else
                {
                    skipped++;
                }
            }

            if (skipped > 0)
            {
                _logger.LogWarning(
                    "[BidLog] 로드 {Day:yyyy-MM-dd}: 데이터 {Total}줄 → 파싱 {Parsed}건, 실패 {Skipped}건 (상한 {Max})",
                    day, totalLines, entries.Count, skipped, maxEntries);
            }
            else
            {
                _logger.LogDebug(
                    "[BidLog] 로드 {Day:yyyy-MM-dd}: 데이터 {Total}줄 → 파싱 {Parsed}건 (상한 {Max})",
                    day, totalLines, entries.Count, maxEntries);
            }
            return entries;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[BidLog] 입찰 로그 파일 로드 실패: {Path}", path);
            return Array.Empty<AutoBidLogEntry>();
        }
    }

    /// <summary>
    /// Returns rows for from..to inclusive, oldest first, capped at maxEntries total.
    /// </summary>
    public IReadOnlyList<AutoBidLogEntry> LoadRange(DateTime from, DateTime to, int maxEntries)
    {
        if (maxEntries <= 0 || !_paths.HasUser)
        {
            return Array.Empty<AutoBidLogEntry>();
        }

        var start = from.Date;
        var end = to.Date;
        // Reversed bounds are swapped rather than rejected.
        if (end < start)
        {
            (start, end) = (end, start);
        }
        // 최대 400일까지만 검사한다.
        if ((end - start).TotalDays > 400)
        {
            start = end.AddDays(-400);
        }

        // 최신 일자부터 파일이 있는 날을 모은다.
        var days = new List<DateTime>();
        var checkedDays = 0;
        var missingDays = 0;
        // Walks from end back to start, both inclusive, so days is ordered newest first.
        for (var day = end; day >= start; day = day.AddDays(-1))
        {
            checkedDays++;
            if (File.Exists(PathFor(day)))
            {
                days.Add(day);
            }
            else
            {
                missingDays++;
            }
        }

        var fileDays = days.Count;
        var chunks = new List<IReadOnlyList<AutoBidLogEntry>>();
        var total = 0;
        var remainingDays = fileDays;
        var remaining = maxEntries;
        var minPerDay = int.MaxValue;
        var maxPerDay = 0;
        foreach (var day in days)
        {
            if (remaining <= 0)
            {
                break;
            }

            // 남은 상한을 남은 일자 수로 나눠 일자별 상한을 정한다.
            var perDay = Math.Max(1, remaining / Math.Max(1, remainingDays));
            remainingDays--;
            minPerDay = Math.Min(minPerDay, perDay);
            maxPerDay = Math.Max(maxPerDay, perDay);

            var loaded = LoadDay(day, perDay);
            // A day with no parsable rows uses none of the cap.
            if (loaded.Count == 0)
            {
                continue;
            }
            chunks.Add(loaded);
            total += loaded.Count;
            remaining -= loaded.Count;
        }

        // 오래된 일자가 앞에 오도록 뒤집는다.
        chunks.Reverse();
        var result = new List<AutoBidLogEntry>(Math.Min(total, maxEntries));
        foreach (var chunk in chunks)
        {
            result.AddRange(chunk);
        }
        // Trims from the front, so the newest rows are kept if the total ever exceeds the cap.
        if (result.Count > maxEntries)
        {
            result.RemoveRange(0, result.Count - maxEntries);
        }

        // minPerDay stays int.MaxValue when no day was loaded, and is logged as 0.
        _logger.LogInformation(
            "[BidLog] 기간 로드 {From:yyyy-MM-dd}~{To:yyyy-MM-dd}: 검사 {Days}일(파일 {Files}일 / 없음 {Missing}일), 데이터 있는 파일 {WithData}개 → {Count}건 (일자별 상한 {MinPerDay}~{MaxPerDay}, 전체 상한 {Max}, 폴더 {Dir})",
            start, end, checkedDays, fileDays, missingDays, chunks.Count, result.Count,
            minPerDay == int.MaxValue ? 0 : minPerDay, maxPerDay, maxEntries, Dir);
        return result;
    }

    /// <summary>
    /// Round-trip "o" time and invariant numbers let TryParse restore Time with its DateTimeKind
    /// and read the numbers on any culture.
    /// </summary>
    private static string ToLine(AutoBidLogEntry e)
        => string.Join(",", new[]
        {
            Csv(e.Time.ToString("o", CultureInfo.InvariantCulture)),
            Csv(e.TargetId),
            Csv(e.Account),
            Csv(e.Product),
            Csv(e.Campaign),
            Csv(e.Group),
            Csv(e.Target),
            Csv(e.Keyword),
            Csv(e.TargetRank.ToString(CultureInfo.InvariantCulture)),
            Csv(e.OldBid.ToString(CultureInfo.InvariantCulture)),
            Csv(e.CurrentRank.ToString(CultureInfo.InvariantCulture)),
            Csv(e.NewBid.ToString(CultureInfo.InvariantCulture)),
            Csv(e.Action),
            Csv(e.Status),
            Csv(e.RowStatus ?? string.Empty),
            Csv(e.Message ?? string.Empty)
        });

    private static bool TryParse(string line, [NotNullWhen(true)] out AutoBidLogEntry? entry)
    {
        entry = null;
        var fields = ParseCsv(line);
        if (fields.Count < Header.Length)
        {
            return false;
        }

        // A row whose time is unparseable or default is rejected. The numeric fields below fall
        // back to 0 when they fail to parse.
        if (!DateTime.TryParse(fields[0], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var time)
            || time == default)
        {
            return false;
        }

        int.TryParse(fields[8], NumberStyles.Integer, CultureInfo.InvariantCulture, out var targetRank);
        long.TryParse(fields[9], NumberStyles.Integer, CultureInfo.InvariantCulture, out var oldBid);
        int.TryParse(fields[10], NumberStyles.Integer, CultureInfo.InvariantCulture, out var currentRank);
        long.TryParse(fields[11], NumberStyles.Integer, CultureInfo.InvariantCulture, out var newBid);

        // Empty RowStatus and Message come back as null, mirroring ToLine writing null as empty.
        entry = new AutoBidLogEntry
        {
            Time = time,
            TargetId = fields[1],
            Account = fields[2],
            Product = fields[3],
            Campaign = fields[4],
            Group = fields[5],
            Target = fields[6],
            Keyword = fields[7],
            TargetRank = targetRank,
            OldBid = oldBid,
            CurrentRank = currentRank,
            NewBid = newBid,
            Action = fields[12],
            Status = fields[13],
            RowStatus = string.IsNullOrEmpty(fields[14]) ? null : fields[14],
            Message = string.IsNullOrEmpty(fields[15]) ? null : fields[15]
        };
        return true;
    }

    /// <summary>
    /// A null or empty value becomes an empty field.
    /// </summary>
    private static string Csv(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // A line break becomes a space, since the reader takes one physical line per row.
        value = value.ReplaceLineEndings(" ");
        // The value is quoted only when it contains a comma or a quote. For example, a"b,c is
        // written as "a""b,c".
        var needsQuote = value.Contains(',') || value.Contains('"');
        var escaped = value.Replace("\"", "\"\"");
        return needsQuote ? "\"" + escaped + "\"" : escaped;
    }

    /// <summary>
    /// Parses one physical line; Csv writes no line break inside a value.
    /// </summary>
    private static List<string> ParseCsv(string line)
    {
        // A quote starts quoted mode even mid-field, a doubled quote inside quotes yields one
        // quote, and the last field is always added, so "a," gives two fields. For example,
        // x,"a""b,c",y parses to x, a"b,c and y.
        var fields = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (inQuotes)
            {
                if (ch == '"')
                {
                    if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        current.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else
                {
                    current.Append(ch);
                }
            }
            else if (ch == '"')
            {
                inQuotes = true;
            }
            else if (ch == ',')
            {
                fields.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(ch);
            }
        }
        fields.Add(current.ToString());
        return fields;
    }
}
