/*
 * Persists update-check bookkeeping as indented camelCase JSON in one per-user file, leaving null
 * fields out. UpdateState is an immutable record, so callers change it through Update, which loads
 * the current file, applies a function that returns a new record, and writes that back atomically.
 * Load falls back to a blank state for a missing file, a JSON null, or JSON, I/O and access
 * errors.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using GarteVia.Core.Abstractions;

namespace GarteVia.Core.Updates;

public sealed record UpdateState
{
    /// <summary>最後に確認できた時刻。1回でも取れた後で失敗しても古い表示を残す判定に使う。</summary>
    public DateTimeOffset? LastCheckUtc { get; init; }

    /// <summary>最新版。取れた結果を覚えておくと、確認できない日にも案内できる。</summary>
    public string? LastCheckResult { get; init; }

    /// <summary>
    /// マニフェスト発行時刻で裏返し検知に使う。バージョン番号は持たない —
    /// <c>1.8.0-pre.53</c> は <c>1.9.0</c> より古く見えるが前のチャネルの
    /// 同じ版で、裏返しではない。
    /// </summary>
    public DateTimeOffset? NewestIssuedUtc { get; init; }

    public string? Latest { get; init; }

    /// <summary>最後に自分が適用した版。直前に動いていたのがそれより新しければ、今回は戻した。</summary>
    public string? UpdatedFrom { get; init; }
    public string? UpdatedTo { get; init; }

    /// <summary>戻したら案内しない版</summary>
    public string? PutBackVersion { get; init; }
}

/// <summary>
/// %APPDATA%\GarteVia\update-state.json。
/// DataFiles 設定を出していないので <see cref="IAppDataStore.WriteAllBytesAtomic"/> で直接書ける。
/// </summary>
public sealed class UpdateStateStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented        = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly IAppDataStore _store;
    private readonly WinPath       _file;

    public UpdateStateStore(IAppDataStore store, AppPaths paths, bool developerTest = false)
    {
        _store = store;
        // The developer-test flag sends reads and writes to the UpdateTestState path instead of
        // UpdateState.
        _file  = developerTest ? paths.UpdateTestState : paths.UpdateState;
    }

    public UpdateState Load()
    {
        try
        {
            // A null from ReadAllBytes and a JSON literal null both yield a blank record.
            // Exceptions other than the three types caught below propagate.
            return _store.ReadAllBytes(_file) is { } bytes
                ? JsonSerializer.Deserialize<UpdateState>(bytes, Options) ?? new UpdateState()
                : new UpdateState();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return new UpdateState();
        }
    }

    public void Save(UpdateState state)
        => _store.WriteAllBytesAtomic(_file, JsonSerializer.SerializeToUtf8Bytes(state, Options));

    /// <summary>読んで変えて書き戻す。更新確認自体が走っている間に他がないのでロックは取らない。</summary>
    public UpdateState Update(Func<UpdateState, UpdateState> change)
    {
        ArgumentNullException.ThrowIfNull(change);
        // change always receives a fresh Load, so an unreadable file hands it a blank state, and
        // Save then replaces the file with whatever change returns.
        var next = change(Load());
        Save(next);
        return next;
    }
}
