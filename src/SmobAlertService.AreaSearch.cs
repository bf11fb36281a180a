/*
 * Runs an area-search follow-up after a hunt alert. It first decides, from configuration, a timed
 * pause and recent keyboard, mouse or controller input, whether the search command and a
 * screenshot may run. It then brings the game window forward, issues the command through the
 * game's chat-box function on the framework thread, and polls the search result list until it
 * differs from a baseline taken just before the command. Players are read from that list, filtered
 * to the alert's territory, or else from the object table; they are formatted into lines, split
 * into webhook-sized messages and posted, with the window screenshot sent first when one was
 * saved. Game-memory reads and native calls run inside framework-thread callbacks, waits stay on
 * the async path, and the resolved chat-box delegate and input timestamps live in fields shared
 * across calls.
 */
using Dalamud.Game;
using Dalamud.Plugin.Services;
using Dalamud.Utility;
using System.Collections.Concurrent;
using Lumina.Excel.Sheets;
using Dalamud.IoC;
using System.Net.Http.Json;
using System.Text;
using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;

namespace HuntVoidWatcher;

internal sealed partial class SmobAlertService
{
    /// <summary>
    /// Runs the full follow-up for one alert: control check, foreground, pre-delay, baseline,
    /// command, verified polling with retries, source choice, formatting and posting. It returns
    /// without posting anything when both effective switches are off, or when any of its three
    /// abort checks finds the monitored S-rank mob already reported defeated.
    /// </summary>
    private async Task SendAreaSearchFollowupAsync(
        string webhookUrl,
        uint territoryId,
        string territoryName,
        HuntRank? monitoredRank = null,
        string? monitoredMobName = null)
    {
        var config = _getConfig();
        // The control state is computed once here, so a pause set or input made during the long
        // waits below does not change this run.
        var controlState = ComputeAreaSearchControlState(config, DateTimeOffset.UtcNow);
        // Only both switches off stops the run. With the command off but the screenshot on, it
        // still posts a list from the object table and reports the screenshot as skipped, because
        // attachScreenshot also needs an executed command.
        if (!controlState.EffectiveCommandEnabled && !controlState.EffectiveScreenshotEnabled)
        {
            if (config.EnableDebugLog)
            {
                _pluginLog.Debug(
                    "Area search follow-up skipped by runtime control. cmd={Cmd}, shot={Shot}, pause={Pause}, autoSuppressed={Auto}, idleSec={IdleSec}",
                    controlState.EffectiveCommandEnabled,
                    controlState.EffectiveScreenshotEnabled,
                    controlState.TemporaryPauseActive,
                    controlState.AutoSuppressed,
                    controlState.InputIdleSeconds);
            }
            return;
        }

        var seaCommands = GetAreaSearchCommands(config.AreaSearchLanguageMode);
        var lang = config.NotificationLanguage;
        if (config.EnableDebugLog)
        {
            _pluginLog.Debug("Area search follow-up start. territoryId={TerritoryId}, commands=[{Commands}]", territoryId, string.Join(", ", seaCommands));
        }

        // Bringing the window forward is best effort; failure is only logged and the command is
        // still tried in the background.
        await EnsureGameWindowForegroundAsync(config, config.EnableDebugLog);
        await WaitBeforeAreaSearchCommandAsync(config, config.EnableDebugLog);
        // The first abort check comes after the waits, since the pre-command delay leaves time for
        // the monitored mob's defeat to be recorded.
        if (ShouldAbortAreaSearchFollowup(monitoredRank, territoryId, monitoredMobName, config.EnableDebugLog))
        {
            return;
        }

        // Baseline InfoProxy state right before /sea so we can verify a fresh request result.
        var infoProxyBaseline = await _framework.RunOnFrameworkThread(CaptureInfoProxyBaselineUnsafe);

        var commandExecuted = false;
        DateTimeOffset? commandExecutedAtUtc = null;
        // Commands are tried in the order GetAreaSearchCommands returns, and the loop stops at the
        // first one the native call accepts.
        if (controlState.EffectiveCommandEnabled)
        {
            foreach (var command in seaCommands)
            {
                bool handled = false;
                try
                {
                    // Here "handled" means only that the chat-box call returned without throwing,
                    // not that the game produced a result. An exception surfacing from the
                    // framework-thread call is caught below and counts as not handled.
                    handled = await _framework.RunOnFrameworkThread(() => TryExecuteNativeCommandUnsafe(command, config.EnableDebugLog));
                }
                catch (Exception ex)
                {
                    handled = false;
                    _pluginLog.Debug(ex, "Area search command execution failed via native shell command. command={Command}", command);
                }

                if (config.EnableDebugLog)
                {
                    _pluginLog.Debug("Area search command result. command={Command}, via=ProcessChatBox(signature), handled={Handled}", command, handled);
                }

                if (handled)
                {
                    commandExecuted = true;
                    // This timestamp is what WaitForAreaSearchRenderAsync measures elapsed time
                    // from before taking the screenshot.
                    commandExecutedAtUtc = DateTimeOffset.UtcNow;
                    break;
                }
            }
        }
        else if (config.EnableDebugLog)
        {
            _pluginLog.Debug(
                "Area search command execution skipped by compact control. baseEnabled={BaseEnabled}",
                controlState.BaseCommandEnabled);
        }

        if (!commandExecuted && config.EnableDebugLog)
        {
            _pluginLog.Debug(
                "Area search command was not executed via native ProcessChatBox path. /sea may need manual execution. commands=[{Commands}]",
                string.Join(", ", seaCommands));
        }

        var infoProxyPlayers = Array.Empty<AreaPlayerSnapshot>();
        // Polling only happens when the command was allowed. Otherwise infoProxyPlayers stays
        // empty and the object table fallback is used.
        if (controlState.EffectiveCommandEnabled)
        {
            // Negative retry counts clamp to zero, giving one poll and no re-issue. For example,
            // with 2 there are up to three polls and two re-issued commands.
            var maxRetries = Math.Max(0, config.AreaSearchRetryCount);
            bool strictVerified = false;
            for (var attempt = 0; attempt <= maxRetries; attempt++)
            {
                // When no command was executed, the poll's deadline is immediate, so it reads the
                // current list once.
                var pollResult = await WaitAndCaptureInfoProxyPlayersAsync(config.EnableDebugLog, infoProxyBaseline, commandExecuted);
                infoProxyPlayers = pollResult.Players;
                // Strict verification needs a request id change plus either a size or a content
                // change. Unlike the poll's own fresh flag, it does not check whether a request is
                // still in progress.
                strictVerified = pollResult.RequestChangedObserved &&
                                 (pollResult.DataSizeChangedObserved || pollResult.ContentChangedObserved);
                if (strictVerified)
                {
                    break;
                }

                // Without an executed command there is nothing to repeat, so a failed check ends
                // the loop at once; the last attempt also ends here.
                if (!commandExecuted || attempt >= maxRetries)
                {
                    if (config.EnableDebugLog)
                    {
                        _pluginLog.Debug(
                            "InfoProxy strict verification failed. retriesExhausted={Exhausted}, requestChanged={ReqChanged}, dataSizeChanged={SizeChanged}, contentChanged={ContentChanged}",
                            attempt >= maxRetries,
                            pollResult.RequestChangedObserved,
                            pollResult.DataSizeChangedObserved,
                            pollResult.ContentChangedObserved);
                    }

                    break;
                }

                if (config.EnableDebugLog)
                {
                    _pluginLog.Debug(
                        "InfoProxy matched previous result after /sea. retrying command. attempt={Attempt}/{Limit}",
                        attempt + 1,
                        maxRetries);
                }

                // Each retry repeats the pre-command delay and the defeat check, so a retry can
                // end the whole follow-up without posting.
                await WaitBeforeAreaSearchCommandAsync(config, config.EnableDebugLog);
                if (ShouldAbortAreaSearchFollowup(monitoredRank, territoryId, monitoredMobName, config.EnableDebugLog))
                {
                    return;
                }

                var retried = false;
                // A retry walks the same command list, and the first accepted command wins.
                foreach (var retryCommand in seaCommands)
                {
                    bool retryHandled = false;
                    try
                    {
                        retryHandled = await _framework.RunOnFrameworkThread(
                            () => TryExecuteNativeCommandUnsafe(retryCommand, config.EnableDebugLog));
                    }
                    catch (Exception ex)
                    {
                        retryHandled = false;
                        _pluginLog.Debug(ex, "Area search retry command failed via native shell command. command={Command}", retryCommand);
                    }

                    if (config.EnableDebugLog)
                    {
                        _pluginLog.Debug(
                            "Area search retry command result. command={Command}, attempt={Attempt}, handled={Handled}",
                            retryCommand,
                            attempt + 1,
                            retryHandled);
                    }

                    if (retryHandled)
                    {
                        retried = true;
                        commandExecuted = true;
                        commandExecutedAtUtc = DateTimeOffset.UtcNow;
                        break;
                    }
                }

                // If no command is accepted on a retry, the loop stops. Since commandExecuted was
                // already true to reach this point, the players from the failed poll are cleared
                // just below.
                if (!retried)
                {
                    if (config.EnableDebugLog)
                    {
                        _pluginLog.Debug("Area search retry command was not executed. stop retry loop.");
                    }

                    break;
                }
            }

            // Safety gate: if execution happened but strict data-change verification still failed,
            // do not reuse potentially old InfoProxy snapshot.
            if (!strictVerified && commandExecuted)
            {
                // Clearing the list here sends the run into the object table fallback further down
                // instead of posting a list that may predate the command.
                infoProxyPlayers = Array.Empty<AreaPlayerSnapshot>();
            }

            if (config.EnableDebugLog &&
                commandExecuted &&
                infoProxyPlayers.Length == 0)
            {
                _pluginLog.Debug(
                    "InfoProxy strict verification did not produce accepted result. baseline=(size={Size},cur={Cur},next={Next},fp=0x{Fp:X},content=0x{Content:X})",
                    infoProxyBaseline.DataSize,
                    infoProxyBaseline.CurrentRequestId,
                    infoProxyBaseline.NextRequestId,
                    infoProxyBaseline.Fingerprint,
                    infoProxyBaseline.ContentFingerprint);
            }
        }
        else if (config.EnableDebugLog)
        {
            _pluginLog.Debug("InfoProxy capture skipped because /sea execution is disabled by compact control.");
        }

        var players = Array.Empty<AreaPlayerSnapshot>();
        var sourceLabel = "InfoProxy";
        var hasFilteredEmptyAreaSearchResult = false;
        if (infoProxyPlayers.Length > 0)
        {
            // Entries whose territory id is zero or equals the alert's territory are kept. If none
            // match, the result is reported as empty for the area rather than falling back to the
            // object table.
            var filtered = infoProxyPlayers.Where(p => p.TerritoryId == 0 || p.TerritoryId == territoryId).ToArray();
            if (filtered.Length > 0)
            {
                players = filtered;
                sourceLabel = "InfoProxy(filtered)";
            }
            else
            {
                players = Array.Empty<AreaPlayerSnapshot>();
                sourceLabel = "InfoProxy(filtered-empty)";
                hasFilteredEmptyAreaSearchResult = true;
            }
        }
        else
        {
            // The fallback reads the client's current territory and nearby players, not the
            // territoryId passed in.
            players = await _framework.RunOnFrameworkThread(CaptureCurrentAreaPlayersFromObjectTable);
            sourceLabel = "ObjectTable(fallback)";
        }

        // This last abort check runs before any message is built or posted.
        if (ShouldAbortAreaSearchFollowup(monitoredRank, territoryId, monitoredMobName, config.EnableDebugLog))
        {
            return;
        }

        // At most 200 players are formatted, with IsReliable entries first and then names in
        // case-insensitive order. The Captured count in the summary still shows the full total.
        const int displayLimit = 200;
        var shownPlayers = players
            .OrderByDescending(static p => p.IsReliable)
            .ThenBy(static p => p.Name, StringComparer.OrdinalIgnoreCase)
            .Take(displayLimit)
            .ToArray();

        var lines = shownPlayers
            .Select(p => FormatLocationForDisplay(p, territoryName, lang))
            .ToArray();

        var (timeLabel, timeValue) = FormatNotificationTime(DateTimeOffset.UtcNow, lang);
        // A screenshot is only attached when it is allowed and a command was actually accepted.
        var attachScreenshot = controlState.EffectiveScreenshotEnabled && commandExecuted;
        // The truncated note compares the total with the formatted line count.
        // BuildAreaSearchChunks may drop further lines on top of that under its own limits.
        var summary = $"[{Localize(lang, "Area Search Result", "エリアサーチ結果")}]\n" +
                      $"{Localize(lang, "Area", "エリア")}: {territoryName} ({territoryId})\n" +
                      $"{timeLabel}: {timeValue}\n" +
                      $"{Localize(lang, "Captured", "取得件数")}: {players.Length}" +
                      (players.Length > lines.Length ? $" ({Localize(lang, "truncated", "表示上限")} {lines.Length})" : string.Empty) +
                      $"\n{Localize(lang, "Data Source", "データソース")}: {sourceLabel}\n" +
                      (attachScreenshot
                          ? Localize(lang, "Attachment: official /sea result window screenshot.", "添付: 公式 /sea 結果ウィンドウのスクリーンショット。")
                          : controlState.EffectiveScreenshotEnabled
                              ? Localize(lang, "Screenshot: skipped because /sea was not executed.", "スクリーンショット: /sea 未実行のため省略。")
                              : Localize(lang, "Screenshot: disabled by compact control.", "スクリーンショット: コンパクトUIで無効化中。"));

        // This allows up to 40 lines per message and 4 messages. An empty line list yields no
        // chunks, which is handled below.
        var chunks = BuildAreaSearchChunks(summary, lines, 40, 4);
        string? imagePath = null;
        if (attachScreenshot)
        {
            // The snapshot folder lives under the plugin's config directory and is created before
            // the capture, even if the capture later fails.
            var outDir = Path.Combine(_pluginInterface.ConfigDirectory.FullName, "AreaSearchSnapshots");
            Directory.CreateDirectory(outDir);
            try
            {
                // The second argument is true only when a command ran and the list returned
                // players, which adds the settle delay to the minimum wait.
                await WaitForAreaSearchRenderAsync(commandExecutedAtUtc, commandExecuted && infoProxyPlayers.Length > 0, config, config.EnableDebugLog);
                imagePath = await CaptureGameWindowScreenshotAsync(outDir, territoryId);
            }
            catch (Exception ex)
            {
                // A capture failure is only logged; the messages are still posted, with a failure
                // note added to the first one.
                _pluginLog.Warning(ex, "Failed to capture /sea result screenshot.");
            }
        }
        else if (controlState.EffectiveScreenshotEnabled && config.EnableDebugLog)
        {
            _pluginLog.Debug("Area-search screenshot capture skipped because /sea was not executed.");
        }
        else if (config.EnableDebugLog)
        {
            _pluginLog.Debug(
                "Area-search screenshot capture skipped by compact control. baseEnabled={BaseEnabled}",
                controlState.BaseScreenshotEnabled);
        }

        // With no lines, a single message is sent: the summary plus a note that tells a
        // territory-filtered empty list apart from nothing being captured at all.
        if (chunks.Length == 0)
        {
            var emptySuffix = hasFilteredEmptyAreaSearchResult
                ? Localize(lang, "(no characters in the target area)", "（該当エリアにキャラクター無し）")
                : Localize(lang, "(no players captured)", "（プレイヤー情報を取得できませんでした）");
            chunks =
            [
                summary + "\n" + emptySuffix
            ];
        }

        // When an image file exists, it goes out first with its own lead text, followed by every
        // chunk unchanged.
        if (!string.IsNullOrWhiteSpace(imagePath) && File.Exists(imagePath))
        {
            var screenshotLead = Localize(lang, "[Area Search Screenshot] Official /sea result window.", "[エリアサーチスクリーンショット] 公式 /sea 結果ウィンドウ。");
            await _webhookClient.SendMessageWithFileAsync(
                webhookUrl,
                screenshotLead,
                imagePath,
                Path.GetFileName(imagePath));
            for (var i = 0; i < chunks.Length; i++)
            {
                await _webhookClient.SendMessageAsync(webhookUrl, chunks[i]);
            }
        }
        else
        {
            for (var i = 0; i < chunks.Length; i++)
            {
                var msg = chunks[i];
                // The failure note goes only on the first chunk and only when a screenshot was
                // expected, which covers both a thrown capture and a null path.
                if (i == 0 && attachScreenshot)
                {
                    msg += "\n" + Localize(lang, "(screenshot capture failed)", "（スクリーンショット取得に失敗）");
                }

                await _webhookClient.SendMessageAsync(webhookUrl, msg);
            }
        }

        if (config.EnableDebugLog)
        {
            _pluginLog.Debug(
                "Area search follow-up complete. territoryId={TerritoryId}, source={Source}, infoProxyCount={InfoProxyCount}, sentLines={SentLines}",
                territoryId,
                sourceLabel,
                infoProxyPlayers.Length,
                lines.Length);
        }
    }

    /// <summary>
    /// Gives outside callers the same state the follow-up would compute at this moment, including
    /// live idle seconds.
    /// </summary>
    public AreaSearchControlState GetAreaSearchControlState()
    {
        var config = _getConfig();
        return ComputeAreaSearchControlState(config, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Both effective switches share the same pause and input suppression. The base values are
    /// carried along unchanged for logging and display.
    /// </summary>
    private AreaSearchControlState ComputeAreaSearchControlState(ObserverConfiguration config, DateTimeOffset nowUtc)
    {
        var baseCommand = config.EnableAreaSearchCommand;
        var baseScreenshot = config.EnableAreaSearchScreenshot;
        // A stored time of zero or less means no pause. MinValue never exceeds now, so
        // tempPauseActive is false in that case.
        var pauseUntil = config.AreaSearchTemporaryDisableUntilUnixSeconds > 0L
            ? DateTimeOffset.FromUnixTimeSeconds(config.AreaSearchTemporaryDisableUntilUnixSeconds)
            : DateTimeOffset.MinValue;
        var tempPauseActive = pauseUntil > nowUtc;
        var pauseRemaining = tempPauseActive ? pauseUntil - nowUtc : (TimeSpan?)null;

        var inputIdleSeconds = GetInputIdleSeconds(nowUtc);
        // Suppression is active while the user has given input recently: idle time below the
        // threshold, which is raised to at least 10 seconds. For example, a threshold of 5 becomes
        // 10, so 7 idle seconds suppresses and 12 allows.
        var autoSuppressed = config.AreaSearchAutoToggleByInputIdle &&
                             inputIdleSeconds < Math.Max(10, config.AreaSearchAutoIdleThresholdSeconds);

        var effectiveCommand = baseCommand && !tempPauseActive && !autoSuppressed;
        var effectiveScreenshot = baseScreenshot && !tempPauseActive && !autoSuppressed;
        return new AreaSearchControlState(
            baseCommand,
            baseScreenshot,
            effectiveCommand,
            effectiveScreenshot,
            tempPauseActive,
            autoSuppressed,
            inputIdleSeconds,
            pauseRemaining);
    }

    /// <summary>
    /// Returns at once when no command time exists. The required delay is the larger of the
    /// configured value (at least 1 second) and the sum of the fixed minimum constants. Only the
    /// remainder is awaited, so with 3 s required and 2.2 s already spent polling, it waits 0.8 s.
    /// </summary>
    private async Task WaitForAreaSearchRenderAsync(
        DateTimeOffset? commandExecutedAtUtc,
        bool hasInfoProxyResults,
        ObserverConfiguration config,
        bool enableDebugLog)
    {
        if (commandExecutedAtUtc is null)
        {
            return;
        }

        var configuredDelay = TimeSpan.FromSeconds(Math.Max(1, config.AreaSearchPostCommandScreenshotDelaySeconds));
        var legacyMinRequiredDelay = LegacyMinAreaSearchScreenshotDelay + LegacyExtraAreaSearchRenderDelay +
                                     (hasInfoProxyResults ? LegacyAreaSearchResultUiSettleDelay : TimeSpan.Zero);
        var requiredDelay = configuredDelay > legacyMinRequiredDelay ? configuredDelay : legacyMinRequiredDelay;

        var elapsed = DateTimeOffset.UtcNow - commandExecutedAtUtc.Value;
        if (elapsed < requiredDelay)
        {
            var remaining = requiredDelay - elapsed;
            if (enableDebugLog)
            {
                _pluginLog.Debug(
                    "Area-search screenshot delay wait. elapsedMs={ElapsedMs}, waitMs={WaitMs}, configuredMs={ConfiguredMs}, legacyMinMs={LegacyMinMs}",
                    (int)elapsed.TotalMilliseconds,
                    (int)remaining.TotalMilliseconds,
                    (int)configuredDelay.TotalMilliseconds,
                    (int)legacyMinRequiredDelay.TotalMilliseconds);
            }

            await Task.Delay(remaining);
        }
    }

    /// <summary>
    /// Negative settings clamp to zero, and zero skips the wait entirely. The wait is whole seconds
    /// only.
    /// </summary>
    private async Task WaitBeforeAreaSearchCommandAsync(ObserverConfiguration config, bool enableDebugLog)
    {
        var preDelaySec = Math.Max(0, config.AreaSearchPreCommandDelaySeconds);
        if (preDelaySec <= 0)
        {
            return;
        }

        var preDelay = TimeSpan.FromSeconds(preDelaySec);
        if (enableDebugLog)
        {
            _pluginLog.Debug("Area-search pre-command delay wait. waitMs={WaitMs}", (int)preDelay.TotalMilliseconds);
        }

        await Task.Delay(preDelay);
    }

    /// <summary>
    /// Only an S-rank alert with a mob name can abort; other ranks always return false. It matches
    /// observed mobs in the same territory flagged DefeatNotified, comparing names after
    /// NormalizeHuntName with an ordinal comparison.
    /// </summary>
    private bool ShouldAbortAreaSearchFollowup(
        HuntRank? monitoredRank,
        uint territoryId,
        string? monitoredMobName,
        bool enableDebugLog)
    {
        if (monitoredRank != HuntRank.S || string.IsNullOrWhiteSpace(monitoredMobName))
        {
            return false;
        }

        var normalizedName = NormalizeHuntName(monitoredMobName);
        var alreadyDefeated = _observedAbMobs.Values.Any(state =>
            state.Rank == HuntRank.S &&
            state.TerritoryId == territoryId &&
            state.DefeatNotified &&
            string.Equals(NormalizeHuntName(state.Name), normalizedName, StringComparison.Ordinal));
        if (alreadyDefeated && enableDebugLog)
        {
            _pluginLog.Debug(
                "Area-search follow-up aborted because monitored S-mob was already defeated. territoryId={TerritoryId}, mob={Mob}",
                territoryId,
                monitoredMobName);
        }

        return alreadyDefeated;
    }

    /// <summary>
    /// Returns immediately when a window of this process already has focus. Otherwise it makes
    /// retryCount+1 attempts, each polling every 50 ms for up to 1200 ms, with the retry delay only
    /// between attempts. With 2 retries, the worst case is about 3.6 s plus two delays.
    /// </summary>
    private async Task EnsureGameWindowForegroundAsync(ObserverConfiguration config, bool enableDebugLog)
    {
        if (IsGameWindowForeground())
        {
            if (enableDebugLog)
            {
                _pluginLog.Debug("Game window is already foreground before /sea execution.");
            }

            return;
        }

        var retryCount = Math.Max(0, config.AreaSearchForegroundRetryCount);
        var retryDelay = TimeSpan.FromSeconds(Math.Max(0, config.AreaSearchForegroundRetryDelaySeconds));

        for (var attempt = 0; attempt <= retryCount; attempt++)
        {
            var activationRequested = await _framework.RunOnFrameworkThread(() =>
                TryBringGameWindowToForegroundUnsafe(enableDebugLog));
            if (enableDebugLog)
            {
                _pluginLog.Debug(
                    "Foreground activation attempt complete. attempt={Attempt}/{Total}, activationRequested={ActivationRequested}",
                    attempt + 1,
                    retryCount + 1,
                    activationRequested);
            }

            const int pollIntervalMs = 50;
            const int maxWaitMs = 1200;
            var waitedMs = 0;
            while (waitedMs < maxWaitMs && !IsGameWindowForeground())
            {
                await Task.Delay(pollIntervalMs);
                waitedMs += pollIntervalMs;
            }

            var foreground = IsGameWindowForeground();
            if (enableDebugLog)
            {
                _pluginLog.Debug(
                    "Foreground wait finished before /sea execution. attempt={Attempt}/{Total}, foreground={Foreground}, waitedMs={WaitedMs}",
                    attempt + 1,
                    retryCount + 1,
                    foreground,
                    waitedMs);
            }

            if (foreground)
            {
                return;
            }

            if (attempt >= retryCount)
            {
                break;
            }

            if (retryDelay > TimeSpan.Zero)
            {
                await Task.Delay(retryDelay);
            }
        }

        if (enableDebugLog)
        {
            _pluginLog.Debug(
                "Failed to bring game window to foreground before /sea execution after retries. retries={Retries}, retryDelaySec={RetryDelaySec}",
                retryCount,
                config.AreaSearchForegroundRetryDelaySeconds);
        }
    }

    /// <summary>
    /// Must run on the framework thread, as its caller does. A minimized window is restored,
    /// otherwise shown; if SetForegroundWindow is refused, the window is raised and the call
    /// repeated. Success is reported if any of the three checks sees the game in front.
    /// </summary>
    private bool TryBringGameWindowToForegroundUnsafe(bool enableDebugLog)
    {
        var hwnd = ResolveGameWindowHandleForActivation();
        if (hwnd == IntPtr.Zero)
        {
            if (enableDebugLog)
            {
                _pluginLog.Debug("Game window handle was not resolved for foreground activation.");
            }

            return false;
        }

        if (GetForegroundWindow() == hwnd)
        {
            return true;
        }

        if (IsIconic(hwnd))
        {
            _ = ShowWindow(hwnd, SwRestore);
        }
        else
        {
            _ = ShowWindow(hwnd, SwShow);
        }

        var result = SetForegroundWindow(hwnd);
        if (!result)
        {
            _ = BringWindowToTop(hwnd);
            result = SetForegroundWindow(hwnd);
        }

        if (enableDebugLog)
        {
            _pluginLog.Debug(
                "Tried foreground activation. handle=0x{Handle:X}, setForegroundResult={Result}",
                hwnd.ToInt64(),
                result);
        }

        return result || GetForegroundWindow() == hwnd || IsGameWindowForeground();
    }

    /// <summary>
    /// Candidates are checked in order: process main window, the plugin UI window handle, then
    /// whatever window is in front. The first non-zero handle owned by this process wins, so a
    /// foreground window of another program is never returned.
    /// </summary>
    private nint ResolveGameWindowHandleForActivation()
    {
        var pid = unchecked((uint)Environment.ProcessId);
        var candidates = new[]
        {
            Process.GetCurrentProcess().MainWindowHandle,
            _pluginInterface.UiBuilder.WindowHandlePtr,
            GetForegroundWindow()
        };

        foreach (var candidate in candidates)
        {
            if (candidate == IntPtr.Zero)
            {
                continue;
            }

            _ = GetWindowThreadProcessId(candidate, out var procId);
            if (procId != pid)
            {
                continue;
            }

            return candidate;
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// Must run on the framework thread. It rejects blank text, an unresolved chat-box function, a
    /// null UI module, and commands whose UTF-8 form is empty or over 500 bytes, then marshals the
    /// payload into a 400-byte unmanaged buffer and calls the function. A true result means only
    /// that the call did not throw.
    /// </summary>
    private unsafe bool TryExecuteNativeCommandUnsafe(string command, bool enableDebugLog)
    {
        if (enableDebugLog)
        {
            _pluginLog.Debug("TryExecuteNativeCommandUnsafe enter. command={Command}", command);
        }

        if (string.IsNullOrWhiteSpace(command))
        {
            return false;
        }

        if (!IsGameWindowForeground() && enableDebugLog)
        {
            _pluginLog.Debug("TryExecuteNativeCommandUnsafe continues in background (non-foreground). command={Command}", command);
        }

        if (!TryResolveProcessChatBox(enableDebugLog, out var processChatBox))
        {
            return false;
        }

        var framework = FFXIVClientStructs.FFXIV.Client.System.Framework.Framework.Instance();
        var uiModule = (nint)framework->GetUIModule();
        if (enableDebugLog)
        {
            _pluginLog.Debug("Framework.Instance()->GetUIModule() result: {Result}", uiModule == IntPtr.Zero ? "null" : "ok");
        }

        if (uiModule == IntPtr.Zero)
        {
            return false;
        }

        var commandUtf8 = Encoding.UTF8.GetBytes(command);
        if (commandUtf8.Length == 0 || commandUtf8.Length > 500)
        {
            if (enableDebugLog)
            {
                _pluginLog.Debug("ProcessChatBox skipped due to invalid command byte-length. command={Command}, byteLen={Len}", command, commandUtf8.Length);
            }

            return false;
        }

        // The payload is disposed when the method exits, and the buffer is freed in the finally
        // block even when the native call throws.
        using var payload = new ChatPayload(commandUtf8);
        var messageBuffer = Marshal.AllocHGlobal(400);
        try
        {
            // fDeleteOld is false because the buffer was just allocated and holds no earlier
            // structure to release.
            Marshal.StructureToPtr(payload, messageBuffer, false);
            processChatBox(uiModule, messageBuffer, IntPtr.Zero, 0);
            if (enableDebugLog)
            {
                _pluginLog.Debug("ProcessChatBox called successfully. command={Command}", command);
            }

            return true;
        }
        catch (Exception ex)
        {
            _pluginLog.Warning(ex, "ProcessChatBox threw exception. command={Command}", command);
            return false;
        }
        finally
        {
            Marshal.FreeHGlobal(messageBuffer);
        }
    }

    /// <summary>
    /// After the first success the delegate is cached, and every later call returns it without
    /// scanning. Signatures are tried in order, and one whose probe throws is logged and skipped.
    /// On total failure nothing is cached, so the next call scans again.
    /// </summary>
    private bool TryResolveProcessChatBox(bool enableDebugLog, out ProcessChatBoxDelegate processChatBox)
    {
        if (_processChatBox is not null)
        {
            processChatBox = _processChatBox;
            return true;
        }

        foreach (var signature in ProcessChatBoxSignatures)
        {
            try
            {
                var address = _sigScanner.ScanText(signature);
                if (address == IntPtr.Zero)
                {
                    continue;
                }

                _processChatBox = Marshal.GetDelegateForFunctionPointer<ProcessChatBoxDelegate>(address);
                if (enableDebugLog)
                {
                    _pluginLog.Debug("Resolved ProcessChatBox signature. signature=\"{Signature}\", address=0x{Address:X}", signature, (long)address);
                }

                processChatBox = _processChatBox;
                return true;
            }
            catch (Exception ex)
            {
                if (enableDebugLog)
                {
                    _pluginLog.Debug(ex, "ProcessChatBox signature probe failed. signature=\"{Signature}\"", signature);
                }
            }
        }

        if (enableDebugLog)
        {
            _pluginLog.Debug("Failed to resolve ProcessChatBox signature. signatures=[{Signatures}]", string.Join(", ", ProcessChatBoxSignatures));
        }

        processChatBox = null!;
        return false;
    }

    /// <summary>
    /// Any window owned by the game process counts as foreground; it is not tied to one particular
    /// handle.
    /// </summary>
    private bool IsGameWindowForeground()
    {
        var foregroundHwnd = GetForegroundWindow();
        if (foregroundHwnd == IntPtr.Zero)
        {
            return false;
        }

        _ = GetWindowThreadProcessId(foregroundHwnd, out var foregroundPid);
        var gamePid = unchecked((uint)Environment.ProcessId);
        return foregroundPid == gamePid;
    }

    /// <summary>
    /// Idle time is floored to whole seconds. A last-input time later than now gives 0.
    /// </summary>
    private int GetInputIdleSeconds(DateTimeOffset nowUtc)
    {
        RefreshLastInputTimestamp(nowUtc);
        var idle = nowUtc - _lastAnyInputObservedAtUtc;
        if (idle < TimeSpan.Zero)
        {
            return 0;
        }

        return (int)Math.Clamp(Math.Floor(idle.TotalSeconds), 0, int.MaxValue);
    }

    /// <summary>
    /// The OS last-input time only ever moves the stored timestamp forward. Controllers are sampled
    /// at most every 250 ms, and detected controller activity sets the timestamp to now.
    /// </summary>
    private void RefreshLastInputTimestamp(DateTimeOffset nowUtc)
    {
        if (TryGetLastInputTimestampUtc(nowUtc, out var osLastInputUtc) &&
            osLastInputUtc > _lastAnyInputObservedAtUtc)
        {
            _lastAnyInputObservedAtUtc = osLastInputUtc;
        }

        // Poll controller at a slower rate to reduce overhead.
        if (nowUtc < _nextInputSampleAtUtc)
        {
            return;
        }

        _nextInputSampleAtUtc = nowUtc.AddMilliseconds(250);
        if (TryDetectControllerInput(nowUtc))
        {
            _lastAnyInputObservedAtUtc = nowUtc;
        }
    }

    /// <summary>
    /// The idle time comes from the tick count minus the recorded tick in unchecked 32-bit
    /// arithmetic, so it stays correct across tick wrap. For example, a tick count of 100 after
    /// wrap against a recorded 4294967000 gives 396 ms.
    /// </summary>
    private static bool TryGetLastInputTimestampUtc(DateTimeOffset nowUtc, out DateTimeOffset lastInputUtc)
    {
        lastInputUtc = DateTimeOffset.MinValue;
        var info = new LastInputInfo
        {
            CbSize = (uint)Marshal.SizeOf<LastInputInfo>()
        };

        if (!GetLastInputInfo(ref info))
        {
            return false;
        }

        var idleMs = unchecked((uint)Environment.TickCount - info.DwTime);
        lastInputUtc = nowUtc - TimeSpan.FromMilliseconds(idleMs);
        return true;
    }

    /// <summary>
    /// A slot that cannot be read is reset. The first successful read only records the packet
    /// number, so connecting a controller does not count as input. A later change counts and
    /// returns at once, leaving the remaining slots unsampled until the next pass.
    /// </summary>
    private bool TryDetectControllerInput(DateTimeOffset nowUtc)
    {
        for (var userIndex = 0u; userIndex < 4; userIndex++)
        {
            if (!TryGetXInputState(userIndex, out var state))
            {
                _xInputPacketInitialized[userIndex] = false;
                _lastXInputPacketNumbers[userIndex] = 0;
                continue;
            }

            if (!_xInputPacketInitialized[userIndex])
            {
                _xInputPacketInitialized[userIndex] = true;
                _lastXInputPacketNumbers[userIndex] = state.DwPacketNumber;
                continue;
            }

            if (_lastXInputPacketNumbers[userIndex] != state.DwPacketNumber)
            {
                _lastXInputPacketNumbers[userIndex] = state.DwPacketNumber;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The legacy import is tried when the primary DLL or entry point is missing, and also when the
    /// primary call returns anything but success. Any failure of the legacy call yields false with
    /// a default state.
    /// </summary>
    private static bool TryGetXInputState(uint userIndex, out XInputState state)
    {
        try
        {
            if (XInputGetState(userIndex, out state) == ErrorSuccess)
            {
                return true;
            }
        }
        catch (DllNotFoundException)
        {
        }
        catch (EntryPointNotFoundException)
        {
        }

        try
        {
            return XInputGetStateLegacy(userIndex, out state) == ErrorSuccess;
        }
        catch
        {
            state = default;
            return false;
        }
    }

    /// <summary>
    /// A 5-second timeout at 250 ms intervals allows roughly 20 reads of the list per poll.
    /// </summary>
    private static readonly TimeSpan InfoProxyPollTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan InfoProxyPollInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// The area search command of each client language, in the order English, German, French,
    /// Japanese; only the client's own command unless every language is to be tried.
    /// </summary>
    private string[] GetAreaSearchCommands(ObserverConfiguration.AreaSearchLanguageModeType mode)
    {
        (ClientLanguage Language, string Command)[] commands =
        [
            (ClientLanguage.English, "/sea"),
            (ClientLanguage.German, "/suche"),
            (ClientLanguage.French, "/recherche"),
            (ClientLanguage.Japanese, "/サーチ")
        ];
        // AllLanguages returns all four commands in table order.
        if (mode == ObserverConfiguration.AreaSearchLanguageModeType.AllLanguages)
        {
            return commands.Select(x => x.Command).ToArray();
        }

        var language = _clientState.ClientLanguage;
        // If the client language has no entry, this falls back to the single English command.
        return commands.Where(x => x.Language == language).Select(x => x.Command).DefaultIfEmpty("/sea").ToArray();
    }

    /// <summary>
    /// The baseline keeps only the header values and both hashes; the player list is dropped.
    /// </summary>
    private InfoProxyBaseline CaptureInfoProxyBaselineUnsafe()
    {
        var state = CaptureInfoProxyStateUnsafe();
        return new InfoProxyBaseline(state.DataSize, state.CurrentRequestId, state.NextRequestId, state.Fingerprint, state.ContentFingerprint);
    }

    /// <summary>
    /// After an executed command, polls the search results until a request newer than the
    /// baseline has answered with other data, or the poll time runs out; without one, the results
    /// already held (a /sea run by hand) are read once.
    /// </summary>
    private async Task<InfoProxyPollResult> WaitAndCaptureInfoProxyPlayersAsync(bool enableDebugLog, InfoProxyBaseline baseline, bool commandExecuted)
    {
        // Without an executed command the deadline is now, so the loop reads once and returns
        // whatever the flags show.
        var deadline = DateTimeOffset.UtcNow + (commandExecuted ? InfoProxyPollTimeout : TimeSpan.Zero);
        var requestChanged = false;
        var dataSizeChanged = false;
        var contentChanged = false;
        while (true)
        {
            var state = await _framework.RunOnFrameworkThread(CaptureInfoProxyStateUnsafe);
            // The flags are sticky: once a difference from the baseline is seen, it stays true
            // even if a later read matches again.
            requestChanged |= state.CurrentRequestId != baseline.CurrentRequestId || state.NextRequestId != baseline.NextRequestId;
            dataSizeChanged |= state.DataSize != baseline.DataSize;
            contentChanged |= state.ContentFingerprint != baseline.ContentFingerprint;
            // Fresh additionally needs the request to be finished, meaning the current and next
            // request ids are equal.
            var fresh = !state.InProgress && requestChanged && (dataSizeChanged || contentChanged);
            if (fresh || DateTimeOffset.UtcNow >= deadline)
            {
                if (enableDebugLog)
                {
                    _pluginLog.Debug(
                        "InfoProxy poll finished. fresh={Fresh}, players={Players}, size={Size}, cur={Cur}, next={Next}, fp=0x{Fp:X}, content=0x{Content:X}",
                        fresh,
                        state.Players.Length,
                        state.DataSize,
                        state.CurrentRequestId,
                        state.NextRequestId,
                        state.Fingerprint,
                        state.ContentFingerprint);
                }

                return new InfoProxyPollResult(state.Players, fresh, requestChanged, dataSizeChanged, contentChanged);
            }

            await Task.Delay(InfoProxyPollInterval);
        }
    }

    /// <summary>
    /// Reads the search results: each entry's name (a trailing "@world/location" id pair is cut
    /// off and used when the ids are missing), world, location and online statuses, with both
    /// fingerprints over what was read.
    /// </summary>
    private unsafe InfoProxyState CaptureInfoProxyStateUnsafe()
    {
        var proxy = FFXIVClientStructs.FFXIV.Client.UI.Info.InfoProxySearch.Instance();
        if (proxy is null)
        {
            // A missing proxy yields no players with every size, id and hash zero.
            return new InfoProxyState([], 0, false, 0, 0, 0, 0);
        }

        var list = &proxy->InfoProxyCommonList;
        var fingerprint = new FingerprintAccumulator();
        var content = new ContentFingerprintAccumulator();
        // Header fields go only into the general fingerprint. The content fingerprint covers entry
        // values and the kept-player count, so an identical list under a new request id gives the
        // same content hash.
        HashUInt(list->DataSize, ref fingerprint);
        HashUInt(list->EntryCount, ref fingerprint);
        HashUInt(list->CurrentRequestId, ref fingerprint);
        HashUInt(list->NextRequestId, ref fingerprint);
        var selfName = _objectTable.LocalPlayer?.Name.TextValue?.Trim() ?? string.Empty;
        var players = new List<AreaPlayerSnapshot>();
        // A null entry array ends the loop before reading anything.
        for (var i = 0; list->CharData is not null && i < list->EntryCount; i++)
        {
            var entry = list->CharData[i];
            var rawName = entry.NameString;
            // The current world is preferred over the home world. Ids parsed from the name suffix
            // only fill in values that are zero.
            uint worldId = entry.CurrentWorld != 0 ? entry.CurrentWorld : entry.HomeWorld;
            uint locationId = entry.Location;
            if (TryParseInfoProxyNameSuffixIds(rawName, out var suffixWorldId, out var suffixLocationId))
            {
                worldId = worldId != 0 ? worldId : suffixWorldId;
                locationId = locationId != 0 ? locationId : suffixLocationId;
            }

            var name = StripInfoProxyNameSuffix(rawName);
            // Each set bit 0 to 63 of State is looked up as an OnlineStatus row. Missing or
            // unreadable names are dropped from the joined text.
            var statuses = string.Join(", ", Enumerable.Range(0, 64)
                .Where(bit => (entry.State & (1ul << bit)) != 0)
                .Select(bit => _dataManager.GetExcelSheet<OnlineStatus>().GetRowOrDefault((uint)bit)?.Name.ToString() ?? string.Empty)
                .Where(IsReadableLookupText));
            // Hashing comes before the readability check, so entries that are skipped below still
            // change both fingerprints.
            foreach (var value in new[] { name, worldId.ToString(), locationId.ToString(), entry.State.ToString() })
            {
                HashString(value, ref fingerprint);
                HashString(value, ref content);
            }

            if (!IsReadableLookupText(name))
            {
                continue;
            }

            // The self flag is a case-insensitive name match against the local player. The
            // location row id is null when zero, and both coordinates are null because the list
            // carries no positions.
            players.Add(new AreaPlayerSnapshot(
                name,
                worldId == 0 ? string.Empty : NormalizeWorldNameForDisplay(GameDataNameResolver.ResolveWorldNameByRowId(_dataManager, worldId)),
                ResolveLocationNameByRowId(locationId),
                locationId == 0 ? null : locationId,
                null,
                null,
                string.Equals(name, selfName, StringComparison.OrdinalIgnoreCase),
                "InfoProxy",
                statuses,
                string.Empty));
        }

        HashUInt((uint)players.Count, ref content);
        return new InfoProxyState(
            players.ToArray(),
            (int)list->DataSize,
            list->CurrentRequestId != list->NextRequestId,
            list->CurrentRequestId,
            list->NextRequestId,
            fingerprint.hash,
            content.hash);
    }

    /// <summary>The players the object table holds, with their map positions in the current area.</summary>
    private AreaPlayerSnapshot[] CaptureCurrentAreaPlayersFromObjectTable()
    {
        // Reads the current territory, gives each player map coordinates and a status (empty for
        // row 0), marks the local player by reference, and drops blank names.
        uint territoryId = _clientState.TerritoryType;
        var territoryName = ResolveTerritoryName(territoryId);
        var localPlayer = _objectTable.LocalPlayer;
        return _objectTable.PlayerObjects
            .Select(player =>
            {
                var map = MapUtil.GetMapCoordinates(player);
                var status = player.OnlineStatus.RowId == 0 ? string.Empty : NormalizeInfoProxyValue(player.OnlineStatus);
                return new AreaPlayerSnapshot(
                    player.Name.TextValue?.Trim() ?? string.Empty,
                    GameDataNameResolver.ResolveHomeWorldName(player, _dataManager),
                    territoryName,
                    territoryId,
                    map.X,
                    map.Y,
                    ReferenceEquals(player, localPlayer),
                    "ObjectTable",
                    status,
                    string.Empty);
            })
            .Where(p => !string.IsNullOrWhiteSpace(p.Name))
            .ToArray();
    }

    /// <summary>
    /// One line per player: "Name@World - Location (x, y) [statuses]"; the location is the
    /// follow-up's own area name when it is the same place.
    /// </summary>
    private string FormatLocationForDisplay(AreaPlayerSnapshot player, string territoryName, ObserverConfiguration.NotificationLanguageType lang)
    {
        // When the player's location matches the current territory, the follow-up's territory name
        // is used; otherwise the location is formatted for the notification language.
        var location = IsSameLocationAsSelf(player.LocationName, territoryName, player.LocationRowId, _clientState.TerritoryType)
            ? territoryName
            : FormatAreaSearchLocationForDisplay(player.LocationName, player.LocationRowId, lang);
        var world = string.IsNullOrWhiteSpace(player.WorldName) ? "?" : player.WorldName;
        // Position appears only when both coordinates exist, at one decimal. For example, X 12.34
        // and Y 5 become " (12.3, 5.0)".
        var position = player.X is { } x && player.Y is { } y ? $" ({x:F1}, {y:F1})" : string.Empty;
        var statuses = string.IsNullOrWhiteSpace(player.Statuses) ? string.Empty : $" [{player.Statuses}]";
        return $"{player.Name}@{world} - {location}{position}{statuses}";
    }

    /// <summary>
    /// Splits the lines into at most maxChunks messages of at most linesPerChunk lines, each kept
    /// under Discord's 2000-character limit; the summary leads the first. No lines, no chunks.
    /// </summary>
    private static string[] BuildAreaSearchChunks(string summary, string[] lines, int linesPerChunk, int maxChunks)
    {
        // The 1900 budget is checked before each line is added. With a 300-character summary and
        // 50-character lines, the first block holds 31 lines and later ones 37, so four blocks
        // carry 142 lines.
        const int maxChunkLength = 1900;
        var blocks = new List<List<string>>();
        var length = summary.Length;
        foreach (var line in lines)
        {
            if (blocks.Count == 0 || blocks[^1].Count >= linesPerChunk || length + line.Length + 1 > maxChunkLength)
            {
                // Once the block cap is reached, the remaining lines are dropped with no note; the
                // summary count is not changed.
                if (blocks.Count == maxChunks)
                {
                    break;
                }

                blocks.Add([]);
                // A new block starts with a 10-character allowance instead of zero, to leave room
                // for its numbering header; the first block also counts the summary.
                length = blocks.Count == 1 ? summary.Length + 10 : 10;
            }

            blocks[^1].Add(line);
            length += line.Length + 1;
        }

        // Numbering uses the final block count, for example [1/3], [2/3], [3/3]. Only the first
        // block carries the summary.
        return blocks
            .Select((block, i) => (i == 0 ? summary + "\n" : string.Empty) + $"[{i + 1}/{blocks.Count}]\n" + string.Join("\n", block))
            .ToArray();
    }

    /// <summary>Saves a PNG of the game window's screen area; null when the window or its rectangle is not found.</summary>
    private async Task<string?> CaptureGameWindowScreenshotAsync(string outDir, uint territoryId)
    {
        // The rectangle is in screen coordinates and CopyFromScreen copies whatever is visible
        // there, including any window covering the game. The bitmap work runs on a pool thread,
        // and file names carry the territory and a UTC time down to milliseconds.
        var hwnd = ResolveGameWindowHandleForActivation();
        if (hwnd == IntPtr.Zero || !GetWindowRect(hwnd, out var rect) || rect.Right <= rect.Left || rect.Bottom <= rect.Top)
        {
            return null;
        }

        var path = Path.Combine(outDir, $"area_search_{territoryId}_{DateTimeOffset.UtcNow:yyyyMMdd_HHmmss_fff}.png");
        await Task.Run(() =>
        {
            using var bitmap = new System.Drawing.Bitmap(rect.Right - rect.Left, rect.Bottom - rect.Top);
            using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
            {
                graphics.CopyFromScreen(rect.Left, rect.Top, 0, 0, bitmap.Size);
            }

            bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        });
        return path;
    }

    /// <summary>
    /// Only JP selects the Japanese text; every other value gets English.
    /// </summary>
    private static string Localize(ObserverConfiguration.NotificationLanguageType lang, string en, string jp)
        => lang == ObserverConfiguration.NotificationLanguageType.JP ? jp : en;

    /// <summary>
    /// JP shows Tokyo local time and any other language shows UTC. The labels are fixed English
    /// strings in both cases.
    /// </summary>
    private static (string Label, string Value) FormatNotificationTime(DateTimeOffset timestampUtc, ObserverConfiguration.NotificationLanguageType lang)
    {
        if (lang == ObserverConfiguration.NotificationLanguageType.JP)
        {
            var tokyo = GetTokyoTimeZone();
            var jstTime = TimeZoneInfo.ConvertTime(timestampUtc, tokyo);
            return ("DetectedAt (JTC)", jstTime.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        return ("DetectedAt (UTC)", timestampUtc.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss"));
    }

    /// <summary>
    /// The Windows zone id is tried first, then the IANA id. If both lookups fail, the second
    /// exception reaches the caller.
    /// </summary>
    private static TimeZoneInfo GetTokyoTimeZone()
    {
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById("Tokyo Standard Time");
        }
        catch
        {
            return TimeZoneInfo.FindSystemTimeZoneById("Asia/Tokyo");
        }
    }

}
