/*
 * Renders the plugin's settings window. Each setting is copied from ObserverConfiguration into a
 * private field when the window is built, edited in place by ImGui widgets each frame, and written
 * back only when a Save button calls ApplyInputToConfiguration and then the save callback. Draw
 * first asks the access callback and shows only an unlock form until it returns true. Unsaved
 * edits are detected by comparing a newline-joined signature of all edited fields with the one
 * captured at the last save. Two Google Apps Script templates are held as text for the user to
 * copy: one keeps a presence sheet and answers queries, the other grants or suppresses reports by
 * cooldown.
 */
using System.Globalization;
using Dalamud.Bindings.ImGui;
using Dalamud.Interface.Windowing;
using System.Linq;

namespace HuntVoidWatcher;

/// <summary>
/// Dalamud window that keeps every setting in its own private field instead of binding widgets to
/// the configuration object, so edits stay local until saved and can be compared against the last
/// saved state. All behaviour outside the UI, such as saving, unlocking, notification tests and
/// territory lookups, comes in as constructor delegates. The window never writes to disk itself.
/// </summary>
internal sealed class ConfigurationWindow : Window
{
    /// <summary>
    /// Apps Script for the presence sheet. doPost routes on body.operation: query_presence and
    /// query_smob_progress go to their handlers, and anything other than upsert_presence gets
    /// unsupported_operation. An upsert needs sheetId, a record and record.characterKey. It
    /// searches column A below the header for an exact whole-cell match of the key, overwrites that
    /// row or appends a new one with ten columns, and then runs the stale sweep. Timestamps that
    /// cannot be parsed are replaced with the current time in the script's time zone, and a thrown
    /// error is returned as an error string.
    /// </summary>
    private const string AppsScriptTemplate = """
function doPost(e) {
  try {
    var STALE_MINUTES = 20;
    var STALE_SWEEP_INTERVAL_MINUTES = 5;
    var body = JSON.parse(e.postData.contents);
    if (body.operation === "query_presence") {
      return handleQueryPresence(body);
    }

    if (body.operation === "query_smob_progress") {
      return handleQuerySmobProgress(body);
    }

    if (body.operation !== "upsert_presence") {
      return jsonResponse({ ok: false, error: "unsupported_operation" }, 400);
    }

    var sheetId = body.sheetId;
    var sheetName = body.sheetName || "Presence";
    var rec = body.record;
    if (!sheetId || !rec || !rec.characterKey) {
      return jsonResponse({ ok: false, error: "invalid_payload" }, 400);
    }

    var ss = SpreadsheetApp.openById(sheetId);
    var sheet = ss.getSheetByName(sheetName);
    if (!sheet) {
      sheet = ss.insertSheet(sheetName);
    }

    ensureHeader(sheet);

    var lastRow = sheet.getLastRow();
    var targetRow = findRowByCharacterKey(sheet, rec.characterKey, lastRow);

    var row = [
      rec.characterKey,
      rec.characterName || "",
      rec.worldName || "",
      rec.territoryId || "",
      rec.territoryName || "",
      rec.status || "",
      formatTimestamp(rec.updatedAtUtc),
      formatTimestamp(rec.stayStartAtUtc),
      rec.pluginVersion || "",
      rec.reason || ""
    ];

    if (targetRow === -1) {
      sheet.appendRow(row);
    } else {
      sheet.getRange(targetRow, 1, 1, row.length).setValues([row]);
    }

    applyStaleOfflineIfDue(sheet, STALE_MINUTES, STALE_SWEEP_INTERVAL_MINUTES);

    return jsonResponse({ ok: true }, 200);
  } catch (err) {
    return jsonResponse({ ok: false, error: String(err) }, 500);
  }
}

function handleQueryPresence(body) {
  var sheetId = body.sheetId;
  var sheetName = body.sheetName || "Presence";
  var worldName = String(body.worldName || "").trim();
  var territoryName = String(body.territoryName || "").trim();
  if (!sheetId || !worldName || !territoryName) {
    return jsonResponse({ ok: false, error: "invalid_query_payload" }, 400);
  }

  var ss = SpreadsheetApp.openById(sheetId);
  var sheet = ss.getSheetByName(sheetName);
  if (!sheet) {
    return jsonResponse({ ok: true, hasMatch: false, onlineCount: 0 }, 200);
  }

  ensureHeader(sheet);
  applyStaleOfflineIfDue(sheet, 20, 5);

  var lastRow = sheet.getLastRow();
  if (lastRow < 2) {
    return jsonResponse({ ok: true, hasMatch: false, onlineCount: 0 }, 200);
  }

  var rows = sheet.getRange(2, 1, lastRow - 1, 10).getValues();
  var onlineCount = 0;
  for (var i = 0; i < rows.length; i++) {
    var rowWorld = String(rows[i][2] || "").trim();
    var rowTerritory = String(rows[i][4] || "").trim();
    var rowStatus = String(rows[i][5] || "").trim().toLowerCase();
    if (rowStatus !== "online") continue;
    if (rowWorld !== worldName) continue;
    if (rowTerritory !== territoryName) continue;
    onlineCount++;
  }

  return jsonResponse({
    ok: true,
    hasMatch: onlineCount > 0,
    onlineCount: onlineCount
  }, 200);
}

function handleQuerySmobProgress(body) {
  var sheetId = body.sheetId;
  var sheetName = String(body.sheetName || "").trim();
  var areaName = String(body.areaName || "").trim();
  if (!sheetId || !sheetName || !areaName) {
    return jsonResponse({ ok: false, error: "invalid_smob_progress_payload" }, 400);
  }

  var ss = SpreadsheetApp.openById(sheetId);
  var sheet = ss.getSheetByName(sheetName);
  if (!sheet) {
    return jsonResponse({ ok: true, isReady: false, progress: 0, progressAvailable: false, shortestSeconds: 0 }, 200);
  }

  var lastRow = sheet.getLastRow();
  var lastColumn = sheet.getLastColumn();
  if (lastRow < 2 || lastColumn < 1) {
    return jsonResponse({ ok: true, isReady: false, progress: 0, progressAvailable: false, shortestSeconds: 0 }, 200);
  }

  var header = sheet.getRange(1, 1, 1, lastColumn).getValues()[0];
  var areaIndex = findHeaderIndex(header, "Area");
  var shortestIndex = findHeaderIndex(header, "Shortest");
  var longestIndex = findHeaderIndex(header, "Longest");
  var progressIndex = findHeaderIndex(header, "Progress(%)");
  if (areaIndex === -1 || shortestIndex === -1) {
    return jsonResponse({ ok: false, error: "missing_smob_shortest_columns" }, 500);
  }

  var rows = sheet.getRange(2, 1, lastRow - 1, lastColumn).getValues();
  for (var i = 0; i < rows.length; i++) {
    var rowArea = String(rows[i][areaIndex] || "").trim();
    if (rowArea !== areaName) continue;

    var shortestSeconds = parseShortestValue(rows[i][shortestIndex]);
    var longestSeconds = longestIndex === -1 ? 0 : parseShortestValue(rows[i][longestIndex]);
    var windowSeconds = shortestSeconds - longestSeconds;
    var progressAvailable = longestIndex !== -1 && windowSeconds > 0;
    var progress = progressAvailable
      ? Math.max(0, Math.min(100, Math.floor((shortestSeconds / windowSeconds) * 100)))
      : (progressIndex === -1 ? 0 : Math.max(0, Math.min(100, parseProgressValue(rows[i][progressIndex]))));
    progressAvailable = progressAvailable || progressIndex !== -1;
    return jsonResponse({
      ok: true,
      isReady: shortestSeconds >= (-10 * 60),
      progress: progress,
      progressAvailable: progressAvailable,
      shortestSeconds: shortestSeconds
    }, 200);
  }

  return jsonResponse({ ok: true, isReady: false, progress: 0, progressAvailable: false, shortestSeconds: 0 }, 200);
}
function ensureHeader(sheet) {
  var header = [
    "character_key",
    "character_name",
    "world_name",
    "territory_id",
    "territory_name",
    "status",
    "updated_at",
    "stay_start_at",
    "plugin_version",
    "reason"
  ];

  if (sheet.getLastRow() === 0) {
    sheet.getRange(1, 1, 1, header.length).setValues([header]);
    return;
  }

  var current = sheet.getRange(1, 1, 1, header.length).getValues()[0];
  for (var i = 0; i < header.length; i++) {
    if (String(current[i] || "") !== header[i]) {
      sheet.getRange(1, 1, 1, header.length).setValues([header]);
      return;
    }
  }
}

function findHeaderIndex(header, name) {
  for (var i = 0; i < header.length; i++) {
    if (String(header[i] || "").trim() === name) {
      return i;
    }
  }
  return -1;
}
function findRowByCharacterKey(sheet, characterKey, lastRow) {
  if (lastRow < 2) return -1;
  var range = sheet.getRange(2, 1, lastRow - 1, 1);
  var match = range
    .createTextFinder(String(characterKey))
    .matchEntireCell(true)
    .findNext();
  return match ? match.getRow() : -1;
}

function formatTimestamp(value) {
  var dt = parseTimestamp(value);
  if (!dt) {
    dt = new Date();
  }
  return Utilities.formatDate(dt, Session.getScriptTimeZone(), "yyyy-MM-dd HH:mm:ss");
}

function parseTimestamp(value) {
  if (!value) return null;
  if (Object.prototype.toString.call(value) === "[object Date]" && !isNaN(value.getTime())) {
    return value;
  }
  var s = String(value).trim();
  if (!s) return null;

  // Try Date parser first (handles ISO-8601 such as 2026-02-27T14:33:22+09:00)
  var d = new Date(s);
  if (!isNaN(d.getTime())) {
    return d;
  }

  // Fallback for formatted text: yyyy-MM-dd HH:mm:ss / yyyyMMdd HH:mm:ss
  var m = s.match(/^(\d{4})-?(\d{2})-?(\d{2})[ T](\d{2}):(\d{2}):(\d{2})$/);
  if (!m) return null;
  return new Date(
    Number(m[1]),
    Number(m[2]) - 1,
    Number(m[3]),
    Number(m[4]),
    Number(m[5]),
    Number(m[6]));
}

function parseProgressValue(value) {
  if (value === null || value === undefined || value === "") return 0;
  if (typeof value === "number") return Math.floor(value);

  var s = String(value).trim();
  if (!s) return 0;
  s = s.replace("%", "");
  var n = Number(s);
  return isNaN(n) ? 0 : Math.floor(n);
}

function parseShortestValue(value) {
  if (value === null || value === undefined) return 0;
  var s = String(value).trim();
  if (!s) return 0;

  var sign = 1;
  if (s.charAt(0) === "-") {
    sign = -1;
    s = s.substring(1);
  } else if (s.charAt(0) === "+") {
    s = s.substring(1);
  }

  var m = s.match(/^(\d+):(\d{2})$/);
  if (!m) return 0;

  var hours = Number(m[1]);
  var minutes = Number(m[2]);
  if (isNaN(hours) || isNaN(minutes)) return 0;
  return sign * ((hours * 60 * 60) + (minutes * 60));
}
function applyStaleOffline(sheet, staleMinutes) {
  var lastRow = sheet.getLastRow();
  if (lastRow < 2) return;

  // A:character_key B:character_name C:world_name D:territory_id E:territory_name
  // F:status G:updated_at H:stay_start_at I:plugin_version J:reason
  var rows = sheet.getRange(2, 1, lastRow - 1, 10).getValues();
  var nowMs = new Date().getTime();
  var thresholdMs = staleMinutes * 60 * 1000;
  var changedRows = [];

  for (var i = 0; i < rows.length; i++) {
    var status = String(rows[i][5] || "").toLowerCase();
    if (status === "offline") continue;

    var updatedAt = parseTimestamp(rows[i][6]);
    if (!updatedAt) continue;

    if (nowMs - updatedAt.getTime() >= thresholdMs) {
      rows[i][5] = "offline";
      rows[i][4] = "offline";
      rows[i][6] = Utilities.formatDate(new Date(nowMs), Session.getScriptTimeZone(), "yyyy-MM-dd HH:mm:ss");
      rows[i][9] = "stale_timeout";
      changedRows.push(i + 2);
    }
  }

  for (var j = 0; j < changedRows.length; j++) {
    var rowIndex = changedRows[j];
    sheet.getRange(rowIndex, 1, 1, 10).setValues([rows[rowIndex - 2]]);
  }
}

function applyStaleOfflineIfDue(sheet, staleMinutes, intervalMinutes) {
  var props = PropertiesService.getScriptProperties();
  var key = "hvw_stale_sweep:" + sheet.getParent().getId() + ":" + sheet.getSheetId();
  var nowMs = new Date().getTime();
  var lastMs = Number(props.getProperty(key) || "0");
  if (lastMs > 0 && nowMs - lastMs < intervalMinutes * 60 * 1000) {
    return;
  }

  applyStaleOffline(sheet, staleMinutes);
  props.setProperty(key, String(nowMs));
}

function jsonResponse(body, code) {
  return ContentService
    .createTextOutput(JSON.stringify(body))
    .setMimeType(ContentService.MimeType.JSON);
}
""";
    /// <summary>
    /// Apps Script that throttles duplicate reports. The gate key joins territoryId, category and
    /// subjectKey, so every client asking about the same subject shares one timestamp in script
    /// properties. can_report takes the script lock for up to 10 s, then suppresses the request if
    /// the last grant is younger than the event type's cooldown, and otherwise stores the current
    /// time and grants. For example, with a fate_update granted 10 minutes ago, elapsed is 600000
    /// ms, which is less than 900000, so the request is suppressed. release_lock deletes the key so
    /// the next request is granted at once. Unknown operations and exceptions both answer allow:
    /// true.
    /// </summary>
    private const string PermissionAppsScriptTemplate = """
function doPost(e) {
  try {
    var body = JSON.parse(e.postData.contents || "{}");
    if (body.operation === "release_lock") {
      var releaseReport = body.report || {};
      var releaseTerritoryId = String(releaseReport.territoryId || "0");
      var releaseCategory = String(releaseReport.category || "unknown");
      var releaseSubjectKey = String(releaseReport.subjectKey || "unknown");
      var releaseGateKey = "hvw_gate:" + releaseTerritoryId + ":" + releaseCategory + ":" + releaseSubjectKey;
      var releaseLock = LockService.getScriptLock();
      releaseLock.waitLock(10000);
      try {
        PropertiesService.getScriptProperties().deleteProperty(releaseGateKey);
        return jsonResponse({ ok: true, reason: "released" });
      } finally {
        releaseLock.releaseLock();
      }
    }

    if (body.operation !== "can_report") {
      return jsonResponse({ allow: true, reason: "unsupported_operation_fallback" });
    }

    var report = body.report || {};
    var territoryId = String(report.territoryId || "0");
    var category = String(report.category || "unknown");
    var subjectKey = String(report.subjectKey || "unknown");
    var eventType = String(report.eventType || "unknown");
    var nowMs = Date.now();

    // area + category + subjectKey 単位で短時間の重複報告を抑止する
    var gateKey = "hvw_gate:" + territoryId + ":" + category + ":" + subjectKey;
    var lock = LockService.getScriptLock();
    lock.waitLock(10000);
    try {
      var props = PropertiesService.getScriptProperties();
      var lastMs = Number(props.getProperty(gateKey) || "0");
      var coolDownMs = resolveCoolDownMs(eventType);
      if (lastMs > 0 && (nowMs - lastMs) < coolDownMs) {
        return jsonResponse({
          allow: false,
          reason: "suppressed_by_cooldown",
          cooldownMs: coolDownMs,
          elapsedMs: nowMs - lastMs
        });
      }

      props.setProperty(gateKey, String(nowMs));
      return jsonResponse({ allow: true, reason: "granted" });
    } finally {
      lock.releaseLock();
    }
  } catch (err) {
    // 例外時は通知停止より取り逃し防止を優先し、allow 側へ倒す
    return jsonResponse({ allow: true, reason: "server_error_fallback", error: String(err) });
  }
}

function resolveCoolDownMs(eventType) {
  // eventType ごとに重複抑止のクールダウンを調整する
  if (eventType === "fate_spawn") return 1800000;
  if (eventType === "fate_highlight_owner") return 1800000;
  if (eventType === "fate_update") return 900000;
  if (eventType === "fate_despawn") return 30000;
  if (eventType === "hunt_detect") return 1800000;
  if (eventType === "hunt_defeat") return 30000;
  return 30000;
}

function jsonResponse(body) {
  return ContentService
    .createTextOutput(JSON.stringify(body))
    .setMimeType(ContentService.MimeType.JSON);
}
""";
    /// <summary>
    /// Shared configuration object. Only ApplyInputToConfiguration writes to it; the constructor
    /// only reads it.
    /// </summary>
    private readonly ObserverConfiguration _configuration;
    /// <summary>
    /// Persists the configuration. It is always invoked right after ApplyInputToConfiguration, so
    /// it sees the values just copied over.
    /// </summary>
    private readonly Action _onSave;
    /// <summary>
    /// Per-tab test callbacks. Each one runs only after the current edits have been applied and
    /// saved, so the test uses what the user just entered.
    /// </summary>
    private readonly Action _onSmobNotificationTest;
    private readonly Action _onCharacterTrackingNotificationTest;
    private readonly Action _onChatRelayNotificationTest;
    private readonly Action _onFateNotificationTest;
    private readonly Action _onUserWatchNotificationTest;
    /// <summary>
    /// Called at the start of every Draw; while it returns false only the unlock form is drawn.
    /// </summary>
    private readonly Func<bool> _isAccessGranted;
    /// <summary>
    /// Takes the trimmed key and returns success, a message code that DrawUnlockGate maps to text,
    /// and an optional time before which the Unlock button stays disabled.
    /// </summary>
    private readonly Func<string, (bool Success, string Message, DateTimeOffset? NextRetryUtc)> _tryUnlock;
    /// <summary>
    /// Called every frame while the Highlight tab is visible, to offer the current area for the
    /// forced disconnect alert list.
    /// </summary>
    private readonly Func<(uint TerritoryId, string TerritoryName, bool IsSmob)> _getCurrentTerritory;
    /// <summary>
    /// Turns a territory id into the display name shown beside each forced-area entry.
    /// </summary>
    private readonly Func<uint, string> _resolveJapaneseTerritoryName;
    /// <summary>
    /// World names grouped by data center, built once in the constructor and read-only afterwards.
    /// </summary>
    private readonly IReadOnlyList<(string DataCenter, string[] Worlds)> _worldGroups;
    /// <summary>
    /// FATE catalog with one entry per non-zero id, sorted by name; it feeds both the list table
    /// and the Select All button.
    /// </summary>
    private readonly SelectableFateEntry[] _fateEntries;
    /// <summary>
    /// From here on, each field is an editable copy of one configuration value. Widgets change
    /// these fields by ref, and only ApplyInputToConfiguration copies them back.
    /// </summary>
    private string _spreadsheetInput;
    private string _sheetName;
    private string _webAppUrl;
    private string _webAppPermissionUrl;
    private int _heartbeatMinutes;
    private bool _enableSonarFallback;
    private int _sonarFallbackDelaySeconds;
    private bool _enabled;
    private bool _debugLog;
    private string _debugWebhookUrl;
    private string _sharedImageUploadWebhookUrl;
    private bool _enableHighlightNotifications;
    private string _highlightWebhookUrl;
    private string _disconnectAlertWebhookUrl;
    /// <summary>
    /// Non-S-mob territory ids that also raise disconnect alerts. S-mob ids are filtered out on
    /// load, on display, in the signature and on save, so whether they are stored in the set makes
    /// no difference.
    /// </summary>
    private HashSet<uint> _disconnectAlertForcedTerritoryIds = new();
    private bool _relogAfterDisconnect;
    /// <summary>
    /// The initializer is overwritten from the configuration in the constructor, so the true here
    /// never reaches the UI.
    /// </summary>
    private bool _skipDataCenterSelectionOnRelogin = true;
    private bool _notifyOnLoginOrAreaChange;
    private bool _enableSmobAlert;
    private string _smobWebhookUrl;
    private bool _enableAmobAlert;
    private string _amobWebhookUrl;
    private bool _enableBmobAlert;
    private string _bmobWebhookUrl;
    /// <summary>
    /// Multiline marker text in territoryId|label|x|y form. It is kept verbatim and is not parsed
    /// here.
    /// </summary>
    private string _smobMarkerDefinitions;
    private ObserverConfiguration.SmobWorldFilterModeType _smobWorldFilterMode;
    /// <summary>
    /// Case-insensitive set, so toggling a world name in any casing finds the same entry.
    /// </summary>
    private HashSet<string> _smobSpecificWorldNames;
    private ObserverConfiguration.AreaSearchLanguageModeType _areaSearchLanguageMode;
    private int _areaSearchPreCommandDelaySeconds;
    private int _areaSearchForegroundRetryCount;
    private int _areaSearchForegroundRetryDelaySeconds;
    private int _areaSearchRetryCount;
    private int _areaSearchPostCommandScreenshotDelaySeconds;
    private ObserverConfiguration.NotificationLanguageType _notificationLanguage;
    /// <summary>
    /// FATE ids selected when nothing is configured or when the Apply Configured Defaults button is
    /// pressed.
    /// </summary>
    private static readonly HashSet<uint> DefaultWatchedFateIds = new()
    {
        196, 197, 198, 199, 200, 201, 202, 203, 204, 205, 206, 207,
        505, 506,
        831,
        877, 878, 879, 902, 903, 904, 905, 906, 907, 1103, 1104, 1105, 1106, 1107, 1108,
        1259,
        1431, 1432,
        1464,
        1763,
        1862,
        1871,
        1922
    };
    /// <summary>
    /// FATE ids that get map notify by default. They are only added when the same id is currently
    /// selected, which keeps map notify a subset of the selection.
    /// </summary>
    private static readonly HashSet<uint> DefaultMapNotifyFateIds = new()
    {
        196, 197, 198, 199, 200, 201, 202, 203, 204, 205, 206, 207,
        877, 878, 879, 902, 903, 904, 905, 906, 907, 1103, 1104, 1105, 1106, 1107, 1108
    };
    /// <summary>
    /// Map-coordinate distance for the A/B duplicate guard; the slider keeps it between 0 and 5.
    /// </summary>
    private float _abMobDuplicateCoordinateThreshold;
    private int _smobLostDelayMinutes;
    private int _amobLostDelayMinutes;
    private int _bmobLostDelayMinutes;
    private float _smobMapLabelFontSize;
    private float _fateMapLabelFontSize;
    private bool _enableCharacterTracking;
    private string _characterTrackingWebhookUrl;
    private string _trackedCharacters;
    /// <summary>
    /// Has no widget in this window. It is loaded from the configuration, included in the signature
    /// and written back unchanged.
    /// </summary>
    private float _trackingRadius;
    private int _trackingLostSeconds;
    private int _trackingSampleMilliseconds;
    private float _trackingPositionDeltaThreshold;
    private int _trackingInRangeNotifyMinutes;
    private string _chatRelayWebhookUrl;
    private bool _chatRelaySay;
    private bool _chatRelayYell;
    private bool _chatRelayShout;
    private bool _chatRelayEmote;
    private bool _chatRelayBeginner;
    private bool _chatRelaySmobAreaFilterEnabled;
    private string _chatRelayAreaList;
    private bool _enableFateMonitoring;
    private string _fateWebhookUrl;
    private string _watchedFates;
    /// <summary>
    /// Text filter for the FATE list. It is not saved and not part of the signature, so typing into
    /// it never marks changes as pending.
    /// </summary>
    private string _fateFilter = string.Empty;
    /// <summary>
    /// Ids ticked in the FATE list. It is created by InitializeFateSelectionState, which must run
    /// before anything reads it.
    /// </summary>
    private HashSet<uint> _selectedFateIds;
    /// <summary>
    /// Ids with map notify on. It is intersected with _selectedFateIds at load and at save, and
    /// unticking a FATE removes it from here as well.
    /// </summary>
    private HashSet<uint> _fateMapNotifyIds = new();
    /// <summary>
    /// Newline-separated watch entries that did not parse to an id. They are kept as text and
    /// appended after the ids on save.
    /// </summary>
    private string _customWatchedFates;
    private bool _enableUserWatch;
    private string _userWatchEntries;
    /// <summary>
    /// Row buffers edited by the User Watch tab. Rows with a blank name or URL stay here but are
    /// dropped on save.
    /// </summary>
    private readonly List<UserWatchRowInput> _userWatchRows = new();
    private float _userWatchRadius;
    private int _userWatchLostSeconds;
    private bool _enableSmobTriggerDetection;
    private string _smobTriggerWebhookUrl;
    private string _smobTriggerWhitelistCharacters;
    private bool _smobTriggerHomeWorldOnly;
    /// <summary>
    /// Ids of rules the user has excluded; a ticked checkbox means the rule is excluded.
    /// </summary>
    private HashSet<string> _disabledSmobTriggerRuleIds;
    private bool _enablePartyFinderHuntMonitor;
    private string _partyFinderHuntWebhookUrl;
    /// <summary>
    /// Signature captured at the last save or at construction; Draw compares the current signature
    /// against it.
    /// </summary>
    private string _lastSavedUiState;
    /// <summary>
    /// Also set at construction, so before any save the status line shows the time the window was
    /// created.
    /// </summary>
    private DateTimeOffset? _lastSavedAtUtc;
    private bool _hasPendingChanges;
    /// <summary>
    /// Unlock form state. None of it is saved or included in the signature.
    /// </summary>
    private string _unlockInput = string.Empty;
    private string _unlockStatus = string.Empty;
    private DateTimeOffset? _unlockNextRetryUtc;

    /// <summary>
    /// Copies every configuration value into its field, builds the world and FATE lists, and
    /// records the resulting state as saved, so a fresh window shows no pending changes.
    /// </summary>
    public ConfigurationWindow(
        ObserverConfiguration configuration,
        Action onSave,
        Action onSmobNotificationTest,
        Action onCharacterTrackingNotificationTest,
        Action onChatRelayNotificationTest,
        Action onFateNotificationTest,
        Action onUserWatchNotificationTest,
        Func<bool> isAccessGranted,
        Func<string, (bool Success, string Message, DateTimeOffset? NextRetryUtc)> tryUnlock,
        Func<(uint TerritoryId, string TerritoryName, bool IsSmob)> getCurrentTerritory,
        Func<uint, string> resolveJapaneseTerritoryName,
        IReadOnlyList<SelectableWorldEntry> selectableWorlds,
        IReadOnlyList<SelectableFateEntry> selectableFates)
        : base($"HuntVoidWatcher Config v{PluginVersion.Current}")
    {
        _configuration = configuration;
        _onSave = onSave;
        _onSmobNotificationTest = onSmobNotificationTest;
        _onCharacterTrackingNotificationTest = onCharacterTrackingNotificationTest;
        _onChatRelayNotificationTest = onChatRelayNotificationTest;
        _onFateNotificationTest = onFateNotificationTest;
        _onUserWatchNotificationTest = onUserWatchNotificationTest;
        _isAccessGranted = isAccessGranted;
        _tryUnlock = tryUnlock;
        _getCurrentTerritory = getCurrentTerritory;
        _resolveJapaneseTerritoryName = resolveJapaneseTerritoryName;
        // Drops worlds with blank names and groups them by trimmed data center, using "Unknown"
        // when it is blank. Groups are compared case-insensitively and each group's first key is
        // kept. For example, ("Alpha","DC1"), ("alpha ","dc1") and ("Beta","") give the groups DC1
        // [Alpha] and Unknown [Beta]. Groups and names are sorted case-insensitively, and
        // duplicate names collapse to the first spelling seen.
        _worldGroups = selectableWorlds
            .Where(x => !string.IsNullOrWhiteSpace(x.Name))
            .GroupBy(x => string.IsNullOrWhiteSpace(x.DataCenter) ? "Unknown" : x.DataCenter.Trim(), StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => (
                DataCenter: g.Key,
                Worlds: g.Select(x => x.Name.Trim())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .ToArray()))
            .ToArray();
        // Skips id 0 and unnamed entries and keeps the first entry per id, so a duplicate id
        // cannot create two table rows with the same widget id.
        _fateEntries = selectableFates
            .Where(x => x.Id != 0 && !string.IsNullOrWhiteSpace(x.Name))
            .GroupBy(x => x.Id)
            .Select(g => g.First())
            .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Bounds the window between 620x420 and 1280x1000 pixels.
        SizeConstraints = new WindowSizeConstraints
        {
            MinimumSize = new System.Numerics.Vector2(620, 420),
            MaximumSize = new System.Numerics.Vector2(1280, 1000)
        };
        _spreadsheetInput = _configuration.SpreadsheetIdOrUrl;
        _sheetName = _configuration.SpreadsheetSheetName;
        _webAppUrl = _configuration.WebAppEndpointUrl;
        _webAppPermissionUrl = _configuration.WebAppPermissionEndpointUrl;
        _heartbeatMinutes = _configuration.HeartbeatMinutes;
        _enableSonarFallback = _configuration.EnableSonarFallback;
        _sonarFallbackDelaySeconds = _configuration.SonarFallbackDelaySeconds;
        _enabled = _configuration.Enabled;
        _debugLog = _configuration.EnableDebugLog;
        _debugWebhookUrl = _configuration.DebugWebhookUrl;
        _sharedImageUploadWebhookUrl = _configuration.SharedImageUploadWebhookUrl;
        _enableHighlightNotifications = _configuration.EnableHighlightNotifications;
        _highlightWebhookUrl = _configuration.HighlightWebhookUrl;
        _disconnectAlertWebhookUrl = _configuration.DisconnectAlertWebhookUrl;
        // Tokens that are invalid, zero or S-mob ids are discarded here, before the UI sees them.
        _disconnectAlertForcedTerritoryIds = ParseTerritoryIds(_configuration.DisconnectAlertForcedTerritoryIdsCsv);
        _relogAfterDisconnect = _configuration.RelogAfterDisconnect;
        _skipDataCenterSelectionOnRelogin = _configuration.SkipDataCenterSelectionOnRelogin;
        _notifyOnLoginOrAreaChange = _configuration.NotifyOnLoginOrAreaChange;
        _enableSmobAlert = _configuration.EnableSmobAlert;
        _smobWebhookUrl = _configuration.SmobWebhookUrl;
        _enableAmobAlert = _configuration.EnableAmobAlert;
        _amobWebhookUrl = _configuration.AmobWebhookUrl;
        _enableBmobAlert = _configuration.EnableBmobAlert;
        _bmobWebhookUrl = _configuration.BmobWebhookUrl;
        _smobMarkerDefinitions = _configuration.SmobMarkerDefinitions;
        _smobWorldFilterMode = _configuration.SmobWorldFilterMode;
        // Reads the multi-world CSV and falls back to the single-world field when the CSV is
        // blank.
        _smobSpecificWorldNames = ParseSelectedWorldNames(_configuration);
        _areaSearchLanguageMode = _configuration.AreaSearchLanguageMode;
        _areaSearchPreCommandDelaySeconds = _configuration.AreaSearchPreCommandDelaySeconds;
        _areaSearchForegroundRetryCount = _configuration.AreaSearchForegroundRetryCount;
        _areaSearchForegroundRetryDelaySeconds = _configuration.AreaSearchForegroundRetryDelaySeconds;
        _areaSearchRetryCount = _configuration.AreaSearchRetryCount;
        _areaSearchPostCommandScreenshotDelaySeconds = _configuration.AreaSearchPostCommandScreenshotDelaySeconds;
        _notificationLanguage = _configuration.NotificationLanguage;
        _abMobDuplicateCoordinateThreshold = _configuration.AbMobDuplicateCoordinateThreshold;
        _smobLostDelayMinutes = _configuration.SmobLostDelayMinutes;
        _amobLostDelayMinutes = _configuration.AmobLostDelayMinutes;
        _bmobLostDelayMinutes = _configuration.BmobLostDelayMinutes;
        _smobMapLabelFontSize = _configuration.SmobMapLabelFontSize;
        _fateMapLabelFontSize = _configuration.FateMapLabelFontSize;
        _enableCharacterTracking = _configuration.EnableCharacterTracking;
        _characterTrackingWebhookUrl = _configuration.CharacterTrackingWebhookUrl;
        _trackedCharacters = _configuration.TrackedCharacters;
        _trackingRadius = _configuration.TrackingRadius;
        _trackingLostSeconds = _configuration.TrackingLostSeconds;
        _trackingSampleMilliseconds = _configuration.TrackingSampleMilliseconds;
        _trackingPositionDeltaThreshold = _configuration.TrackingPositionDeltaThreshold;
        _trackingInRangeNotifyMinutes = _configuration.TrackingInRangeNotifyMinutes;
        _chatRelayWebhookUrl = _configuration.ChatRelayWebhookUrl;
        _chatRelaySay = _configuration.ChatRelaySay;
        _chatRelayYell = _configuration.ChatRelayYell;
        _chatRelayShout = _configuration.ChatRelayShout;
        _chatRelayEmote = _configuration.ChatRelayEmote;
        _chatRelayBeginner = _configuration.ChatRelayBeginner;
        _chatRelaySmobAreaFilterEnabled = _configuration.ChatRelaySmobAreaFilterEnabled;
        _chatRelayAreaList = _configuration.ChatRelayAreaList;
        _enableFateMonitoring = _configuration.EnableFateMonitoring;
        _fateWebhookUrl = _configuration.FateWebhookUrl;
        _watchedFates = _configuration.WatchedFates;
        // Must run before the lines below because it creates _selectedFateIds. It may also add
        // default map ids to the initial _fateMapNotifyIds, but the next line replaces that set.
        InitializeFateSelectionState(_watchedFates);
        _fateMapNotifyIds = ParseFateMapNotifyIds(_configuration.FateMapNotifyIdsCsv);
        // Drops stored map-notify ids that are no longer selected, restoring the subset rule.
        _fateMapNotifyIds.IntersectWith(_selectedFateIds);
        // A blank stored list restores the default map-notify ids that are selected, so an empty
        // saved list always reopens with the defaults.
        if (string.IsNullOrWhiteSpace(_configuration.FateMapNotifyIdsCsv))
        {
            foreach (var id in DefaultMapNotifyFateIds)
            {
                if (_selectedFateIds.Contains(id))
                    _fateMapNotifyIds.Add(id);
            }
        }
        _enableUserWatch = _configuration.EnableUserWatch;
        _userWatchEntries = _configuration.UserWatchEntries;
        // Parses the serialized entries into editable rows; malformed lines are skipped.
        InitializeUserWatchRows(_userWatchEntries);
        _userWatchRadius = _configuration.UserWatchRadius;
        _userWatchLostSeconds = _configuration.UserWatchLostSeconds;
        _enableSmobTriggerDetection = _configuration.EnableSmobTriggerDetection;
        _smobTriggerWebhookUrl = _configuration.SmobTriggerWebhookUrl;
        _smobTriggerWhitelistCharacters = _configuration.SmobTriggerWhitelistCharacters;
        _smobTriggerHomeWorldOnly = _configuration.SmobTriggerHomeWorldOnly;
        // Parsed by the rule catalog. Later toggles use this set as returned, until All Excluded
        // replaces it with an ordinal set.
        _disabledSmobTriggerRuleIds = SmobTriggerRuleCatalog.ParseDisabledRuleIds(_configuration.SmobTriggerDisabledRuleIdsCsv);
        _enablePartyFinderHuntMonitor = _configuration.EnablePartyFinderHuntMonitor;
        _partyFinderHuntWebhookUrl = _configuration.PartyFinderHuntWebhookUrl;
        // Must stay last so the baseline signature includes every field assigned above.
        MarkCurrentStateAsSaved();
    }

    /// <summary>
    /// Called by Dalamud each frame while the window is open. The pending flag is computed before
    /// any widget runs, so an edit made this frame shows as unsaved on the next frame.
    /// </summary>
    public override void Draw()
    {
        // Without access the settings UI is not drawn at all, so settings cannot be viewed or
        // changed until unlock succeeds.
        if (!_isAccessGranted())
        {
            DrawUnlockGate();
            return;
        }

        // Ordinal comparison of the full signature: any difference in any field, including
        // whitespace inside multiline text, counts as unsaved.
        _hasPendingChanges = !string.Equals(BuildUiStateSignature(), _lastSavedUiState, StringComparison.Ordinal);
        DrawTopSaveActions();

        // Only the active tab's BeginTabItem returns true, so only one Draw*Tab runs per frame;
        // EndTabItem and EndTabBar are called only when their Begin returned true.
        if (ImGui.BeginTabBar("##hvw_tabs", ImGuiTabBarFlags.FittingPolicyResizeDown))
        {
            if (ImGui.BeginTabItem(T("General", "一般")))
            {
                DrawGeneralTab();
                ImGui.EndTabItem();
            }

            if (ImGui.BeginTabItem(T("Highlight", "ハイライト")))
            {
                DrawHighlightTab();
                ImGui.EndTabItem();
            }

            // Both language variants are identical, so these tab labels do not change with the
            // language setting.
            if (ImGui.BeginTabItem(T("App Script1", "App Script1")))
            {
                DrawAppsScript1Tab();
                ImGui.EndTabItem();
            }

            if (ImGui.BeginTabItem(T("App Script2", "App Script2")))
            {
                DrawAppsScript2Tab();
                ImGui.EndTabItem();
            }

            if (ImGui.BeginTabItem(T("S-mob", "Sモブ")))
            {
                DrawSmobTab();
                ImGui.EndTabItem();
            }

            if (ImGui.BeginTabItem(T("Character Tracking", "キャラクター追跡")))
            {
                DrawCharacterTrackingTab();
                ImGui.EndTabItem();
            }

            if (ImGui.BeginTabItem(T("Chat Relay", "チャット転送")))
            {
                DrawChatRelayTab();
                ImGui.EndTabItem();
            }

            if (ImGui.BeginTabItem(T("FATE", "FATE")))
            {
                DrawFateTab();
                ImGui.EndTabItem();
            }

            if (ImGui.BeginTabItem(T("User Watch", "ユーザー監視")))
            {
                DrawUserWatchTab();
                ImGui.EndTabItem();
            }

            if (ImGui.BeginTabItem(T("Trigger", "トリガー")))
            {
                DrawTriggerTab();
                ImGui.EndTabItem();
            }

            if (ImGui.BeginTabItem(T("Party Finder", "PT募集")))
            {
                DrawPartyFinderTab();
                ImGui.EndTabItem();
            }

            ImGui.EndTabBar();
        }
    }

    /// <summary>
    /// Draws global switches, the language and spreadsheet settings, heartbeat and Sonar fallback.
    /// </summary>
    private void DrawGeneralTab()
    {
        ImGui.Checkbox(T("Enable observer", "監視を有効化"), ref _enabled);
        ImGui.Checkbox(T("Enable debug log", "デバッグログを有効化"), ref _debugLog);
        ImGui.Text(T("Debug Discord Webhook URL", "デバッグ用 Discord Webhook URL"));
        ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X);
        ImGui.InputText("##debugWebhook", ref _debugWebhookUrl, 2048);

        ImGui.Text(T("Shared Image Upload Webhook URL", "共有画像アップロード Webhook URL"));
        ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X);
        ImGui.InputText("##sharedImageUploadWebhook", ref _sharedImageUploadWebhookUrl, 2048);
        ImGui.TextDisabled(T("Uploads images to a dedicated Discord channel and reuses the returned CDN URL in embeds.", "専用Discordチャンネルへ画像のみ送信し、返されたCDN URLをEmbed画像として再利用します。"));

        ImGui.Text(T("Language", "言語"));
        // The enum is shown as a combo index. EN is 0 and JP is 1, and the choice is clamped to
        // that range before the cast back.
        var languageIndex = (int)_notificationLanguage;
        string[] languageOptions = ["EN", "JP"];
        ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X);
        // T reads this field, so choosing JP switches the window's own text on the next frame,
        // before anything is saved.
        if (ImGui.Combo("##notificationLanguage", ref languageIndex, languageOptions, languageOptions.Length))
            _notificationLanguage = (ObserverConfiguration.NotificationLanguageType)Math.Clamp(languageIndex, 0, 1);

        ImGui.Text(T("Spreadsheet ID or URL", "スプレッドシートIDまたはURL"));
        ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X);
        ImGui.InputText("##spreadsheet", ref _spreadsheetInput, 2048);

        ImGui.Text(T("Sheet name", "シート名"));
        ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X);
        ImGui.InputText("##sheetName", ref _sheetName, 128);

        ImGui.Text(T("Heartbeat minutes", "ハートビート間隔（分）"));
        // Heartbeat is limited to 5 to 180 minutes by the slider.
        ImGui.SliderInt("##heartbeat", ref _heartbeatMinutes, 5, 180);
        ImGui.Checkbox(T("Enable Sonar fallback", "Sonar フォールバックを有効化"), ref _enableSonarFallback);
        ImGui.Text(T("Sonar permission delay (seconds)", "Sonar 許可判定ディレイ（秒）"));
        // The delay slider runs from 0 to 30 seconds; 0 leaves no head start for native
        // detections.
        ImGui.SliderInt("##sonarFallbackDelaySeconds", ref _sonarFallbackDelaySeconds, 0, 30);
        ImGui.TextDisabled(T("Delays Sonar-based fallback reports so native HVW detections can acquire the permission lock first.", "Sonar ベースのフォールバック通知を遅延させ、既存の HVW 検知が先に許可ロックを取得できるようにします。"));
    }

    /// <summary>
    /// Draws the highlight and disconnect webhooks, relog options and the forced disconnect area
    /// list.
    /// </summary>
    private void DrawHighlightTab()
    {
        ImGui.Checkbox(T("Enable highlight notifications", "ハイライト通知を有効化"), ref _enableHighlightNotifications);
        ImGui.Text(T("Highlight Discord Webhook URL", "ハイライト用 Discord Webhook URL"));
        ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X);
        ImGui.InputText("##highlightWebhook", ref _highlightWebhookUrl, 2048);
        ImGui.TextDisabled(T("Send one-line highlights for S-mob, FATE, and tracked-character events.", "Sモブ、FATE、追跡キャラクターの重要イベントを1行で送信します。"));
        ImGui.Text(T("Disconnect Alert Discord Webhook URL", "回線切断アラート用 Discord Webhook URL"));
        ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X);
        ImGui.InputText("##disconnectAlertWebhook", ref _disconnectAlertWebhookUrl, 2048);
        ImGui.TextDisabled(T("Send an @everyone alert when disconnect-like state is detected.", "回線切断相当状態を検知したときに @here アラートを送信します。"));
        ImGui.Spacing();
        ImGui.Checkbox(T("Attempt to relog after an unexpected disconnect", "回線切断時に再ログインを試行する"), ref _relogAfterDisconnect);
        ImGui.TextDisabled(T("Remembers the active character for this session and selects it again. Manual logout never triggers this.", "このセッションでログイン中だったキャラクターを記憶して選び直します。手動ログアウトでは実行しません。"));
        ImGui.Checkbox(T("Skip data center selection when relogging", "再ログイン時にDC選択をスキップする"), ref _skipDataCenterSelectionOnRelogin);
        ImGui.TextDisabled(T("Enabled by default. Opens character selection directly using the title screen's current DC and service account.", "既定で有効です。タイトル画面で現在選択されているDC・サービスアカウントのままキャラクター選択へ進みます。"));
        // The service-account hint is shown only while skipping data center selection is off.
        if (!_skipDataCenterSelectionOnRelogin)
        {
            ImGui.TextDisabled(T("If a service-account dialog appears, select it once manually; the selection is remembered for later reconnects.", "サービスアカウント選択が表示された場合は初回のみ手動で選択してください。以後の再接続では選択内容を記憶して使用します。"));
        }

        ImGui.Checkbox(T("Notify on login or area change", "ログインまたはエリアチェンジ時に通知する"), ref _notifyOnLoginOrAreaChange);
        ImGui.TextDisabled(T("Sends the character and area to the Highlight webhook. Highlight notifications must also be enabled.", "キャラクター名とエリア名をハイライトWebhookへ送信します。ハイライト通知も有効にしてください。"));
        // Appends the forced-area list to the bottom of this tab.
        DrawDisconnectAlertForcedAreaList();
    }

    /// <summary>
    /// Edits _disconnectAlertForcedTerritoryIds: adds the current area or removes listed ones.
    /// S-mob areas are never listed because they always raise the alert.
    /// </summary>
    private void DrawDisconnectAlertForcedAreaList()
    {
        ImGui.Spacing();
        ImGui.Separator();
        ImGui.Text(T("Disconnect alert forced areas", "回線切断アラート 強制通知エリア"));
        ImGui.TextDisabled(T("S-mob areas are always enabled and are not shown in this list.", "Sモブエリアは常に有効なため、このリストには表示しません。"));

        // Queried on every frame, so the Add button and label follow area changes live.
        var current = _getCurrentTerritory();
        // Territory 0, S-mob areas and ids already in the set cannot be added.
        var canAddCurrent = current.TerritoryId != 0 && !current.IsSmob && !_disconnectAlertForcedTerritoryIds.Contains(current.TerritoryId);
        // The button is evaluated first, so it is drawn in every case; when canAddCurrent is false
        // a click does nothing.
        if (ImGui.Button(T("Add Current Area", "現在のエリアを通知リストに加える")) && canAddCurrent)
            _disconnectAlertForcedTerritoryIds.Add(current.TerritoryId);
        ImGui.SameLine();
        var currentName = string.IsNullOrWhiteSpace(current.TerritoryName) ? "Unknown" : current.TerritoryName;
        ImGui.TextDisabled(T($"Current: {current.TerritoryId} {currentName}", $"現在: {current.TerritoryId} {currentName}"));
        if (current.IsSmob)
            ImGui.TextDisabled(T("Current area is an S-mob area and is already always enabled.", "現在のエリアはSモブエリアのため、常に通知対象です。"));

        // The same filter that the signature and save use, so the list matches exactly what will
        // be stored.
        var forced = _disconnectAlertForcedTerritoryIds
            .Where(id => id != 0 && !SmobAreaCatalog.IsSmobTerritoryId(id))
            .OrderBy(id => id)
            .ToArray();
        if (forced.Length == 0)
        {
            ImGui.TextDisabled(T("(no forced areas)", "（強制通知エリアなし）"));
            return;
        }

        // Iterates a sorted array copy, so removing from the set inside the loop is allowed;
        // continue skips the name for the row just deleted.
        foreach (var id in forced)
        {
            // The id suffix after ## gives each delete button a unique ImGui id while they share
            // the same icon label.
            if (ImGui.Button($"🗑##disconnectForcedAreaDelete{id}"))
            {
                _disconnectAlertForcedTerritoryIds.Remove(id);
                continue;
            }

            ImGui.SameLine();
            ImGui.Text($"{id}  {_resolveJapaneseTerritoryName(id)}");
        }
    }

    /// <summary>
    /// Shows the presence-sync endpoint field, setup steps and a read-only copy of the presence
    /// script.
    /// </summary>
    private void DrawAppsScript1Tab()
    {
        ImGui.TextWrapped(T(
            "Purpose: Character presence synchronization to Spreadsheet (online/offline, area, timestamps).",
            "用途: キャラクター在席情報をスプレッドシートへ同期します（オンライン/オフライン、エリア、時刻）。"));
        ImGui.Spacing();

        ImGui.Text(T("App Script1 endpoint URL", "App Script1 エンドポイントURL"));
        ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X);
        ImGui.InputText("##webapp1", ref _webAppUrl, 2048);
        ImGui.Separator();
        // The template's query_smob_progress reads a separate sheet with Area and Shortest columns
        // and, when present, Longest and Progress(%). h:mm values become signed seconds: with
        // Shortest "1:00" (3600) and Longest "-2:00" (-7200), the window is 10800 and progress is
        // floor(3600/10800*100) = 33. isReady is true once shortest is at least -600 seconds. If
        // no row matches the area, it returns not ready with progress 0.
        ImGui.TextWrapped(T(
            "Use this script in Google Apps Script. Copy the script below, deploy as Web App, then set the endpoint URL in App Script1 tab.",
            "Google Apps Script にこのスクリプトを貼り付けて使用します。下のスクリプトをコピーし、Webアプリとしてデプロイ後、このタブのエンドポイントURLに設定してください。"));

        ImGui.Separator();
        ImGui.Text(T("Setup Steps", "設定手順"));
        ImGui.BulletText(T("1. Open script.google.com and create a new project.", "1. script.google.com を開いて新規プロジェクトを作成"));
        ImGui.BulletText(T("2. Replace default code with the script shown below.", "2. 下記スクリプトで既定コードを置き換え"));
        ImGui.BulletText(T("3. Deploy > New deployment > Web app.", "3. デプロイ > 新しいデプロイ > ウェブアプリ"));
        ImGui.BulletText(T("4. Execute as: Me, Access: Anyone with the link.", "4. 実行ユーザー: 自分、アクセス: リンクを知っている全員"));
        ImGui.BulletText(T("5. Copy the Web App URL and set it in App Script1 tab.", "5. WebアプリURLを App Script1 タブに設定"));

        // Copies the exact template text, including the stale sweep that marks rows not updated
        // for 20 minutes as offline. The sweep runs at most once every 5 minutes per sheet,
        // tracked in a script property.
        if (ImGui.Button(T("Copy Script", "スクリプトをコピー")))
        {
            ImGui.SetClipboardText(AppsScriptTemplate);
        }
        ImGui.SameLine();
        ImGui.TextDisabled(T("Clipboard copy available.", "クリップボードへコピーします。"));

        ImGui.Spacing();
        // A local copy is needed because InputTextMultiline takes the text by ref and a const
        // cannot be passed by ref; the ReadOnly flag keeps it from being edited.
        var templateText = AppsScriptTemplate;
        ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X);
        ImGui.InputTextMultiline("##appsScriptTemplate", ref templateText, 32768, new System.Numerics.Vector2(0, 360), ImGuiInputTextFlags.ReadOnly);
    }

    /// <summary>
    /// Shows the permission endpoint field and the cooldown script. Per the script, the cooldown is
    /// 30 minutes for spawn, highlight owner and detect events, 15 minutes for updates, and 30
    /// seconds otherwise.
    /// </summary>
    private void DrawAppsScript2Tab()
    {
        ImGui.TextWrapped(T(
            "Purpose: Notification congestion control. This API decides whether this client should send a report in the current area.",
            "用途: 通知の輻輳防止です。現在エリアでこのクライアントが報告してよいかを判定します。"));
        ImGui.TextWrapped(T(
            "Fallback behavior: If this API URL is empty, unreachable, or returns invalid response, HuntVoidWatcher sends the report.",
            "フォールバック: URL未設定・到達不能・異常応答の場合は HuntVoidWatcher 側で報告を実行します。"));
        ImGui.Spacing();

        ImGui.Text(T("App Script2 endpoint URL", "App Script2 エンドポイントURL"));
        ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X);
        ImGui.InputText("##webapp2", ref _webAppPermissionUrl, 2048);
        ImGui.Separator();
        ImGui.TextWrapped(T(
            "Use this script in a separate Apps Script Web App for permission checks.",
            "報告許可判定用の別 Apps Script Webアプリとして使用してください。"));

        if (ImGui.Button(T("Copy Script", "スクリプトをコピー")))
        {
            ImGui.SetClipboardText(PermissionAppsScriptTemplate);
        }
        ImGui.SameLine();
        ImGui.TextDisabled(T("Clipboard copy available.", "クリップボードへコピーします。"));

        ImGui.Spacing();
        // Local copy for the by-ref text box, as in the first script tab; the widget id differs so
        // the two boxes do not share state.
        var templateText = PermissionAppsScriptTemplate;
        ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X);
        ImGui.InputTextMultiline("##appsScriptTemplate2", ref templateText, 32768, new System.Numerics.Vector2(0, 360), ImGuiInputTextFlags.ReadOnly);
    }

    /// <summary>
    /// Draws mob alert webhooks, the world filter, area-search timing, markers, duplicate guard,
    /// lost delays and label size, and ends with the save-and-test button.
    /// </summary>
    private void DrawSmobTab()
    {
        ImGui.Checkbox(T("Enable S mob alert", "Sモブ通知を有効化"), ref _enableSmobAlert);
        ImGui.Text(T("S mob Discord Webhook URL", "Sモブ Discord Webhook URL"));
        ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X);
        ImGui.InputText("##smobWebhook", ref _smobWebhookUrl, 2048);
        ImGui.Checkbox(T("Enable A mob alert", "Aモブ通知を有効化"), ref _enableAmobAlert);
        ImGui.Text(T("A mob Discord Webhook URL", "Aモブ Discord Webhook URL"));
        ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X);
        ImGui.InputText("##amobWebhook", ref _amobWebhookUrl, 2048);
        ImGui.Checkbox(T("Enable B mob alert", "Bモブ通知を有効化"), ref _enableBmobAlert);
        ImGui.Text(T("B mob Discord Webhook URL", "Bモブ Discord Webhook URL"));
        ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X);
        ImGui.InputText("##bmobWebhook", ref _bmobWebhookUrl, 2048);

        // The three modes map to indices 0 to 2, and the clamp keeps the cast inside the enum's
        // known values.
        var filterModeIndex = (int)_smobWorldFilterMode;
        string[] filterModeOptions = [T("No filter", "フィルターなし"), T("Home world only", "ホームワールドのみ"), T("Specific world only", "指定ワールドのみ")];
        ImGui.Text(T("Notification world filter", "通知ワールドフィルター"));
        ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X);
        if (ImGui.Combo("##smobWorldFilter", ref filterModeIndex, filterModeOptions, filterModeOptions.Length))
            _smobWorldFilterMode = (ObserverConfiguration.SmobWorldFilterModeType)Math.Clamp(filterModeIndex, 0, 2);

        // The world picker appears only in specific-world mode, but the selected names are kept
        // and saved whichever mode is active.
        if (_smobWorldFilterMode == ObserverConfiguration.SmobWorldFilterModeType.SpecificWorldOnly)
        {
            ImGui.Text(T("Target worlds (multi-select)", "対象ワールド（複数選択）"));
            ImGui.TextDisabled(T("Click world names to toggle selection.", "ワールド名をクリックして選択を切り替えます。"));
            if (_worldGroups.Count == 0)
            {
                ImGui.TextDisabled(T("World list is unavailable.", "ワールド一覧を取得できません。"));
            }
            else
            {
                // BeginChild is called only when groups exist, and the matching EndChild below
                // uses the same Count check, so the child window is always closed.
                if (ImGui.BeginChild("##worldFilterList", new System.Numerics.Vector2(0, 220), true))
                {
                    foreach (var group in _worldGroups)
                    {
                        if (ImGui.CollapsingHeader($"{group.DataCenter} ({group.Worlds.Length})", ImGuiTreeNodeFlags.DefaultOpen))
                        {
                            foreach (var world in group.Worlds)
                            {
                                var selected = _smobSpecificWorldNames.Contains(world);
                                // The checkbox-style text marks selection, because the label is
                                // what the user reads in the list.
                                var label = $"{(selected ? "[x]" : "[ ]")} {world}";
                                // Clicking toggles membership. Removal uses the displayed name,
                                // and the case-insensitive set matches it whatever casing was
                                // stored.
                                if (ImGui.Selectable(label, selected))
                                {
                                    if (selected)
                                        _smobSpecificWorldNames.Remove(world);
                                    else
                                        _smobSpecificWorldNames.Add(world);
                                }
                            }
                        }
                    }
                }
            }

            if (_worldGroups.Count > 0)
                ImGui.EndChild();

            ImGui.Text(T("Selected worlds", "選択中ワールド"));
            // Names are sorted case-insensitively, the same order used for the CSV and the legacy
            // single-world field.
            ImGui.TextDisabled(_smobSpecificWorldNames.Count == 0
                ? T("None", "なし")
                : string.Join(", ", _smobSpecificWorldNames.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)));
        }

        var areaSearchLangModeIndex = (int)_areaSearchLanguageMode;
        string[] areaSearchLangModeOptions =
        [
            T("Current client language only", "現在の言語のみ"),
            T("All languages (/sea EN DE FR JA)", "全言語 (/sea EN DE FR JA)")
        ];

        ImGui.Text(T("Area search language mode", "エリアサーチ言語モード"));
        ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X);
        // Two modes map to indices 0 and 1, clamped before the cast.
        if (ImGui.Combo("##areaSearchLangMode", ref areaSearchLangModeIndex, areaSearchLangModeOptions, areaSearchLangModeOptions.Length))
            _areaSearchLanguageMode = (ObserverConfiguration.AreaSearchLanguageModeType)Math.Clamp(areaSearchLangModeIndex, 0, 1);

        ImGui.Text(T("Foreground activation retry count", "前面表示リトライ回数"));
        // 0 to 10 retries when bringing the game window to the front.
        ImGui.SliderInt("##areaSearchForegroundRetryCount", ref _areaSearchForegroundRetryCount, 0, 10);
        ImGui.TextDisabled(T("Default: 3", "既定値: 3"));

        ImGui.Text(T("Foreground activation retry interval (seconds)", "前面表示リトライ間隔（秒）"));
        ImGui.SliderInt("##areaSearchForegroundRetryDelaySec", ref _areaSearchForegroundRetryDelaySeconds, 0, 30);
        ImGui.TextDisabled(T("Default: 3", "既定値: 3"));

        ImGui.Text(T("Delay before /sea command (seconds)", "サーチコマンド実行までのディレイ（秒）"));
        ImGui.SliderInt("##areaSearchPreCommandDelaySec", ref _areaSearchPreCommandDelaySeconds, 0, 30);
        ImGui.TextDisabled(T("Default: 3", "既定値: 3"));

        ImGui.Text(T("/sea retry count", "/sea リトライ回数"));
        // 0 to 10 search retries; the hint below notes they come after the first attempt.
        ImGui.SliderInt("##areaSearchRetryCount", ref _areaSearchRetryCount, 0, 10);
        ImGui.TextDisabled(T("Default: 2 (initial try + retries)", "既定値: 2（初回実行に加えてリトライ）"));
        ImGui.Text(T("Delay from /sea command to screenshot (seconds)", "サーチコマンド実行からスクリーンショットまでのディレイ（秒）"));
        // The lower bound is 1 second, unlike the other delays, which allow 0.
        ImGui.SliderInt("##areaSearchPostCommandScreenshotDelaySec", ref _areaSearchPostCommandScreenshotDelaySeconds, 1, 60);
        ImGui.TextDisabled(T("Default: 5", "既定値: 5"));

        ImGui.Text(T("Marker definitions (territoryId|label|x|y)", "マーカー定義 (territoryId|label|x|y)"));
        ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X);
        // Marker text is stored untrimmed on save but compared trimmed in the signature.
        ImGui.InputTextMultiline("##smobMarkers", ref _smobMarkerDefinitions, 8192, new System.Numerics.Vector2(0, 120));

        ImGui.Text(T("A/B duplicate notification guard threshold (map coordinate)", "A/B重複通知ガード閾値（マップ座標）"));
        // One decimal place shown; 0 disables the guard, as the hint states.
        ImGui.SliderFloat("##abDupGuardThreshold", ref _abMobDuplicateCoordinateThreshold, 0f, 5f, "%.1f");
        ImGui.TextDisabled(T("0 disables this guard. Default: 1.0", "0でガード無効。既定値: 1.0"));

        ImGui.Text(T("Lost delay minutes (S/A/B)", "ロスト判定ディレイ（分） S/A/B"));
        // Each lost delay runs from 0 to 1440 minutes, which is 24 hours; 0 turns off the
        // time-based lost check.
        ImGui.SliderInt("##smobLostDelayMinutes", ref _smobLostDelayMinutes, 0, 1440);
        ImGui.SliderInt("##amobLostDelayMinutes", ref _amobLostDelayMinutes, 0, 1440);
        ImGui.SliderInt("##bmobLostDelayMinutes", ref _bmobLostDelayMinutes, 0, 1440);
        ImGui.TextDisabled(T("Default: S=0, A=1440, B=0. 0 disables time-based lost.", "既定値: S=0, A=1440, B=0。0で時間経過によるロスト判定無効。"));
        ImGui.Text(T("Map marker label font size", "マップマーカー名フォントサイズ"));
        ImGui.SliderFloat("##smobMapLabelFontSize", ref _smobMapLabelFontSize, 10f, 48f, "%.0f");
        ImGui.TextDisabled(T("Default: 30", "既定値: 30"));
        // Saves first so the S-mob test uses the values currently on screen.
        DrawInTabNotificationTestAction(_onSmobNotificationTest);
    }

    /// <summary>
    /// Draws the tracking webhook, target list and timing sliders. The tracking radius has no
    /// widget here and passes through unchanged.
    /// </summary>
    private void DrawCharacterTrackingTab()
    {
        ImGui.Checkbox(T("Enable character tracking", "キャラクター追跡を有効化"), ref _enableCharacterTracking);
        ImGui.Text(T("Character tracking Discord Webhook URL", "キャラクター追跡 Discord Webhook URL"));
        ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X);
        ImGui.InputText("##characterWebhook", ref _characterTrackingWebhookUrl, 2048);
        ImGui.Text(T("Tracked characters (one per line, 'Firstname Lastname' or '@World')", "追跡対象キャラクター（1行1件、'Firstname Lastname' または 'Firstname Lastname@World'）"));
        ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X);
        // One target per line. The text is saved as typed, and the signature compares it trimmed.
        ImGui.InputTextMultiline("##trackedCharacters", ref _trackedCharacters, 8192, new System.Numerics.Vector2(0, 120));
        ImGui.TextDisabled(T("Detection starts when a tracked character appears in the local object table.", "追跡対象がローカルObjectTableに出現した時点で検知します。"));
        ImGui.Text(T("Lost timeout seconds", "ロスト判定秒数"));
        ImGui.SliderInt("##trackingLostSec", ref _trackingLostSeconds, 3, 120);
        ImGui.Text(T("Sample interval milliseconds", "サンプル間隔（ミリ秒）"));
        // Sampling runs from 100 ms up to 30 seconds.
        ImGui.SliderInt("##trackingSampleMs", ref _trackingSampleMilliseconds, 100, 30000);
        ImGui.Text(T("Position delta threshold", "位置変化しきい値"));
        // Three decimals with a range of 0.001 to 2; the lower bound keeps the threshold above
        // zero.
        ImGui.SliderFloat("##trackingDeltaThreshold", ref _trackingPositionDeltaThreshold, 0.001f, 2f, "%.3f");
        ImGui.Text(T("In-range notify interval minutes", "範囲内再通知間隔（分）"));
        // The in-range reminder interval runs from 1 to 240 minutes.
        ImGui.SliderInt("##trackingInRangeNotifyMinutes", ref _trackingInRangeNotifyMinutes, 1, 240);
        DrawInTabNotificationTestAction(_onCharacterTrackingNotificationTest);
    }

    /// <summary>
    /// Draws the chat relay webhook, the channels to relay and the area filters.
    /// </summary>
    private void DrawChatRelayTab()
    {
        ImGui.Text(T("Nearby public chat relay to Discord", "近距離の公開チャットをDiscordへ転送"));
        ImGui.Text(T("Discord Webhook URL", "Discord Webhook URL"));
        ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X);
        ImGui.InputText("##chatRelayWebhook", ref _chatRelayWebhookUrl, 2048);
        ImGui.Spacing();
        ImGui.Text(T("Transfer chat types", "転送するチャット種別"));
        ImGui.Checkbox(T("Emote", "エモート"), ref _chatRelayEmote);
        ImGui.Checkbox(T("Say", "Say"), ref _chatRelaySay);
        ImGui.Checkbox(T("Yell", "Yell"), ref _chatRelayYell);
        ImGui.Checkbox(T("Shout", "Shout"), ref _chatRelayShout);
        ImGui.Checkbox(T("Beginner / Novice Network", "ビギナー / ノービスネットワーク"), ref _chatRelayBeginner);
        ImGui.Spacing();
        // The S-mob area filter applies before the area list, as the hint text below explains.
        ImGui.Checkbox(T("Only relay chat in S-mob areas", "Sモブが存在するエリアのみ転送"), ref _chatRelaySmobAreaFilterEnabled);
        ImGui.TextDisabled(T("When enabled, non-S-mob territories are ignored before the area list below is checked.", "ONの場合、下のエリアリスト判定の前にSモブ非対象エリアを除外します。"));
        ImGui.Text(T("Additional transfer areas (one per line, empty means only the automatic filter applies)", "追加の転送対象エリア（1行1件、空欄なら自動フィルター条件のみ）"));
        ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X);
        // The area list is trimmed as a whole on save, so leading and trailing blank lines are
        // removed.
        ImGui.InputTextMultiline("##chatRelayAreaList", ref _chatRelayAreaList, 8192, new System.Numerics.Vector2(0, 96));
        DrawInTabNotificationTestAction(_onChatRelayNotificationTest);
    }

    /// <summary>
    /// Draws the FATE webhook, a filterable table of selection and map-notify checkboxes, custom
    /// entries and the label size.
    /// </summary>
    private void DrawFateTab()
    {
        ImGui.Text(T("FATE monitoring / reporting", "FATE監視 / 通知"));
        ImGui.Checkbox(T("Enable FATE monitoring", "FATE監視を有効化"), ref _enableFateMonitoring);
        ImGui.Text(T("FATE Discord Webhook URL", "FATE Discord Webhook URL"));
        ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X);
        ImGui.InputText("##fateWebhook", ref _fateWebhookUrl, 2048);
        ImGui.Text(T("Watched FATEs", "監視対象FATE"));
        ImGui.TextDisabled(T("Filter by word and select from list.", "単語で絞り込み、一覧から選択"));
        ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X);
        ImGui.InputText("##fateFilter", ref _fateFilter, 256);
        // Replaces the current selection, map notify and custom text with the defaults.
        if (ImGui.Button(T("Apply Configured Defaults", "設定済みデフォルトを適用")))
            ApplyConfiguredDefaultFates();
        ImGui.SameLine();
        // Selects every catalog FATE and turns map notify on for all of them.
        if (ImGui.Button(T("Select All + Map On", "全選択 + Map On")))
            ApplyDebugSelectAllFates();
        ImGui.SameLine();
        // Clears both sets together so no map-notify id is left without a selection; the custom
        // text is kept.
        if (ImGui.Button(T("Clear Selection", "選択解除")))
        {
            _selectedFateIds.Clear();
            _fateMapNotifyIds.Clear();
        }
        ImGui.SameLine();
        ImGui.TextDisabled(T("Selected", "選択中") + $": {_selectedFateIds.Count}");
        if (DefaultWatchedFateIds.Count == 0)
            ImGui.TextDisabled(T("No default FATE IDs are configured yet.", "既定のFATE IDはまだ設定されていません。"));

        // The child window gives the table a fixed 320 px scroll area.
        if (ImGui.BeginChild("##fateList", new System.Numerics.Vector2(0, 320), true))
        {
            // Case-insensitive substring match. A blank filter shows every entry.
            var filter = _fateFilter.Trim();
            // Selected FATEs sort first, then by name. The order is rebuilt every frame, so a row
            // moves right after it is toggled; "Beta" ticked and "Alpha" unticked list Beta first.
            var filtered = _fateEntries
                .Where(fate => string.IsNullOrWhiteSpace(filter) || fate.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderByDescending(fate => _selectedFateIds.Contains(fate.Id))
                .ThenBy(fate => fate.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // Three columns: selection, map notify and name. The ScrollY flag keeps the header
            // fixed while scrolling.
            if (ImGui.BeginTable("##fateUnifiedGrid", 3, ImGuiTableFlags.BordersInnerV | ImGuiTableFlags.RowBg | ImGuiTableFlags.ScrollY))
            {
                ImGui.TableSetupColumn(T("Selected", "選択中"), ImGuiTableColumnFlags.WidthStretch, 72);
                ImGui.TableSetupColumn(T("Map Notify", "Map Notify"), ImGuiTableColumnFlags.WidthStretch, 90);
                ImGui.TableSetupColumn(T("FATE Name", "FATE名"), ImGuiTableColumnFlags.DefaultSort);
                ImGui.TableHeadersRow();

                foreach (var fate in filtered)
                {
                    ImGui.TableNextRow();

                    ImGui.TableSetColumnIndex(0);
                    var isSelected = _selectedFateIds.Contains(fate.Id);
                    // Labels are hidden (##) and suffixed with the FATE id so every row's checkbox
                    // has its own ImGui id.
                    if (ImGui.Checkbox($"##fateSelected_{fate.Id}", ref isSelected))
                    {
                        if (isSelected)
                        {
                            _selectedFateIds.Add(fate.Id);
                        }
                        else
                        {
                            // Unticking a FATE also removes its map notify, keeping the subset
                            // rule without waiting for save.
                            _selectedFateIds.Remove(fate.Id);
                            _fateMapNotifyIds.Remove(fate.Id);
                        }
                    }

                    ImGui.TableSetColumnIndex(1);
                    var mapNotify = _fateMapNotifyIds.Contains(fate.Id);
                    // Uses isSelected after this frame's toggle, so map notify is disabled as soon
                    // as a row is unticked; BeginDisabled and EndDisabled test the same value and
                    // stay paired.
                    if (!isSelected)
                        ImGui.BeginDisabled();
                    if (ImGui.Checkbox($"##fateMapNotify_{fate.Id}", ref mapNotify))
                    {
                        if (mapNotify)
                            _fateMapNotifyIds.Add(fate.Id);
                        else
                            _fateMapNotifyIds.Remove(fate.Id);
                    }
                    if (!isSelected)
                        ImGui.EndDisabled();

                    ImGui.TableSetColumnIndex(2);
                    ImGui.TextUnformatted(fate.Name);
                }

                ImGui.EndTable();
            }
        }

        // Called whether or not BeginChild returned true, as ImGui requires for child windows.
        ImGui.EndChild();

        ImGui.Text(T("Custom watch entries (optional, one per line: FateId or Fate Name)", "カスタム監視エントリ（任意、1行ごとに FateId または Fate名）"));
        ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X);
        // Names or ids not covered by the table go here. On save, lines are trimmed and merged
        // after the selected ids.
        ImGui.InputTextMultiline("##watchedFatesCustom", ref _customWatchedFates, 16384, new System.Numerics.Vector2(0, 96));
        // The progress steps are fixed text and have no setting.
        ImGui.TextDisabled(T("Progress notifications: 1%, 5%, 25%, 50%, 90%, 100%", "進捗通知: 1%, 5%, 25%, 50%, 90%, 100%"));
        ImGui.Text(T("FATE map marker label font size", "FATEマップマーカー名フォントサイズ"));
        ImGui.SliderFloat("##fateMapLabelFontSize", ref _fateMapLabelFontSize, 10f, 48f, "%.0f");
        ImGui.TextDisabled(T("Default: 20", "既定値: 20"));
        DrawInTabNotificationTestAction(_onFateNotificationTest);
    }

    /// <summary>
    /// Draws editable Name / World / Webhook rows plus the radius and lost-timeout sliders.
    /// </summary>
    private void DrawUserWatchTab()
    {
        ImGui.Text(T("User-based monitor (separate from character tracking)", "ユーザー単位監視（キャラクター追跡とは別）"));
        ImGui.Checkbox(T("Enable user watch", "ユーザー監視を有効化"), ref _enableUserWatch);

        ImGui.Text(T("User watch entries", "ユーザー監視エントリ"));
        ImGui.TextDisabled(T("Name / World / Webhook URL", "名前 / ワールド / Webhook URL"));

        if (ImGui.Button(T("+ Add Entry", "+ エントリ追加")))
        {
            // An empty row immediately changes the signature and so shows as unsaved, although
            // blank rows are dropped when saved.
            _userWatchRows.Add(new UserWatchRowInput());
        }

        if (ImGui.BeginChild("##userWatchRows", new System.Numerics.Vector2(0, 220), true))
        {
            for (var i = 0; i < _userWatchRows.Count; i++)
            {
                var row = _userWatchRows[i];
                // Every row uses the same visible labels, so the index pushed here keeps widget
                // ids unique.
                ImGui.PushID(i);

                ImGui.SetNextItemWidth(180);
                // Works because UserWatchRowInput exposes fields, which can be passed by ref;
                // properties could not.
                ImGui.InputText(T("Name", "名前"), ref row.Name, 128);

                ImGui.SameLine();
                ImGui.SetNextItemWidth(120);
                ImGui.InputText(T("World", "ワールド"), ref row.World, 64);

                ImGui.SameLine();
                // The URL box takes the space left over, leaving room for the remove button, but
                // never shrinks below 200 px.
                ImGui.SetNextItemWidth(MathF.Max(200, ImGui.GetContentRegionAvail().X - 70));
                ImGui.InputText(T("Webhook URL", "Webhook URL"), ref row.WebhookUrl, 2048);

                ImGui.SameLine();
                if (ImGui.Button(T("-", "-")))
                {
                    // Removing shifts the later rows' indices, so the loop stops after popping the
                    // id to keep the ImGui id stack balanced; the remaining rows are drawn next
                    // frame.
                    _userWatchRows.RemoveAt(i);
                    ImGui.PopID();
                    break;
                }

                ImGui.PopID();
            }
        }
        ImGui.EndChild();

        ImGui.Text(T("Detection radius", "検知半径"));
        // The detection radius runs from 10 to 500; the lost timeout below runs from 3 to 120
        // seconds.
        ImGui.SliderFloat("##userWatchRadius", ref _userWatchRadius, 10f, 500f);
        ImGui.Text(T("Lost timeout seconds", "ロスト判定秒数"));
        ImGui.SliderInt("##userWatchLostSec", ref _userWatchLostSeconds, 3, 120);
        DrawInTabNotificationTestAction(_onUserWatchNotificationTest);
    }

    /// <summary>
    /// Draws the trigger webhook, home-world option, whitelist text and per-rule exclusion
    /// checkboxes.
    /// </summary>
    private void DrawTriggerTab()
    {
        ImGui.Text(T("S-mob trigger detection", "Sモブトリガー検知"));
        ImGui.Checkbox(T("Enable S-mob trigger detection", "Sモブトリガー検知を有効化"), ref _enableSmobTriggerDetection);
        ImGui.Text(T("Trigger Discord Webhook URL", "トリガー検知 Discord Webhook URL"));
        ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X);
        ImGui.InputText("##smobTriggerWebhook", ref _smobTriggerWebhookUrl, 2048);
        ImGui.Checkbox(T("Only notify on home world", "ホームワールド滞在時のみ通知"), ref _smobTriggerHomeWorldOnly);
        ImGui.Text(T("Whitelist characters (one per line, 'Firstname Lastname' or 'Firstname Lastname@World')", "通知不要キャラ（1行1件、'Firstname Lastname' または 'Firstname Lastname@World'）"));
        ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X);
        ImGui.InputTextMultiline("##smobTriggerWhitelist", ref _smobTriggerWhitelistCharacters, 8192, new System.Numerics.Vector2(0, 140));
        ImGui.Separator();
        ImGui.Text(T("Excluded trigger rules", "除外するトリガールール"));
        // Clears the excluded set, so every rule is included.
        if (ImGui.Button(T("All Included", "すべて対象"))) _disabledSmobTriggerRuleIds.Clear();
        ImGui.SameLine();
        // Replaces the set with every catalog id using ordinal comparison.
        if (ImGui.Button(T("All Excluded", "すべて除外"))) _disabledSmobTriggerRuleIds = new HashSet<string>(SmobTriggerRuleCatalog.AllRuleIds, StringComparer.Ordinal);
        if (ImGui.BeginChild("##smobTriggerRules", new System.Numerics.Vector2(0, 240), true))
        {
            foreach (var rule in SmobTriggerRuleCatalog.Rules)
            {
                // A ticked box means the rule is excluded, the inverse of an enable switch.
                var excluded = _disabledSmobTriggerRuleIds.Contains(rule.Id);
                // Rule labels follow the language field directly rather than going through T,
                // because the catalog supplies both texts.
                if (ImGui.Checkbox(_notificationLanguage == ObserverConfiguration.NotificationLanguageType.JP ? rule.JapaneseLabel : rule.EnglishLabel, ref excluded))
                {
                    if (excluded) _disabledSmobTriggerRuleIds.Add(rule.Id);
                    else _disabledSmobTriggerRuleIds.Remove(rule.Id);
                }
            }
        }
        ImGui.EndChild();
        ImGui.TextDisabled(T("Current rules include HP1/death, specific minions, porter status, Fisher / Botanist / Culinarian / Blue Mage heuristics, InDuty transitions for leve zones, and food-log based detection in Central Thanalan.", "現在の対象ルール: HP1 / 死亡、特定ミニオン、ポーター状態、漁師 / 採掘師 / 園芸師 / 調理師 / 青魔導士の候補判定、リーヴ対象エリアでの「コンテンツ中」遷移、中央ザナラーンでの食事ログ検知。"));
        ImGui.TextDisabled(T("Still excluded: confirmed direct leve-init action IDs, exact gear-match checks, and other actions that cannot yet be attributed reliably from current plugin data. Enable debug log to collect leve/food probe lines.", "引き続き除外: 確定したリーヴ開始 action ID の直接検知、装備完全一致の判定など、現在のプラグイン情報だけでは高信頼に行為者特定できないもの。リーヴ / 食事の調査ログ収集には debug log を有効化してください。"));
    }

    /// <summary>
    /// Draws the Party Finder monitor toggle and its webhook.
    /// </summary>
    private void DrawPartyFinderTab()
    {
        ImGui.Text(T("Party Finder hunt listing monitor", "PT募集モブハント監視"));
        ImGui.Checkbox(T("Enable Party Finder hunt monitor", "PT募集モブハント監視を有効化"), ref _enablePartyFinderHuntMonitor);
        ImGui.Text(T("Party Finder Discord Webhook URL", "PT募集 Discord Webhook URL"));
        ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X);
        ImGui.InputText("##partyFinderHuntWebhook", ref _partyFinderHuntWebhookUrl, 2048);
        ImGui.TextDisabled(T("Receives Party Finder listings via event, filters The Hunt category, checks sheet presence for the same world and area, and notifies only when no watcher is present there.", "Party Finder をイベント駆動で受信し、モブハントカテゴリのみを対象に、同一ワールド・同一エリアのシート滞在情報を確認して、監視キャラ不在時のみ通知します。"));
        // The monitor depends on the first template's query_presence. That query counts rows whose
        // status is "online" and whose trimmed world and territory names equal the query's
        // exactly. It runs the stale sweep first, and a missing sheet or one with only a header
        // gives onlineCount 0.
        ImGui.TextDisabled(T("Requires the Apps Script endpoint above to be updated with the latest template because this feature reads presence rows from the sheet.", "この機能はシートの滞在情報を読み取るため、上記 Apps Script を最新テンプレートへ更新しておく必要があります。"));
    }

    /// <summary>
    /// Picks a UI string by the language field now being edited, not the saved configuration, so
    /// the whole window switches language as soon as the combo changes.
    /// </summary>
    private string T(string en, string jp)
    {
        return _notificationLanguage == ObserverConfiguration.NotificationLanguageType.JP ? jp : en;
    }
    /// <summary>
    /// Copies every edited field into the configuration. URLs and most single-line text are
    /// trimmed, and sets are written as sorted CSV. It must run before _onSave, which the Save and
    /// test buttons guarantee.
    /// </summary>
    private void ApplyInputToConfiguration()
    {
        _configuration.Enabled = _enabled;
        _configuration.EnableDebugLog = _debugLog;
        _configuration.DebugWebhookUrl = _debugWebhookUrl.Trim();
        _configuration.SharedImageUploadWebhookUrl = _sharedImageUploadWebhookUrl.Trim();
        _configuration.EnableHighlightNotifications = _enableHighlightNotifications;
        _configuration.HighlightWebhookUrl = _highlightWebhookUrl.Trim();
        _configuration.DisconnectAlertWebhookUrl = _disconnectAlertWebhookUrl.Trim();
        _configuration.RelogAfterDisconnect = _relogAfterDisconnect;
        _configuration.SkipDataCenterSelectionOnRelogin = _skipDataCenterSelectionOnRelogin;
        _configuration.NotifyOnLoginOrAreaChange = _notifyOnLoginOrAreaChange;
        // Ascending id order, so the same set always produces the same CSV.
        _configuration.DisconnectAlertForcedTerritoryIdsCsv = string.Join(
            ",",
            _disconnectAlertForcedTerritoryIds
                .Where(id => id != 0 && !SmobAreaCatalog.IsSmobTerritoryId(id))
                .OrderBy(id => id));
        _configuration.SpreadsheetIdOrUrl = _spreadsheetInput.Trim();
        // These two are set to fixed values on every save and have no widget in this window.
        _configuration.EnableAccessPasswordGuard = true;
        _configuration.AccessPassword = string.Empty;
        // A blank sheet name falls back to "Presence", the same default the presence script uses
        // when sheetName is missing.
        _configuration.SpreadsheetSheetName = string.IsNullOrWhiteSpace(_sheetName) ? "Presence" : _sheetName.Trim();
        _configuration.WebAppEndpointUrl = _webAppUrl.Trim();
        _configuration.WebAppPermissionEndpointUrl = _webAppPermissionUrl.Trim();
        _configuration.HeartbeatMinutes = _heartbeatMinutes;
        _configuration.EnableSonarFallback = _enableSonarFallback;
        _configuration.SonarFallbackDelaySeconds = _sonarFallbackDelaySeconds;
        _configuration.EnableSmobAlert = _enableSmobAlert;
        _configuration.SmobWebhookUrl = _smobWebhookUrl.Trim();
        _configuration.EnableAmobAlert = _enableAmobAlert;
        _configuration.AmobWebhookUrl = _amobWebhookUrl.Trim();
        _configuration.EnableBmobAlert = _enableBmobAlert;
        _configuration.BmobWebhookUrl = _bmobWebhookUrl.Trim();
        _configuration.SmobWorldFilterMode = _smobWorldFilterMode;
        // Case-insensitive ordering, so the CSV is stable whatever order worlds were clicked in.
        _configuration.SmobSpecificWorldNamesCsv = string.Join(",", _smobSpecificWorldNames.OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
        // Keep legacy single-world field for backward compatibility.
        _configuration.SmobSpecificWorldName = _smobSpecificWorldNames.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).FirstOrDefault() ?? string.Empty;
        _configuration.AreaSearchLanguageMode = _areaSearchLanguageMode;
        _configuration.AreaSearchPreCommandDelaySeconds = _areaSearchPreCommandDelaySeconds;
        _configuration.AreaSearchForegroundRetryCount = _areaSearchForegroundRetryCount;
        _configuration.AreaSearchForegroundRetryDelaySeconds = _areaSearchForegroundRetryDelaySeconds;
        _configuration.AreaSearchRetryCount = _areaSearchRetryCount;
        _configuration.AreaSearchPostCommandScreenshotDelaySeconds = _areaSearchPostCommandScreenshotDelaySeconds;
        _configuration.NotificationLanguage = _notificationLanguage;
        _configuration.AbMobDuplicateCoordinateThreshold = _abMobDuplicateCoordinateThreshold;
        _configuration.SmobLostDelayMinutes = _smobLostDelayMinutes;
        _configuration.AmobLostDelayMinutes = _amobLostDelayMinutes;
        _configuration.BmobLostDelayMinutes = _bmobLostDelayMinutes;
        _configuration.SmobMapLabelFontSize = _smobMapLabelFontSize;
        _configuration.FateMapLabelFontSize = _fateMapLabelFontSize;
        // Markers, tracked characters and the whitelist are stored untrimmed, keeping the user's
        // line layout.
        _configuration.SmobMarkerDefinitions = _smobMarkerDefinitions;
        _configuration.EnableCharacterTracking = _enableCharacterTracking;
        _configuration.CharacterTrackingWebhookUrl = _characterTrackingWebhookUrl.Trim();
        _configuration.TrackedCharacters = _trackedCharacters;
        _configuration.TrackingRadius = _trackingRadius;
        _configuration.TrackingLostSeconds = _trackingLostSeconds;
        _configuration.TrackingSampleMilliseconds = _trackingSampleMilliseconds;
        _configuration.TrackingPositionDeltaThreshold = _trackingPositionDeltaThreshold;
        _configuration.TrackingInRangeNotifyMinutes = _trackingInRangeNotifyMinutes;
        _configuration.ChatRelayWebhookUrl = _chatRelayWebhookUrl.Trim();
        _configuration.ChatRelaySay = _chatRelaySay;
        _configuration.ChatRelayYell = _chatRelayYell;
        _configuration.ChatRelayShout = _chatRelayShout;
        _configuration.ChatRelayEmote = _chatRelayEmote;
        _configuration.ChatRelayBeginner = _chatRelayBeginner;
        _configuration.ChatRelaySmobAreaFilterEnabled = _chatRelaySmobAreaFilterEnabled;
        _configuration.ChatRelayAreaList = _chatRelayAreaList.Trim();
        _configuration.EnableFateMonitoring = _enableFateMonitoring;
        _configuration.FateWebhookUrl = _fateWebhookUrl.Trim();
        // The field is refreshed too, so it matches what was written.
        _watchedFates = BuildWatchedFatesFromSelection();
        _configuration.WatchedFates = _watchedFates;
        // Enforces map notify as a subset of the selection before the CSV is written.
        _fateMapNotifyIds.IntersectWith(_selectedFateIds);
        _configuration.FateMapNotifyIdsCsv = string.Join(",", _fateMapNotifyIds.OrderBy(x => x));
        _configuration.EnableUserWatch = _enableUserWatch;
        // Rows missing a name or URL disappear here, but _userWatchRows keeps them, so they stay
        // visible until removed.
        _userWatchEntries = BuildUserWatchEntriesFromRows();
        _configuration.UserWatchEntries = _userWatchEntries;
        _configuration.UserWatchRadius = _userWatchRadius;
        _configuration.UserWatchLostSeconds = _userWatchLostSeconds;
        _configuration.EnableSmobTriggerDetection = _enableSmobTriggerDetection;
        _configuration.SmobTriggerWebhookUrl = _smobTriggerWebhookUrl.Trim();
        _configuration.SmobTriggerWhitelistCharacters = _smobTriggerWhitelistCharacters;
        _configuration.SmobTriggerHomeWorldOnly = _smobTriggerHomeWorldOnly;
        // Walks the catalog in its own order and keeps only excluded ids, so unknown ids are
        // dropped and the CSV order is stable.
        _configuration.SmobTriggerDisabledRuleIdsCsv = string.Join(",", SmobTriggerRuleCatalog.Rules.Where(x => _disabledSmobTriggerRuleIds.Contains(x.Id)).Select(x => x.Id));
        // The enabled-rule list is always emptied, so only the disabled list is written.
        _configuration.SmobTriggerEnabledRuleIdsCsv = string.Empty;
        _configuration.EnablePartyFinderHuntMonitor = _enablePartyFinderHuntMonitor;
        _configuration.PartyFinderHuntWebhookUrl = _partyFinderHuntWebhookUrl.Trim();
        // Runs after every assignment so it sees the complete new state.
        _configuration.Clamp();
    }

    /// <summary>
    /// Reads the multi-world CSV, falling back to the single-world field, into a case-insensitive
    /// set. For example, "Alpha, ,Beta" gives {Alpha, Beta}, and an empty CSV with a single world
    /// "Gamma" gives {Gamma}.
    /// </summary>
    private static HashSet<string> ParseSelectedWorldNames(ObserverConfiguration configuration)
    {
        var source = configuration.SmobSpecificWorldNamesCsv;
        if (string.IsNullOrWhiteSpace(source) && !string.IsNullOrWhiteSpace(configuration.SmobSpecificWorldName))
            source = configuration.SmobSpecificWorldName;
        if (string.IsNullOrWhiteSpace(source))
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        return source
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Parses a territory CSV, skipping non-numeric, zero and S-mob ids; duplicates collapse. For
    /// example, "abc,0,,7,7" gives {7} when 7 is not an S-mob territory.
    /// </summary>
    private static HashSet<uint> ParseTerritoryIds(string csv)
    {
        var result = new HashSet<uint>();
        if (string.IsNullOrWhiteSpace(csv))
            return result;

        foreach (var token in csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (uint.TryParse(token, out var id) && id != 0 && !SmobAreaCatalog.IsSmobTerritoryId(id))
                result.Add(id);
        }

        return result;
    }

    /// <summary>
    /// Splits the stored watch text into ticked ids and leftover name entries. Defaults are applied
    /// only when both come out empty, so a configuration with only custom names keeps its selection
    /// empty.
    /// </summary>
    private void InitializeFateSelectionState(string raw)
    {
        _selectedFateIds = new HashSet<uint>();
        var custom = new List<string>();
        foreach (var entry in FateWatchParser.Parse(raw))
        {
            if (entry.FateId.HasValue)
            {
                _selectedFateIds.Add(entry.FateId.Value);
                continue;
            }

            if (!string.IsNullOrWhiteSpace(entry.Name))
                custom.Add(entry.Name.Trim());
        }

        // Names are rejoined one per line to fill the custom entry box.
        _customWatchedFates = string.Join(Environment.NewLine, custom);

        // clearExisting is false so nothing parsed above is discarded; here it only fills an empty
        // state.
        if (DefaultWatchedFateIds.Count > 0 && _selectedFateIds.Count == 0 && string.IsNullOrWhiteSpace(_customWatchedFates))
            ApplyConfiguredDefaultFates(clearExisting: false);
    }

    /// <summary>
    /// Adds the default FATE ids and the selected default map ids. By default it first clears the
    /// selection, map notify and custom text; the constructor passes false.
    /// </summary>
    private void ApplyConfiguredDefaultFates(bool clearExisting = true)
    {
        if (clearExisting)
        {
            _selectedFateIds.Clear();
            _fateMapNotifyIds.Clear();
            _customWatchedFates = string.Empty;
        }

        foreach (var id in DefaultWatchedFateIds)
            _selectedFateIds.Add(id);
        // Only ids that are selected after the step above get map notify.
        foreach (var id in DefaultMapNotifyFateIds)
        {
            if (_selectedFateIds.Contains(id))
                _fateMapNotifyIds.Add(id);
        }
    }

    /// <summary>
    /// Selects every known catalog FATE with map notify on. Custom text is left untouched.
    /// </summary>
    private void ApplyDebugSelectAllFates()
    {
        _selectedFateIds.Clear();
        _fateMapNotifyIds.Clear();

        foreach (var fate in _fateEntries)
        {
            _selectedFateIds.Add(fate.Id);
            _fateMapNotifyIds.Add(fate.Id);
        }
    }

    /// <summary>
    /// Serializes the selection: sorted ids first, then custom lines trimmed, with blank lines
    /// removed and case-insensitive duplicates dropped. For example, {205,196} with custom text
    /// "Foo\n 196 " gives "196", "205", "Foo", because the second "196" repeats an id.
    /// </summary>
    private string BuildWatchedFatesFromSelection()
    {
        var rows = new List<string>();
        rows.AddRange(_selectedFateIds.OrderBy(x => x).Select(x => x.ToString()));
        if (!string.IsNullOrWhiteSpace(_customWatchedFates))
        {
            rows.AddRange(_customWatchedFates
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(x => !string.IsNullOrWhiteSpace(x)));
        }

        return string.Join(Environment.NewLine, rows.Distinct(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Parses lines of the form target|webhook, splitting at the first '|'. The target splits at
    /// its last '@' into name and world. For example, "First Last@World|hook" becomes name "First
    /// Last", world "World". An '@' at position 0 leaves the whole target as the name, and lines
    /// without '|' or with an empty part are skipped.
    /// </summary>
    private void InitializeUserWatchRows(string raw)
    {
        _userWatchRows.Clear();
        if (string.IsNullOrWhiteSpace(raw))
            return;

        foreach (var line in raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = line.Split('|', 2, StringSplitOptions.TrimEntries);
            if (parts.Length != 2)
                continue;

            var target = parts[0].Trim();
            var webhookUrl = parts[1].Trim();
            if (string.IsNullOrWhiteSpace(target) || string.IsNullOrWhiteSpace(webhookUrl))
                continue;

            var lastAt = target.LastIndexOf('@');
            var name = lastAt > 0 ? target[..lastAt].Trim() : target;
            var world = lastAt > 0 ? target[(lastAt + 1)..].Trim() : string.Empty;
            if (string.IsNullOrWhiteSpace(name))
                continue;

            _userWatchRows.Add(new UserWatchRowInput
            {
                Name = name,
                World = world,
                WebhookUrl = webhookUrl
            });
        }
    }

    /// <summary>
    /// The inverse of InitializeUserWatchRows. Each row becomes name or name@world, then |webhook.
    /// Rows lacking a name or URL are skipped, and duplicate lines are removed case-insensitively.
    /// </summary>
    private string BuildUserWatchEntriesFromRows()
    {
        var rows = new List<string>();
        foreach (var row in _userWatchRows)
        {
            var name = row.Name.Trim();
            var world = row.World.Trim();
            var webhookUrl = row.WebhookUrl.Trim();
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(webhookUrl))
                continue;

            var target = string.IsNullOrWhiteSpace(world) ? name : $"{name}@{world}";
            rows.Add($"{target}|{webhookUrl}");
        }

        return string.Join(Environment.NewLine, rows.Distinct(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Joins every editable field into one string for change detection. Sets are sorted, floats use
    /// round-trip "R" format with the invariant culture, and text is trimmed, so click order,
    /// locale and trailing whitespace do not cause false changes. A field added to
    /// ApplyInputToConfiguration must also be added here, or its edits will never show as unsaved.
    /// </summary>
    private string BuildUiStateSignature()
    {
        return string.Join("\n", [
            _enabled.ToString(),
            _debugLog.ToString(),
            _debugWebhookUrl.Trim(),
            _sharedImageUploadWebhookUrl.Trim(),
            _enableHighlightNotifications.ToString(),
            _highlightWebhookUrl.Trim(),
            _disconnectAlertWebhookUrl.Trim(),
            string.Join(",", _disconnectAlertForcedTerritoryIds.Where(id => id != 0 && !SmobAreaCatalog.IsSmobTerritoryId(id)).OrderBy(id => id)),
            _relogAfterDisconnect.ToString(),
            _skipDataCenterSelectionOnRelogin.ToString(),
            _notifyOnLoginOrAreaChange.ToString(),
            _spreadsheetInput.Trim(),
            _sheetName.Trim(),
            _webAppUrl.Trim(),
            _webAppPermissionUrl.Trim(),
            _heartbeatMinutes.ToString(CultureInfo.InvariantCulture),
            _enableSonarFallback.ToString(),
            _sonarFallbackDelaySeconds.ToString(CultureInfo.InvariantCulture),
            _enableSmobAlert.ToString(),
            _smobWebhookUrl.Trim(),
            _enableAmobAlert.ToString(),
            _amobWebhookUrl.Trim(),
            _enableBmobAlert.ToString(),
            _bmobWebhookUrl.Trim(),
            _smobMarkerDefinitions.Trim(),
            ((int)_smobWorldFilterMode).ToString(CultureInfo.InvariantCulture),
            string.Join(",", _smobSpecificWorldNames.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)),
            ((int)_areaSearchLanguageMode).ToString(CultureInfo.InvariantCulture),
            _areaSearchPreCommandDelaySeconds.ToString(CultureInfo.InvariantCulture),
            _areaSearchForegroundRetryCount.ToString(CultureInfo.InvariantCulture),
            _areaSearchForegroundRetryDelaySeconds.ToString(CultureInfo.InvariantCulture),
            _areaSearchRetryCount.ToString(CultureInfo.InvariantCulture),
            _areaSearchPostCommandScreenshotDelaySeconds.ToString(CultureInfo.InvariantCulture),
            ((int)_notificationLanguage).ToString(CultureInfo.InvariantCulture),
            _abMobDuplicateCoordinateThreshold.ToString("R", CultureInfo.InvariantCulture),
            _smobLostDelayMinutes.ToString(CultureInfo.InvariantCulture),
            _amobLostDelayMinutes.ToString(CultureInfo.InvariantCulture),
            _bmobLostDelayMinutes.ToString(CultureInfo.InvariantCulture),
            _smobMapLabelFontSize.ToString("R", CultureInfo.InvariantCulture),
            _fateMapLabelFontSize.ToString("R", CultureInfo.InvariantCulture),
            _enableCharacterTracking.ToString(),
            _characterTrackingWebhookUrl.Trim(),
            _trackedCharacters.Trim(),
            _trackingRadius.ToString("R", CultureInfo.InvariantCulture),
            _trackingLostSeconds.ToString(CultureInfo.InvariantCulture),
            _trackingSampleMilliseconds.ToString(CultureInfo.InvariantCulture),
            _trackingPositionDeltaThreshold.ToString("R", CultureInfo.InvariantCulture),
            _trackingInRangeNotifyMinutes.ToString(CultureInfo.InvariantCulture),
            _chatRelayWebhookUrl.Trim(),
            _chatRelaySay.ToString(),
            _chatRelayYell.ToString(),
            _chatRelayShout.ToString(),
            _chatRelayEmote.ToString(),
            _chatRelayBeginner.ToString(),
            _chatRelaySmobAreaFilterEnabled.ToString(),
            _chatRelayAreaList.Trim(),
            _enableFateMonitoring.ToString(),
            _fateWebhookUrl.Trim(),
            string.Join(",", _selectedFateIds.OrderBy(x => x)),
            string.Join(",", _fateMapNotifyIds.OrderBy(x => x)),
            _customWatchedFates.Trim(),
            _enableUserWatch.ToString(),
            string.Join("\n", _userWatchRows.Select(x => $"{x.Name.Trim()}|{x.World.Trim()}|{x.WebhookUrl.Trim()}")),
            _userWatchRadius.ToString("R", CultureInfo.InvariantCulture),
            _userWatchLostSeconds.ToString(CultureInfo.InvariantCulture),
            _enableSmobTriggerDetection.ToString(),
            _smobTriggerWebhookUrl.Trim(),
            _smobTriggerWhitelistCharacters.Trim(),
            _smobTriggerHomeWorldOnly.ToString(),
            string.Join(",", SmobTriggerRuleCatalog.Rules.Where(x => _disabledSmobTriggerRuleIds.Contains(x.Id)).Select(x => x.Id)),
            _enablePartyFinderHuntMonitor.ToString(),
            _partyFinderHuntWebhookUrl.Trim()
        ]);
    }

    /// <summary>
    /// Parses a map-notify CSV into ids, skipping non-numeric and zero tokens. Unlike
    /// ParseTerritoryIds it has no S-mob filter, and selection filtering is left to the callers.
    /// </summary>
    private static HashSet<uint> ParseFateMapNotifyIds(string csv)
    {
        var result = new HashSet<uint>();
        if (string.IsNullOrWhiteSpace(csv))
            return result;

        foreach (var token in csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (uint.TryParse(token, out var id) && id != 0)
                result.Add(id);
        }

        return result;
    }

    /// <summary>
    /// Records the current signature and time as the saved baseline and clears the pending flag
    /// right away, without waiting for the next Draw.
    /// </summary>
    private void MarkCurrentStateAsSaved()
    {
        _lastSavedUiState = BuildUiStateSignature();
        _lastSavedAtUtc = DateTimeOffset.UtcNow;
        _hasPendingChanges = false;
    }

    /// <summary>
    /// Shows amber text while changes are pending, otherwise the last save time in local time,
    /// followed by the Save button.
    /// </summary>
    private void DrawTopSaveActions()
    {
        if (_hasPendingChanges)
        {
            var warnColor = new System.Numerics.Vector4(1f, 0.78f, 0.28f, 1f);
            ImGui.TextColored(warnColor, T("Status: Unsaved changes", "状態: 未保存あり"));
        }
        else if (_lastSavedAtUtc.HasValue)
        {
            var localSaved = _lastSavedAtUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            ImGui.TextDisabled(T($"Status: Saved ({localSaved})", $"状態: 保存済み ({localSaved})"));
        }
        else
        {
            ImGui.TextDisabled(T("Status: Saved", "状態: 保存済み"));
        }

        // Apply, persist, then re-baseline. Re-baselining before applying would hide edits that
        // were never written.
        if (ImGui.Button(T("Save", "保存")))
        {
            ApplyInputToConfiguration();
            _onSave();
            MarkCurrentStateAsSaved();
        }

        ImGui.Separator();
    }

    /// <summary>
    /// Same save sequence as the Save button, then runs the tab's test so the test reads the
    /// configuration just saved.
    /// </summary>
    private void DrawInTabNotificationTestAction(Action onNotificationTest)
    {
        ImGui.Spacing();
        if (ImGui.Button(T("Save and Run Notification Test", "保存して通知テスト実行")))
        {
            ApplyInputToConfiguration();
            _onSave();
            MarkCurrentStateAsSaved();
            onNotificationTest();
        }
    }

    /// <summary>
    /// Shows the access key form. While a retry time from the last attempt is still in the future,
    /// it counts down and disables the button.
    /// </summary>
    private void DrawUnlockGate()
    {
        ImGui.Spacing();
        ImGui.Text(T("Access required", "アクセスキーが必要です"));
        ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X);
        ImGui.InputText("##accessKeyInput", ref _unlockInput, 256);

        var now = DateTimeOffset.UtcNow;
        // Cooldown is evaluated once and reused, so BeginDisabled and EndDisabled stay paired even
        // when the click changes _unlockNextRetryUtc.
        var isCoolingDown = _unlockNextRetryUtc.HasValue && now < _unlockNextRetryUtc.Value;
        if (isCoolingDown)
        {
            // Rounds up to whole seconds with a minimum of 1; 2.1 s left shows as 3.
            var remaining = Math.Max(1, (int)Math.Ceiling((_unlockNextRetryUtc!.Value - now).TotalSeconds));
            ImGui.TextDisabled(T($"Retry in {remaining}s", $"{remaining}秒後に再試行できます"));
        }
        if (!string.IsNullOrWhiteSpace(_unlockStatus))
            ImGui.TextDisabled(_unlockStatus);

        if (isCoolingDown)
            ImGui.BeginDisabled();
        if (ImGui.Button(T("Unlock", "解除")))
        {
            // Whitespace around the key is trimmed before the check.
            var result = _tryUnlock(_unlockInput.Trim());
            _unlockNextRetryUtc = result.NextRetryUtc;
            // Known message codes map to localized text; any other code shows a generic failure.
            _unlockStatus = result.Message switch
            {
                "unlocked" => T("Unlocked", "解除済み"),
                "cooldown" => T("Please wait before retrying.", "しばらく待ってから再試行してください。"),
                "empty" => T("Key is empty.", "キーが空です。"),
                "invalid" => T("Invalid key.", "キーが不正です。"),
                _ => T("Unlock failed.", "解除に失敗しました。")
            };

            // The typed key is cleared only on success, so a mistyped key can be corrected after a
            // failure.
            if (result.Success)
                _unlockInput = string.Empty;
        }
        if (isCoolingDown)
            ImGui.EndDisabled();
    }

    /// <summary>
    /// Mutable buffer for one user watch row. Its public fields let ImGui.InputText bind by ref,
    /// and they start empty so Trim never sees null.
    /// </summary>
    private sealed class UserWatchRowInput
    {
        public string Name = string.Empty;
        public string World = string.Empty;
        public string WebhookUrl = string.Empty;
    }
}
