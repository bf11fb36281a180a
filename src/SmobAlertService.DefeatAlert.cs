/*
 * Turns a defeated or vanished hunt mob into a webhook notification, and holds the HP, map and
 * player helpers that this notification relies on. SendAbMobDefeatNotificationAsync first clears
 * S-rank highlight state. If a webhook URL is set and the permission check passes, it builds
 * localized text and renders a map of the mob and nearby players through
 * RenderMobAndPlayersMapAsync. It publishes that map as a hosted image via UploadSharedImageAsync
 * or as a direct attachment, and falls back to plain text when the map path fails. Generated PNGs
 * are deleted in finally blocks, and CapturePlayersNearWorldPosition and
 * TryCreateDetectionSnapshotUnsafe read live game objects to produce the data the snapshots carry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dalamud.Game.ClientState.Objects.SubKinds;
using Dalamud.Game.ClientState.Objects.Types;
using Dalamud.Utility;

namespace HuntVoidWatcher;

internal sealed partial class SmobAlertService
{
    /// <summary>
    /// Compares squared horizontal distance on X and Z only, ignoring height, so the square root is
    /// taken only for players that are kept. Example: with radius 30 the bound is 900; a player 18
    /// across and 24 along gives 324+576=900, is kept, and records Distance 30.
    /// </summary>
    private List<NearbyPlayerInfo> CapturePlayersNearWorldPosition(
        float worldX,
        float worldZ,
        float radius)
    {
        var nearby = new List<NearbyPlayerInfo>();
        var radiusSquared = radius * radius;

        foreach (var obj in _objectTable.PlayerObjects)
        {
            // Entries in PlayerObjects that are not IPlayerCharacter are skipped rather than
            // failing the scan.
            if (obj is not IPlayerCharacter player)
            {
                continue;
            }

            var dx = player.Position.X - worldX;
            var dz = player.Position.Z - worldZ;
            var distSquared = (dx * dx) + (dz * dz);
            // The bound is inclusive, so a player exactly on the radius is kept, and a radius of
            // zero keeps only players standing at the exact point.
            if (distSquared > radiusSquared)
            {
                continue;
            }

            var mapCoords = MapUtil.GetMapCoordinates(player);
            var worldName = GameDataNameResolver.ResolveHomeWorldName(player, _dataManager);
            // A null name becomes "Unknown". The stored map coordinates are in the game's map
            // units, which the renderer later converts into pixel positions.
            nearby.Add(new NearbyPlayerInfo(
                player.Name.TextValue?.Trim() ?? "Unknown",
                worldName,
                player.Position.X,
                player.Position.Z,
                mapCoords.X,
                mapCoords.Y,
                MathF.Sqrt(distSquared))
            );
        }

        // OrderBy is stable, so players at equal distance keep the object table's order, and the
        // nearest player comes first.
        return nearby
            .OrderBy(x => x.Distance)
            .ToList();
    }

    /// <summary>
    /// Drops the world suffix when the world is blank or the "?" placeholder, so the output reads
    /// "Name" rather than "Name@?".
    /// </summary>
    private static string FormatNearbyPlayerDisplay(NearbyPlayerInfo player)
    {
        return string.IsNullOrWhiteSpace(player.World) || player.World == "?"
            ? player.Name
            : $"{player.Name}@{player.World}";
    }

    /// <summary>
    /// Never throws to the caller: any failure, from highlight cleanup through the follow-up, ends
    /// in the outer catch and is logged as a warning.
    /// </summary>
    private async Task SendAbMobDefeatNotificationAsync(
        AbMobDefeatSnapshot snapshot,
        ObserverConfiguration.NotificationLanguageType lang,
        bool enableDebugLog)
    {
        try
        {
            var config = _getConfig();
            // For S rank, highlight cleanup runs before the webhook and permission checks, so it
            // still happens when no webhook URL is set or the report is refused.
            if (snapshot.Rank == HuntRank.S)
            {
                if (enableDebugLog)
                {
                    // Math.Max here only keeps the logged max HP at 1 or above; the real MaxHp,
                    // possibly zero, is what gets passed to the highlight service.
                    _pluginLog.Information(
                        "S-mob highlight defeat cleanup begin. mob={Mob}, detectKey={DetectKey}, engagedKey={EngagedKey}, mapKey={MapKey}, maxHp={MaxHp}",
                        snapshot.MobName,
                        BuildSmobDetectionHighlightKey(snapshot.TerritoryId, snapshot.MobName, snapshot.WorldName, snapshot.Instance),
                        BuildSmobHighlightKey(snapshot.TerritoryId, snapshot.MobName, snapshot.WorldName, snapshot.Instance),
                        BuildSmobMapHighlightKey(snapshot.TerritoryId, snapshot.MobName, snapshot.WorldName, snapshot.Instance),
                        Math.Max(snapshot.MaxHp, 1));
                }

                // All three keys are rebuilt from the same territory, name, world and instance, so
                // the log lines and the highlight service refer to the same entries.
                await _highlightNotificationService.CompleteSmobAsync(
                    BuildSmobDetectionHighlightKey(snapshot.TerritoryId, snapshot.MobName, snapshot.WorldName, snapshot.Instance),
                    BuildSmobHighlightKey(snapshot.TerritoryId, snapshot.MobName, snapshot.WorldName, snapshot.Instance),
                    BuildSmobMapHighlightKey(snapshot.TerritoryId, snapshot.MobName, snapshot.WorldName, snapshot.Instance),
                    snapshot.WorldName,
                    snapshot.TerritoryName,
                    snapshot.Instance,
                    snapshot.MobName,
                    snapshot.MaxHp,
                    snapshot.DetectedAtUtc);

                if (enableDebugLog)
                {
                    _pluginLog.Information(
                        "S-mob highlight defeat cleanup complete. mob={Mob}, retainedDetectKey={DetectKey}, deletedEngagedKey={EngagedKey}, deletedMapKey={MapKey}",
                        snapshot.MobName,
                        BuildSmobDetectionHighlightKey(snapshot.TerritoryId, snapshot.MobName, snapshot.WorldName, snapshot.Instance),
                        BuildSmobHighlightKey(snapshot.TerritoryId, snapshot.MobName, snapshot.WorldName, snapshot.Instance),
                        BuildSmobMapHighlightKey(snapshot.TerritoryId, snapshot.MobName, snapshot.WorldName, snapshot.Instance));
                }
            }

            // Without a webhook URL the method ends quietly here, after any highlight cleanup has
            // already run.
            if (string.IsNullOrWhiteSpace(snapshot.WebhookUrl))
            {
                return;
            }

            // The permission key combines rank label, territory id, instance and normalized mob
            // name. The same mob in another instance therefore counts as a separate report.
            var key = $"defeat:{GetRankLabel(snapshot.Rank)}:{snapshot.TerritoryId}:{snapshot.Instance}:{NormalizeHuntName(snapshot.MobName)}";
            // A refused report returns before any message is sent; the refusal is logged only when
            // debug logging is on.
            if (!await IsReportAllowedAsync("hunt", "hunt_defeat", snapshot.WorldName, snapshot.TerritoryId, snapshot.TerritoryName, key, snapshot.MobName, snapshot.DetectedAtUtc, enableDebugLog))
            {
                if (enableDebugLog)
                {
                    _pluginLog.Information(
                        "{Rank} defeat notification skipped by permission API. territoryId={TerritoryId}, mob={Mob}",
                        GetRankLabel(snapshot.Rank),
                        snapshot.TerritoryId,
                        snapshot.MobName);
                }
                return;
            }

            // The earlier detection message stays in place; once the permission check allows this
            // report, the skipped delete is logged.
            await LogDetectionMessageDeleteSkippedAsync(snapshot, enableDebugLog);

            // Each label is given in English and Japanese and chosen by lang. content is the
            // plain-text body used only when the embed path fails, while embedBaseDescription
            // feeds the embed.
            var title = Localize(lang, "[Defeat Alert]", "[討伐通知]");
            var detectedAtLabel = Localize(lang, "DetectedAt", "検知時刻");
            var playersLabel = Localize(lang, "Nearby Players", "近傍プレイヤー");
            var playerNamesLabel = Localize(lang, "Nearby Player Names", "近傍プレイヤー名");
            var rankLabel = GetRankLabel(snapshot.Rank);
            var baseTerritoryLabel = GameDataNameResolver.AppendInstanceSuffix(snapshot.TerritoryName, snapshot.Instance);
            var username = BuildHuntSenderName(baseTerritoryLabel, snapshot.MobName, "討伐");
            // With no players recorded, the names field shows "-" while the count shows 0.
            var nearby = snapshot.Players.Count == 0
                ? "-"
                : string.Join(", ", snapshot.Players.Select(FormatNearbyPlayerDisplay));
            // The text gauge appears only in the embed description, wrapped in backticks so its
            // block characters line up.
            var bar = BuildHuntHpBar(snapshot.CurrentHp, snapshot.MaxHp);
            var stateText = Localize(lang, "Defeated", "討伐");
            var content =
                $"{title} {rankLabel}: {snapshot.MobName}\n" +
                $"{Localize(lang, "World", "ワールド")}: {snapshot.WorldName}\n" +
                $"{Localize(lang, "Area", "エリア")}: {baseTerritoryLabel}\n" +
                $"{Localize(lang, "Mob", "モブ")}: {snapshot.MobName} ({snapshot.MapX:F1}, {snapshot.MapY:F1})\n" +
                $"{Localize(lang, "State", "状態")}: {stateText}\n" +
                $"{Localize(lang, "HP", "HP")}: {FormatHuntHp(snapshot.CurrentHp, snapshot.MaxHp)}\n" +
                $"{detectedAtLabel}: {FormatHuntDetectedTime(snapshot.DetectedAtUtc, lang)}\n" +
                $"{playersLabel}: {snapshot.Players.Count}\n" +
                $"{playerNamesLabel}: {nearby}";
            var embedBaseDescription =
                $"☑️ {rankLabel}: {snapshot.MobName}\n" +
                $"🌍 {snapshot.WorldName}\n" +
                $"📍 {baseTerritoryLabel}\n" +
                $"🎯 {snapshot.MobName} ({snapshot.MapX:F1}, {snapshot.MapY:F1})\n" +
                $"🔹 {Localize(lang, "State", "状態")}: {stateText}\n" +
                $"❤️ {FormatHuntHp(snapshot.CurrentHp, snapshot.MaxHp)}\n" +
                $"`{bar}`\n" +
                $"🕒 {FormatHuntDetectedTime(snapshot.DetectedAtUtc, lang)}\n" +
                $"👥 {snapshot.Players.Count}\n" +
                $"{playerNamesLabel}: {nearby}";

            // embedSent becomes true only after a webhook call returns. If rendering, upload or
            // sending throws, the text message goes out instead, even when the image upload itself
            // succeeded.
            var embedSent = false;
            string? generatedMapPngPath = null;
            try
            {
                // Rendered maps are written to a SmobMaps folder under the plugin's config
                // directory.
                var outputDir = Path.Combine(_pluginInterface.ConfigDirectory.FullName, "SmobMaps");
                generatedMapPngPath = await RenderMobAndPlayersMapAsync(snapshot, outputDir);
                if (!string.IsNullOrWhiteSpace(generatedMapPngPath) && File.Exists(generatedMapPngPath))
                {
                    var imageUrl = await UploadSharedImageAsync(
                        config.SharedImageUploadWebhookUrl,
                        generatedMapPngPath,
                        enableDebugLog,
                        "defeat:" + rankLabel + ":" + snapshot.MobName);

                    if (!string.IsNullOrWhiteSpace(imageUrl))
                    {
                        var payload = new object[] { BuildHuntEmbed("defeated", embedBaseDescription, imageUrl) };
                        await _webhookClient.SendMessageAsync(snapshot.WebhookUrl, string.Empty, payload, username: username);
                    }
                    else
                    {
                        var attachmentName = Path.GetFileName(generatedMapPngPath);
                        var payload = new object[] { BuildHuntEmbed("defeated", embedBaseDescription, $"attachment://{attachmentName}") };
                        await _webhookClient.SendMessageWithFileAsync(
                            snapshot.WebhookUrl,
                            string.Empty,
                            generatedMapPngPath,
                            attachmentName,
                            payload,
                            username: username);
                    }
                    // When rendering yields no file, this line is never reached and the text
                    // fallback below is sent.
                    embedSent = true;
                }
            }
            catch (Exception ex)
            {
                _pluginLog.Warning(ex, "Defeat embed send path failed; fallback to text notification. mob={Mob}", snapshot.MobName);
            }
            finally
            {
                // Removes the combined map whether sending succeeded or threw. The path is still
                // null when rendering failed, so the delete helper receives null in that case.
                SmobMapRenderer.DeleteGeneratedMapFile(generatedMapPngPath, _pluginLog);
            }

            if (!embedSent)
            {
                await _webhookClient.SendMessageAsync(snapshot.WebhookUrl, content, username: username);
            }

            // Only S and A ranks with no recorded nearby players get the extra area-search
            // follow-up, posted to the same webhook after the main message.
            if (snapshot.Players.Count == 0 &&
                (snapshot.Rank == HuntRank.S || snapshot.Rank == HuntRank.A))
            {
                if (enableDebugLog)
                {
                    _pluginLog.Debug(
                        "{Rank} defeat followup has zero nearby players; start area-search fallback. mob={Mob}, territoryId={TerritoryId}",
                        rankLabel,
                        snapshot.MobName,
                        snapshot.TerritoryId);
                }
                await SendAreaSearchFollowupAsync(
                    snapshot.WebhookUrl,
                    snapshot.TerritoryId,
                    snapshot.TerritoryName);
            }

            if (enableDebugLog)
            {
                _pluginLog.Information(
                    "{Rank} defeat/vanish followup sent. mob={Mob}, territoryId={TerritoryId}, players={Players}, reason={Reason}",
                    rankLabel,
                    snapshot.MobName,
                    snapshot.TerritoryId,
                    snapshot.Players.Count,
                    snapshot.Reason);
            }
        }
        catch (Exception ex)
        {
            _pluginLog.Warning(ex, "Failed to send A/B defeat followup notification. mob={Mob}", snapshot.MobName);
        }
    }

    /// <summary>
    /// Renders the territory map with the mob marker, copies it into an editable bitmap, and draws
    /// numbered player circles with leader-line labels, a legend panel and a red frame. It saves
    /// the result as a new PNG and returns null if the base render produced no file; the caller
    /// owns the returned file and deletes it.
    /// </summary>
    private async Task<string?> RenderMobAndPlayersMapAsync(AbMobDefeatSnapshot snapshot, string outputDir)
    {
        var config = _getConfig();
        var renderedMobMapPath = await SmobMapRenderer.RenderMarkedMapAsync(
            _framework,
            _dataManager,
            _textureProvider,
            _textureReadbackProvider,
            string.Empty,
            snapshot.TerritoryId,
            snapshot.MobMarker,
            outputDir,
            _pluginLog,
            config.SmobMapLabelFontSize);

        if (string.IsNullOrWhiteSpace(renderedMobMapPath) || !File.Exists(renderedMobMapPath))
        {
            return null;
        }

        // The finally block deletes the base map. The using block disposes the Image first, so the
        // file handle opened by Image.FromFile is released before the delete runs.
        try
        {
            // The output name combines territory id and current Unix milliseconds, which keeps it
            // apart from the base map file that is deleted afterwards.
            var combinedPath = Path.Combine(
                outputDir,
                $"ab_defeat_{snapshot.TerritoryId}_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}.png");

            // Drawing is serialized with other holders of SmobMapRenderer.DrawingLock. Copying
            // into a new Bitmap gives an editable surface separate from the image loaded from the
            // file.
            lock (SmobMapRenderer.DrawingLock)
            using (var baseImage = Image.FromFile(renderedMobMapPath))
            using (var bitmap = new Bitmap(baseImage))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var playerBrush = new SolidBrush(Color.FromArgb(210, 60, 180, 255)))
            using (var playerBorderPen = new Pen(Color.White, 2f))
            using (var playerLabelFont = new Font("Segoe UI", 11f, FontStyle.Bold))
            using (var playerLabelTextBrush = new SolidBrush(Color.White))
            using (var legendBrush = new SolidBrush(Color.FromArgb(170, 0, 0, 0)))
            using (var legendFont = new Font("Segoe UI", 10f, FontStyle.Regular))
            using (var legendTextBrush = new SolidBrush(Color.White))
            using (var annotationFont = new Font("Segoe UI", 9f, FontStyle.Bold))
            using (var annotationBrush = new SolidBrush(Color.FromArgb(190, 20, 20, 20)))
            using (var annotationTextBrush = new SolidBrush(Color.White))
            using (var annotationPen = new Pen(Color.FromArgb(215, 255, 255, 255), 1.6f))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;

                var legendLines = new List<string>();
                var playerIndex = 1;
                // Numbering starts at 1 and follows the order of snapshot.Players; the same number
                // labels the circle, the side annotation and the legend line.
                foreach (var player in snapshot.Players)
                {
                    var mapRange = GetMapCoordinateRangeForTerritory(snapshot.TerritoryId);
                    // Map coordinates start at 1, so subtracting 1 and dividing by the territory
                    // range yields 0..1. Example: with a range of 40, a player at 21.0 maps to
                    // 0.5; off-map values are clamped to the edges.
                    var normalizedPlayerX = Math.Clamp((player.MapX - 1f) / mapRange, 0f, 1f);
                    var normalizedPlayerY = Math.Clamp((player.MapY - 1f) / mapRange, 0f, 1f);
                    var playerPixelX = SmobMapRenderer.ToRenderedPixelX(bitmap.Width, normalizedPlayerX);
                    var playerPixelY = SmobMapRenderer.ToRenderedPixelY(bitmap.Height, normalizedPlayerY);
                    // Clamping the centre to 9..size-9 keeps the whole 18-pixel circle, radius 9,
                    // inside the bitmap.
                    playerPixelX = Math.Clamp(playerPixelX, 9, bitmap.Width - 9);
                    playerPixelY = Math.Clamp(playerPixelY, 9, bitmap.Height - 9);

                    graphics.FillEllipse(playerBrush, playerPixelX - 9, playerPixelY - 9, 18, 18);
                    graphics.DrawEllipse(playerBorderPen, playerPixelX - 9, playerPixelY - 9, 18, 18);

                    var indexText = playerIndex.ToString();
                    var indexTextSize = graphics.MeasureString(indexText, playerLabelFont);
                    graphics.DrawString(
                        indexText,
                        playerLabelFont,
                        playerLabelTextBrush,
                        playerPixelX - (indexTextSize.Width / 2f),
                        playerPixelY - (indexTextSize.Height / 2f));

                    // Only the on-map label is cut to 20 characters plus "..."; the legend keeps
                    // the full name.
                    var annotationName = player.Name.Length > 20
                        ? player.Name.Substring(0, 20) + "..."
                        : player.Name;
                    var annotationText = $"{playerIndex:D2}. {annotationName}";
                    var annotationTextSize = graphics.MeasureString(annotationText, annotationFont);
                    // Parity places labels on alternating sides, and the modulo terms add small
                    // steps so neighbours spread apart. Player 1 gets (-28, 28), player 2 gets
                    // (52, -16) and player 3 gets (-36, 36).
                    var offsetX = (playerIndex % 2 == 0 ? 36 : -36) + ((playerIndex % 3) * 8);
                    var offsetY = (playerIndex % 2 == 0 ? -24 : 24) + ((playerIndex % 4) * 4);
                    // The upper clamp bound subtracts the measured text size plus padding, so the
                    // label box stays inside the image even near the right or bottom edge.
                    var labelX = Math.Clamp(playerPixelX + offsetX, 4, bitmap.Width - (int)Math.Ceiling(annotationTextSize.Width) - 10);
                    var labelY = Math.Clamp(playerPixelY + offsetY, 4, bitmap.Height - (int)Math.Ceiling(annotationTextSize.Height) - 8);
                    var annotationRect = new RectangleF(
                        labelX - 3,
                        labelY - 2,
                        (float)Math.Ceiling(annotationTextSize.Width) + 6,
                        (float)Math.Ceiling(annotationTextSize.Height) + 4);
                    // The leader line ends at the label's near side. For labels placed to the
                    // right it stops at the left edge; for labels placed to the left it stops at
                    // labelX plus the box width.
                    var lineTargetX = labelX + (offsetX >= 0 ? 0 : annotationRect.Width);
                    var lineTargetY = labelY + (annotationRect.Height / 2f);
                    graphics.DrawLine(annotationPen, playerPixelX, playerPixelY, lineTargetX, lineTargetY);
                    // The line is drawn before the box and text, so the box covers the line's end
                    // rather than the line crossing the text.
                    graphics.FillRectangle(annotationBrush, annotationRect);
                    graphics.DrawString(annotationText, annotationFont, annotationTextBrush, labelX, labelY);

                    legendLines.Add($"{playerIndex:D2}. {player.Name} @ {player.World} ({player.MapX:F1}, {player.MapY:F1})");
                    playerIndex++;
                }

                // The legend panel sits in the top-right corner with a 10-pixel margin. Its size
                // is capped at the bitmap size minus 20, so the background stops there however
                // long the list is.
                if (legendLines.Count > 0)
                {
                    var legendText = string.Join("\n", legendLines);
                    var legendTextSize = graphics.MeasureString(legendText, legendFont);
                    var panelWidth = Math.Min(bitmap.Width - 20, (int)Math.Ceiling(legendTextSize.Width) + 14);
                    var panelHeight = Math.Min(bitmap.Height - 20, (int)Math.Ceiling(legendTextSize.Height) + 12);
                    var panelX = bitmap.Width - panelWidth - 10;
                    var panelY = 10;
                    graphics.FillRectangle(legendBrush, panelX, panelY, panelWidth, panelHeight);
                    graphics.DrawString(legendText, legendFont, legendTextBrush, panelX + 7, panelY + 6);
                }

                // Inset alignment keeps the 8-pixel frame inside the bitmap's edges instead of
                // half of it falling outside.
                using (var borderPen = new Pen(Color.FromArgb(230, 220, 35, 35), 8f)
                {
                    Alignment = PenAlignment.Inset
                })
                {
                    graphics.DrawRectangle(borderPen, 0, 0, bitmap.Width - 1, bitmap.Height - 1);
                }

                // The save happens inside the using block, before the bitmap is disposed, and the
                // path returned is the combined image, not the base map.
                bitmap.Save(combinedPath, ImageFormat.Png);
                return combinedPath;
            }
        }
        finally
        {
            SmobMapRenderer.DeleteGeneratedMapFile(renderedMobMapPath, _pluginLog);
        }
    }

    /// <summary>
    /// Posts the file to a separate image webhook under a fixed sender name and returns the first
    /// attachment URL. It returns null when the URL or file is missing, when no attachment URL
    /// comes back, or when the call throws (logged as a warning); callers treat null as a signal to
    /// attach the file directly.
    /// </summary>
    private async Task<string?> UploadSharedImageAsync(
        string? webhookUrl,
        string filePath,
        bool enableDebugLog,
        string context)
    {
        if (string.IsNullOrWhiteSpace(webhookUrl))
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return null;
        }

        try
        {
            var result = await _webhookClient.SendMessageWithFileAndGetResultAsync(
                webhookUrl,
                content: string.Empty,
                filePath: filePath,
                fileName: Path.GetFileName(filePath),
                embeds: null,
                username: "HuntVoidWatcher Image Cache");
            if (enableDebugLog)
            {
                _pluginLog.Information(
                    "Shared image upload result. context={Context}, messageId={MessageId}, attachmentUrlSet={AttachmentUrlSet}",
                    context,
                    result.MessageId ?? "<null>",
                    !string.IsNullOrWhiteSpace(result.FirstAttachmentUrl));
            }
            return result.FirstAttachmentUrl;
        }
        catch (Exception ex)
        {
            _pluginLog.Warning(ex, "Shared image upload failed. context={Context}", context);
            return null;
        }
    }

    /// <summary>
    /// Returns an anonymous object for the webhook payload. Without a URL the image field is left
    /// out entirely rather than sent empty.
    /// </summary>
    private static object BuildHuntEmbed(string status, string description, string? imageUrl)
    {
        if (!string.IsNullOrWhiteSpace(imageUrl))
        {
            return new
            {
                description = description,
                color = ResolveHuntEmbedColor(status),
                image = new { url = imageUrl }
            };
        }

        return new
        {
            description = description,
            color = ResolveHuntEmbedColor(status)
        };
    }

    /// <summary>
    /// Matching ignores case through ToLowerInvariant; "detected" and "alive" share one colour, and
    /// any unlisted status gets the default colour.
    /// </summary>
    private static int ResolveHuntEmbedColor(string status)
    {
        return status.ToLowerInvariant() switch
        {
            "detected" => 0x3498DB,
            "alive" => 0x3498DB,
            "lost" => 0xF1C40F,
            "engaged" => 0xF39C12,
            "defeated" => 0xE74C3C,
            _ => 0x95A5A6
        };
    }

    /// <summary>
    /// Rounds half away from zero. Example: 45 of 200 is 22.5, which gives "23%"; current above max
    /// clamps to "100%", and max 0 gives "-".
    /// </summary>
    private static string FormatHuntHp(uint currentHp, uint maxHp)
    {
        if (maxHp == 0)
        {
            return "-";
        }

        var hpPercent = (int)Math.Clamp(Math.Round((currentHp / (double)maxHp) * 100.0, MidpointRounding.AwayFromZero), 0, 100);
        return hpPercent.ToString(CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>
    /// Example: 45 of 200 is a ratio of 0.225, times 20 is 4.5, which rounds to 5 filled blocks and
    /// 15 empty. Max 0 gives 20 light-shade characters.
    /// </summary>
    private static string BuildHuntHpBar(uint currentHp, uint maxHp)
    {
        if (maxHp == 0)
        {
            return new string('░', 20);
        }

        const int width = 20;
        var ratio = Math.Clamp(currentHp / (double)maxHp, 0d, 1d);
        var filled = Math.Clamp((int)Math.Round(ratio * width, MidpointRounding.AwayFromZero), 0, width);
        return BuildUnifiedGauge(filled, width);
    }

    /// <summary>
    /// True only strictly between empty and full; full HP, zero HP or an unknown max all return
    /// false.
    /// </summary>
    private static bool IsEngagedHpState(uint currentHp, uint maxHp)
    {
        return maxHp > 0 && currentHp > 0 && currentHp < maxHp;
    }

    /// <summary>
    /// Uses the same rounding as FormatHuntHp so numeric checks agree with the displayed text, but
    /// returns 0 instead of "-" when max is zero.
    /// </summary>
    private static int GetHpPercent(uint currentHp, uint maxHp)
    {
        if (maxHp == 0)
        {
            return 0;
        }

        return (int)Math.Clamp(Math.Round((currentHp / (double)maxHp) * 100.0, MidpointRounding.AwayFromZero), 0, 100);
    }

    private static string BuildUnifiedGauge(int filled, int width)
    {
        // Clamping again keeps empty non-negative when a caller passes a fill count outside
        // 0..width.
        filled = Math.Clamp(filled, 0, width);
        var empty = width - filled;
        var emptyChar = ResolveGaugeEmptyChar(filled, width);
        return new string('█', filled) + new string(emptyChar, empty);
    }

    /// <summary>
    /// Chooses the empty-cell shade from the fill: light at or below a quarter, medium above.
    /// Example: 5 of 20 is exactly 0.25 and gets light; 6 of 20 gets medium.
    /// </summary>
    private static char ResolveGaugeEmptyChar(int filled, int width)
    {
        if (filled <= 0)
        {
            return '░';
        }

        var ratio = filled / (double)width;
        return ratio <= 0.25
            ? '░'
            : '▒';
    }

    /// <summary>
    /// Reads HP from ICharacter first, otherwise from a CurrentHp value typed uint or int. Any
    /// other type, a missing value or an exception counts as not zero.
    /// </summary>
    private static bool TryIsHpZeroBattleNpc(object obj)
    {
        try
        {
            if (obj is ICharacter battleNpc)
            {
                return battleNpc.CurrentHp == 0;
            }

            var current = TryGetPropertyValue(obj, "CurrentHp");
            if (current is uint currentHp)
            {
                return currentHp == 0;
            }

            if (current is int currentHpSigned)
            {
                return currentHpSigned == 0;
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Sources in priority order: detection snapshot map coordinates, then the marker's normalized
    /// values scaled by the territory range, then marker pixels divided by 1023. With neither
    /// snapshot nor marker it returns (0, 0).
    /// </summary>
    private (float MapX, float MapY) ResolveMobMapCoordinatesForNotification(
        SmobDetectionSnapshot? detectionSnapshot,
        SmobMarkerDefinition? marker,
        uint territoryId)
    {
        if (detectionSnapshot.HasValue)
        {
            return (detectionSnapshot.Value.MapX, detectionSnapshot.Value.MapY);
        }

        if (marker is null)
        {
            return (0f, 0f);
        }

        const float pixelMax = 1023f;
        float normalizedX;
        float normalizedY;
        if (marker.NormalizedX.HasValue && marker.NormalizedY.HasValue)
        {
            var mapRange = GetMapCoordinateRangeForTerritory(territoryId);
            var mapX = 1f + (Math.Clamp(marker.NormalizedX.Value, 0f, 1f) * mapRange);
            var mapY = 1f + (Math.Clamp(marker.NormalizedY.Value, 0f, 1f) * mapRange);
            return (mapX, mapY);
        }

        // Example: pixel 512 gives about 0.5005, which with a range of 40 becomes about 21.02 in
        // map units.
        normalizedX = Math.Clamp(marker.PixelX / pixelMax, 0f, 1f);
        normalizedY = Math.Clamp(marker.PixelY / pixelMax, 0f, 1f);
        {
            var mapRange = GetMapCoordinateRangeForTerritory(territoryId);
            var mapX = 1f + (normalizedX * mapRange);
            var mapY = 1f + (normalizedY * mapRange);
            return (mapX, mapY);
        }
    }

    /// <summary>
    /// For JP the time is shown at a fixed UTC+9 offset; otherwise it keeps the offset it was
    /// given. The output string carries no offset marker.
    /// </summary>
    private static string FormatHuntDetectedTime(DateTimeOffset timestampUtc, ObserverConfiguration.NotificationLanguageType lang)
    {
        var displayTime = lang == ObserverConfiguration.NotificationLanguageType.JP
            ? timestampUtc.ToOffset(TimeSpan.FromHours(9))
            : timestampUtc;
        return displayTime.ToString("yyyy-MM-dd HH:mm:ss");
    }

    /// <summary>
    /// Turns a live object into a detection snapshot whose marker carries both normalized 0..1 and
    /// pixel 0..1023 positions. It returns false with a default snapshot for a non-IGameObject, or
    /// when any step throws (logged at debug).
    /// </summary>
    private bool TryCreateDetectionSnapshotUnsafe(
        object mobObject,
        uint territoryId,
        out SmobDetectionSnapshot snapshot)
    {
        snapshot = default;
        try
        {
            if (mobObject is not IGameObject gameObject)
            {
                return false;
            }

            var name = gameObject.Name.TextValue?.Trim();
            var map = MapUtil.GetMapCoordinates(gameObject);
            var worldX = gameObject.Position.X;
            var worldZ = gameObject.Position.Z;
            var mobNameId = TryGetBattleNpcNameId(mobObject);

            var mapRange = GetMapCoordinateRangeForTerritory(territoryId);
            // The reverse of the marker conversion in ResolveMobMapCoordinatesForNotification.
            // Example: with a range of 40, map 21 gives 0.5, then 511.5, which MathF.Round rounds
            // to even as 512.
            var normalizedX = Math.Clamp((map.X - 1f) / mapRange, 0f, 1f);
            var normalizedY = Math.Clamp((map.Y - 1f) / mapRange, 0f, 1f);
            var pixelX = (int)MathF.Round(normalizedX * 1023f);
            var pixelY = (int)MathF.Round(normalizedY * 1023f);
            // A blank or null name becomes "S-MOB", and that value is used for both the marker and
            // the snapshot.
            var resolvedMobName = string.IsNullOrWhiteSpace(name) ? "S-MOB" : name!;
            var marker = new SmobMarkerDefinition(
                territoryId,
                resolvedMobName,
                pixelX,
                pixelY,
                NormalizedX: normalizedX,
                NormalizedY: normalizedY);
            // HP fields are 0 for objects that are not ICharacter. Instance and world name are
            // read from client state at call time, not from the object itself.
            snapshot = new SmobDetectionSnapshot(
                resolvedMobName,
                mobNameId,
                worldX,
                worldZ,
                map.X,
                map.Y,
                gameObject is ICharacter chara ? chara.CurrentHp : 0u,
                gameObject is ICharacter chara2 ? chara2.MaxHp : 0u,
                marker)
            {
                Instance = _clientState.Instance,
                WorldName = ResolveWorldName()
            };
            return true;
        }
        catch (Exception ex)
        {
            _pluginLog.Debug(ex, "Failed to create detection snapshot for S-mob.");
            return false;
        }
    }
}
