/*
 * Holds the plugin's saved settings and their defaults as a Dalamud plugin configuration, plus
 * Clamp, which repairs an instance in place. Clamp pulls most numeric settings to the nearest end
 * of a fixed range and resets a few invalid ones to their defaults. It also trims many string
 * settings and rewrites list settings into sorted, duplicate-free CSV through two private helpers.
 * It carries three legacy fields forward: sample seconds into milliseconds, an enabled-rule list
 * into a disabled-rule list, and a single world name into the world list. Only the seconds and
 * enabled-rule fields are cleared afterwards.
 */
using Dalamud.Configuration;

namespace HuntVoidWatcher;

[Serializable]
public sealed class ObserverConfiguration : IPluginConfiguration
{
    /// <summary>
    /// Defaults to 1; Clamp never reads or changes it.
    /// </summary>
    public int Version { get; set; } = 1;

    public bool Enabled { get; set; } = true;

    public bool EnableAccessPasswordGuard { get; set; } = false;

    /// <summary>
    /// Clamp trims surrounding whitespace, so a password saved with a trailing space is stored
    /// without it.
    /// </summary>
    public string AccessPassword { get; set; } = string.Empty;

    public bool AccessUnlockedOnce { get; set; } = false;

    /// <summary>
    /// Clamp neither trims nor checks this, unlike the web-app endpoint URLs.
    /// </summary>
    public string SpreadsheetIdOrUrl { get; set; } = string.Empty;

    public string SpreadsheetSheetName { get; set; } = "Presence";

    public string WebAppEndpointUrl { get; set; } = string.Empty;

    public string WebAppPermissionEndpointUrl { get; set; } = string.Empty;

    /// <summary>
    /// Clamp keeps it within 5..180 minutes; the default sits on the lower bound.
    /// </summary>
    public int HeartbeatMinutes { get; set; } = 5;

    public bool EnableSonarFallback { get; set; } = false;

    /// <summary>
    /// Clamp keeps it within 0..30 seconds.
    /// </summary>
    public int SonarFallbackDelaySeconds { get; set; } = 5;

    public bool EnableSmobAlert { get; set; } = true;

    public string SmobWebhookUrl { get; set; } = string.Empty;

    public bool EnableAmobAlert { get; set; } = false;

    public string AmobWebhookUrl { get; set; } = string.Empty;

    public bool EnableBmobAlert { get; set; } = false;

    public string BmobWebhookUrl { get; set; } = string.Empty;

    public string SmobMarkerDefinitions { get; set; } = string.Empty;

    /// <summary>The site whose index page and main script list the hunt marks by rank (S-mob alerts and the Sonar fallback read it).</summary>
    public string HuntNameSourceBaseUrl { get; set; } = "https://faloop.app/";

    public SmobWorldFilterModeType SmobWorldFilterMode { get; set; } = SmobWorldFilterModeType.HomeWorldOnly;

    /// <summary>
    /// Clamp rewrites this into a sorted, case-insensitively de-duplicated comma list, and fills it
    /// from SmobSpecificWorldName when it is blank.
    /// </summary>
    public string SmobSpecificWorldNamesCsv { get; set; } = string.Empty;

    /// <summary>
    /// Single world name kept alongside the list; Clamp copies it into SmobSpecificWorldNamesCsv
    /// only when that list is blank, and never clears it.
    /// </summary>
    public string SmobSpecificWorldName { get; set; } = string.Empty;

    public AreaSearchLanguageModeType AreaSearchLanguageMode { get; set; } = AreaSearchLanguageModeType.AllLanguages;

    /// <summary>
    /// Clamp limits the area-search settings below: pre-command and foreground-retry delays to
    /// 0..30 s, both retry counts to 0..10, and the screenshot delay to 1..60 s.
    /// </summary>
    public int AreaSearchPreCommandDelaySeconds { get; set; } = 3;

    public int AreaSearchForegroundRetryCount { get; set; } = 3;

    public int AreaSearchForegroundRetryDelaySeconds { get; set; } = 3;

    public int AreaSearchRetryCount { get; set; } = 2;

    public int AreaSearchPostCommandScreenshotDelaySeconds { get; set; } = 5;

    public bool EnableAreaSearchCommand { get; set; } = true;

    public bool EnableAreaSearchScreenshot { get; set; } = true;

    /// <summary>
    /// Clamp keeps it within 1..180 minutes.
    /// </summary>
    public int AreaSearchTemporaryDisableMinutes { get; set; } = 15;

    /// <summary>
    /// Holds a Unix-seconds value that is 0 by default; Clamp neither bounds nor clears it.
    /// </summary>
    public long AreaSearchTemporaryDisableUntilUnixSeconds { get; set; } = 0;

    /// <summary>
    /// Clamp keeps it within 10..3600 seconds.
    /// </summary>
    public int AreaSearchAutoIdleThresholdSeconds { get; set; } = 120;

    public bool AreaSearchAutoToggleByInputIdle { get; set; } = false;

    public bool ShowAreaSearchCompactOverlay { get; set; } = true;

    /// <summary>
    /// Clamp does not pull an off-range position to a bound: a coordinate below -10000 or above
    /// 100000 goes back to 40, and AreaSearchCompactOverlayHasSavedPosition is left as it was.
    /// </summary>
    public float AreaSearchCompactOverlayPosX { get; set; } = 40f;

    public float AreaSearchCompactOverlayPosY { get; set; } = 40f;

    public bool AreaSearchCompactOverlayHasSavedPosition { get; set; } = false;

    /// <summary>
    /// Clamp keeps it within 0..20, and 0 is allowed.
    /// </summary>
    public float AbMobDuplicateCoordinateThreshold { get; set; } = 1.0f;

    public NotificationLanguageType NotificationLanguage { get; set; } = NotificationLanguageType.EN;

    /// <summary>
    /// Clamp holds each rank's lost delay to 0..1440 minutes; B-mob has no initializer, so it
    /// starts at 0 like S-mob, while A-mob starts at the 1440 maximum.
    /// </summary>
    public int SmobLostDelayMinutes { get; set; } = 0;

    public int AmobLostDelayMinutes { get; set; } = 1440;

    public int BmobLostDelayMinutes { get; set; }

    /// <summary>
    /// Clamp keeps both map label font sizes within 10..48.
    /// </summary>
    public float SmobMapLabelFontSize { get; set; } = 20f;

    public float FateMapLabelFontSize { get; set; } = 30f;

    public bool EnableCharacterTracking { get; set; } = false;

    public string CharacterTrackingWebhookUrl { get; set; } = string.Empty;

    public string TrackedCharacters { get; set; } = string.Empty;

    /// <summary>
    /// Clamp keeps it within 10..500, so the default already sits at the maximum; UserWatchRadius
    /// follows the same range.
    /// </summary>
    public float TrackingRadius { get; set; } = 500f;

    /// <summary>
    /// Clamp keeps it within 3..120 seconds, as it does UserWatchLostSeconds.
    /// </summary>
    public int TrackingLostSeconds { get; set; } = 15;

    /// <summary>
    /// Legacy field with no initializer: Clamp moves any positive value into
    /// TrackingSampleMilliseconds and resets this one to 0, so 0 means nothing is left to migrate.
    /// </summary>
    public int TrackingSampleSeconds { get; set; }

    /// <summary>
    /// Clamp keeps it within 100..30000 after any migration from TrackingSampleSeconds.
    /// </summary>
    public int TrackingSampleMilliseconds { get; set; } = 500;

    /// <summary>
    /// Clamp keeps it within 0.001..10.
    /// </summary>
    public float TrackingPositionDeltaThreshold { get; set; } = 0.05f;

    /// <summary>
    /// Clamp keeps it within 1..240 minutes.
    /// </summary>
    public int TrackingInRangeNotifyMinutes { get; set; } = 15;

    public bool EnableDebugLog { get; set; } = false;

    public string DebugWebhookUrl { get; set; } = string.Empty;

    public string SharedImageUploadWebhookUrl { get; set; } = string.Empty;

    public bool EnableHighlightNotifications { get; set; }

    public string HighlightWebhookUrl { get; set; } = string.Empty;

    public bool RelogAfterDisconnect { get; set; } = false;

    public string DisconnectAlertWebhookUrl { get; set; } = string.Empty;

    /// <summary>
    /// Clamp rewrites this as ascending, unique, non-zero unsigned integers and drops any entry
    /// that does not parse.
    /// </summary>
    public string DisconnectAlertForcedTerritoryIdsCsv { get; set; } = string.Empty;

    public bool SkipDataCenterSelectionOnRelogin { get; set; } = true;

    /// <summary>
    /// -1 is both the default and the value Clamp falls back to for anything outside -1..15.
    /// </summary>
    public int ReloginServiceAccountIndex { get; set; } = -1;

    public string ReloginServiceAccountName { get; set; } = string.Empty;

    public bool NotifyOnLoginOrAreaChange { get; set; } = false;

    public bool EnablePartyFinderHuntMonitor { get; set; } = false;

    public string PartyFinderHuntWebhookUrl { get; set; } = string.Empty;

    public string ChatRelayWebhookUrl { get; set; } = string.Empty;

    public bool ChatRelaySay { get; set; } = true;

    public bool ChatRelayYell { get; set; } = true;

    public bool ChatRelayShout { get; set; } = true;

    public bool ChatRelayEmote { get; set; } = true;

    public bool ChatRelayBeginner { get; set; } = true;

    public bool ChatRelaySmobAreaFilterEnabled { get; set; } = true;

    public string ChatRelayAreaList { get; set; } = string.Empty;

    public bool EnableFateMonitoring { get; set; } = false;

    public string FateWebhookUrl { get; set; } = string.Empty;

    public string WatchedFates { get; set; } = string.Empty;

    /// <summary>
    /// Clamp normalizes this the same way as DisconnectAlertForcedTerritoryIdsCsv.
    /// </summary>
    public string FateMapNotifyIdsCsv { get; set; } = string.Empty;

    public bool EnableUserWatch { get; set; } = false;

    public string UserWatchEntries { get; set; } = string.Empty;

    public float UserWatchRadius { get; set; } = 500f;

    public int UserWatchLostSeconds { get; set; } = 15;

    public bool EnableSmobTriggerDetection { get; set; } = false;

    public string SmobTriggerWebhookUrl { get; set; } = string.Empty;

    public string SmobTriggerWhitelistCharacters { get; set; } = string.Empty;

    public bool SmobTriggerHomeWorldOnly { get; set; } = true;

    /// <summary>
    /// Clamp keeps only this list: when it is blank, the enabled list below is converted into it,
    /// and the enabled list is emptied on every call.
    /// </summary>
    public string SmobTriggerDisabledRuleIdsCsv { get; set; } = string.Empty;

    public string SmobTriggerEnabledRuleIdsCsv { get; set; } = string.Empty;

    /// <summary>
    /// Mutates this instance in place. Fields it calls Trim on must not be null, while the CSV
    /// fields passed to the normalizers may be, since those return an empty string for null or
    /// blank input.
    /// </summary>
    public void Clamp()
    {
        // Out-of-range values are pulled to the nearest bound; for example, a heartbeat of 2
        // becomes 5 and 600 becomes 180.
        if (HeartbeatMinutes < 5)
        {
            HeartbeatMinutes = 5;
        }

        if (HeartbeatMinutes > 180)
        {
            HeartbeatMinutes = 180;
        }

        if (SonarFallbackDelaySeconds < 0)
        {
            SonarFallbackDelaySeconds = 0;
        }

        if (SonarFallbackDelaySeconds > 30)
        {
            SonarFallbackDelaySeconds = 30;
        }

        if (TrackingRadius < 10.0f)
        {
            TrackingRadius = 10.0f;
        }

        if (TrackingRadius > 500.0f)
        {
            TrackingRadius = 500.0f;
        }

        if (TrackingLostSeconds < 3)
        {
            TrackingLostSeconds = 3;
        }

        if (TrackingLostSeconds > 120)
        {
            TrackingLostSeconds = 120;
        }

        // Migration: a legacy seconds value, which only older configs hold, replaces milliseconds
        // once and is then cleared, e.g. 2 seconds becomes 2000 ms; then the 100..30000 bounds apply.
        if (TrackingSampleSeconds > 0)
        {
            // For example, 60 seconds gives 60000 here, which the upper bound below cuts to 30000.
            TrackingSampleMilliseconds = TrackingSampleSeconds * 1000;
            TrackingSampleSeconds = 0;
        }

        if (TrackingSampleMilliseconds < 100)
        {
            TrackingSampleMilliseconds = 100;
        }

        if (TrackingSampleMilliseconds > 30000)
        {
            TrackingSampleMilliseconds = 30000;
        }

        if (TrackingPositionDeltaThreshold < 0.001f)
        {
            TrackingPositionDeltaThreshold = 0.001f;
        }

        if (TrackingPositionDeltaThreshold > 10.0f)
        {
            TrackingPositionDeltaThreshold = 10.0f;
        }

        if (TrackingInRangeNotifyMinutes < 1)
        {
            TrackingInRangeNotifyMinutes = 1;
        }

        if (TrackingInRangeNotifyMinutes > 240)
        {
            TrackingInRangeNotifyMinutes = 240;
        }

        if (UserWatchRadius < 10.0f)
        {
            UserWatchRadius = 10.0f;
        }

        if (UserWatchRadius > 500.0f)
        {
            UserWatchRadius = 500.0f;
        }

        if (UserWatchLostSeconds < 3)
        {
            UserWatchLostSeconds = 3;
        }

        if (UserWatchLostSeconds > 120)
        {
            UserWatchLostSeconds = 120;
        }

        if (AbMobDuplicateCoordinateThreshold < 0f)
        {
            AbMobDuplicateCoordinateThreshold = 0f;
        }

        if (AbMobDuplicateCoordinateThreshold > 20f)
        {
            AbMobDuplicateCoordinateThreshold = 20f;
        }

        if (SmobLostDelayMinutes < 0)
        {
            SmobLostDelayMinutes = 0;
        }

        if (SmobLostDelayMinutes > 1440)
        {
            SmobLostDelayMinutes = 1440;
        }

        if (AmobLostDelayMinutes < 0)
        {
            AmobLostDelayMinutes = 0;
        }

        if (AmobLostDelayMinutes > 1440)
        {
            AmobLostDelayMinutes = 1440;
        }

        if (BmobLostDelayMinutes < 0)
        {
            BmobLostDelayMinutes = 0;
        }

        if (BmobLostDelayMinutes > 1440)
        {
            BmobLostDelayMinutes = 1440;
        }

        if (SmobMapLabelFontSize < 10f)
        {
            SmobMapLabelFontSize = 10f;
        }

        if (SmobMapLabelFontSize > 48f)
        {
            SmobMapLabelFontSize = 48f;
        }

        if (FateMapLabelFontSize < 10f)
        {
            FateMapLabelFontSize = 10f;
        }

        if (FateMapLabelFontSize > 48f)
        {
            FateMapLabelFontSize = 48f;
        }

        if (AreaSearchPreCommandDelaySeconds < 0)
        {
            AreaSearchPreCommandDelaySeconds = 0;
        }

        if (AreaSearchPreCommandDelaySeconds > 30)
        {
            AreaSearchPreCommandDelaySeconds = 30;
        }

        if (AreaSearchForegroundRetryCount < 0)
        {
            AreaSearchForegroundRetryCount = 0;
        }

        if (AreaSearchForegroundRetryCount > 10)
        {
            AreaSearchForegroundRetryCount = 10;
        }

        if (AreaSearchForegroundRetryDelaySeconds < 0)
        {
            AreaSearchForegroundRetryDelaySeconds = 0;
        }

        if (AreaSearchForegroundRetryDelaySeconds > 30)
        {
            AreaSearchForegroundRetryDelaySeconds = 30;
        }

        if (AreaSearchRetryCount < 0)
        {
            AreaSearchRetryCount = 0;
        }

        if (AreaSearchRetryCount > 10)
        {
            AreaSearchRetryCount = 10;
        }

        if (AreaSearchPostCommandScreenshotDelaySeconds < 1)
        {
            AreaSearchPostCommandScreenshotDelaySeconds = 1;
        }

        if (AreaSearchPostCommandScreenshotDelaySeconds > 60)
        {
            AreaSearchPostCommandScreenshotDelaySeconds = 60;
        }

        if (AreaSearchTemporaryDisableMinutes < 1)
        {
            AreaSearchTemporaryDisableMinutes = 1;
        }

        if (AreaSearchTemporaryDisableMinutes > 180)
        {
            AreaSearchTemporaryDisableMinutes = 180;
        }

        if (AreaSearchAutoIdleThresholdSeconds < 10)
        {
            AreaSearchAutoIdleThresholdSeconds = 10;
        }

        if (AreaSearchAutoIdleThresholdSeconds > 3600)
        {
            AreaSearchAutoIdleThresholdSeconds = 3600;
        }

        // Out of range here means reset rather than clamp; for example, X = 200000 becomes 40, not
        // 100000.
        if (AreaSearchCompactOverlayPosX < -10000f || AreaSearchCompactOverlayPosX > 100000f)
        {
            AreaSearchCompactOverlayPosX = 40f;
        }

        if (AreaSearchCompactOverlayPosY < -10000f || AreaSearchCompactOverlayPosY > 100000f)
        {
            AreaSearchCompactOverlayPosY = 40f;
        }

        // This is also a reset, not a clamp: 16 and -5 both become -1.
        if (ReloginServiceAccountIndex < -1 || ReloginServiceAccountIndex > 15)
        {
            ReloginServiceAccountIndex = -1;
        }

        // Only the fields named here are trimmed; others such as SpreadsheetIdOrUrl,
        // CharacterTrackingWebhookUrl, HighlightWebhookUrl, DisconnectAlertWebhookUrl and
        // SmobTriggerWebhookUrl keep any surrounding whitespace.
        SmobWebhookUrl = SmobWebhookUrl.Trim();
        AmobWebhookUrl = AmobWebhookUrl.Trim();
        BmobWebhookUrl = BmobWebhookUrl.Trim();
        WebAppEndpointUrl = WebAppEndpointUrl.Trim();
        WebAppPermissionEndpointUrl = WebAppPermissionEndpointUrl.Trim();
        DebugWebhookUrl = DebugWebhookUrl.Trim();
        SharedImageUploadWebhookUrl = SharedImageUploadWebhookUrl.Trim();
        // For example, " 9, 0, abc, 4,9" becomes "4,9".
        DisconnectAlertForcedTerritoryIdsCsv = NormalizeUIntCsv(DisconnectAlertForcedTerritoryIdsCsv);
        ReloginServiceAccountName = ReloginServiceAccountName.Trim();
        ChatRelayWebhookUrl = ChatRelayWebhookUrl.Trim();
        ChatRelayAreaList = ChatRelayAreaList.Trim();
        FateWebhookUrl = FateWebhookUrl.Trim();
        PartyFinderHuntWebhookUrl = PartyFinderHuntWebhookUrl.Trim();
        WatchedFates = WatchedFates.Trim();
        FateMapNotifyIdsCsv = NormalizeUIntCsv(FateMapNotifyIdsCsv);
        UserWatchEntries = UserWatchEntries.Trim();
        AccessPassword = AccessPassword.Trim();
        // This runs before the legacy world-name copy below, so a copied name is only trimmed in
        // this pass and is normalized on the next Clamp.
        SmobSpecificWorldNamesCsv = NormalizeWorldCsv(SmobSpecificWorldNamesCsv);

        // The legacy migration runs only when no disabled list exists yet, and the disabled list
        // becomes every catalog rule ID missing from the enabled list. If both lists are set, the
        // enabled one is simply dropped by the clear below.
        if (string.IsNullOrWhiteSpace(SmobTriggerDisabledRuleIdsCsv) && !string.IsNullOrWhiteSpace(SmobTriggerEnabledRuleIdsCsv))
        {
            var enabled = SmobTriggerRuleCatalog.ParseEnabledRuleIds(SmobTriggerEnabledRuleIdsCsv);
            var disabled = SmobTriggerRuleCatalog.AllRuleIds.Where(x => !enabled.Contains(x)).ToArray();
            SmobTriggerDisabledRuleIdsCsv = string.Join(",", disabled);
        }

        // Normalizing the disabled list is left to SmobTriggerRuleCatalog; the enabled list is
        // then emptied, so the migration above does not repeat unless something sets that list
        // again.
        SmobTriggerDisabledRuleIdsCsv = SmobTriggerRuleCatalog.NormalizeDisabledRuleIdsCsv(SmobTriggerDisabledRuleIdsCsv);
        SmobTriggerEnabledRuleIdsCsv = string.Empty;

        // For example, an empty list and a legacy name " Alpha " give a list of "Alpha".
        if (string.IsNullOrWhiteSpace(SmobSpecificWorldNamesCsv) && !string.IsNullOrWhiteSpace(SmobSpecificWorldName))
        {
            SmobSpecificWorldNamesCsv = SmobSpecificWorldName.Trim();
        }

        // The legacy field is trimmed but kept, so it feeds the list again whenever the list is
        // later emptied.
        SmobSpecificWorldName = SmobSpecificWorldName.Trim();
    }

    /// <summary>
    /// Splits on commas, trims and drops empty entries, removes duplicates ignoring case (the first
    /// spelling wins) and sorts ignoring case; for example, "Zed, beta,Beta,," becomes "beta,Zed",
    /// and null or blank input gives an empty string.
    /// </summary>
    private static string NormalizeWorldCsv(string csv)
    {
        if (string.IsNullOrWhiteSpace(csv))
        {
            return string.Empty;
        }

        var names = csv
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase);
        return string.Join(",", names);
    }

    /// <summary>
    /// Keeps only entries that parse as a non-zero uint, so text, negatives, zero and values above
    /// uint.MaxValue are dropped. The SortedSet removes duplicates and orders the result
    /// numerically; for example, "12, 0, x, 7,12" becomes "7,12".
    /// </summary>
    private static string NormalizeUIntCsv(string csv)
    {
        if (string.IsNullOrWhiteSpace(csv))
        {
            return string.Empty;
        }

        var values = new SortedSet<uint>();
        foreach (var part in csv.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (uint.TryParse(part, out var value) && value != 0)
            {
                values.Add(value);
            }
        }

        return string.Join(",", values);
    }

    /// <summary>
    /// These enums are nested, so outside code names them through ObserverConfiguration, and their
    /// explicit values stay fixed if members are reordered.
    /// </summary>
    public enum SmobWorldFilterModeType
    {
        NoFilter = 0,
        HomeWorldOnly = 1,
        SpecificWorldOnly = 2,
    }

    public enum AreaSearchLanguageModeType
    {
        CurrentClientLanguageOnly = 0,
        AllLanguages = 1,
    }

    public enum NotificationLanguageType
    {
        EN = 0,
        JP = 1,
    }
}
