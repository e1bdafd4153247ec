/*
 * Reads an exit-backup status report as a bounded byte stream, parses it as a tightly restricted
 * JSON object, and models the phases of shutting down. ReadBoundedAsync drains a stream into
 * memory and charges every chunk to a shared ExitBackupOutputBudget. Parse then decodes strict
 * UTF-8, runs a small JSON reader that allows one level of nested object, and requires an exact
 * key set and a warning flag consistent with the two states. Unknown is the fallback status when
 * nothing can be confirmed. ExitBackupLifecycle is a phase machine whose transitions leave the
 * phase unchanged when called from the wrong phase.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Immutable parsed status; it is built only by Parse or by ExitBackupPolicy.Unknown.
/// </summary>
sealed class ExitBackupStatus {
  public bool Warning { get; private set; }
  public int AccountCount { get; private set; }
  public string LocalState { get; private set; }
  public string CloudState { get; private set; }
  public string LocalMessage { get; private set; }
  public string CloudMessage { get; private set; }
  internal ExitBackupStatus(bool warning, int count, string local, string cloud, string localMessage, string cloudMessage) {
    Warning = warning; AccountCount = count; LocalState = local; CloudState = cloud; LocalMessage = localMessage; CloudMessage = cloudMessage;
  }
  /// <summary>
  /// Joins the local and cloud messages with blank lines and adds a fixed note that checking again
  /// neither creates nor sends a backup.
  /// </summary>
  public string Description { get { return "بکاپ این رایانه: " + LocalMessage + "\r\n\r\nبکاپ آنلاین: " + CloudMessage + "\r\n\r\nاین وضعیت مربوط به آخرین اطلاعات ثبت‌شده است؛ بررسی دوباره، بکاپ تازه ایجاد یا ارسال نمی‌کند."; } }
}
/// <summary>
/// A running byte total that several readers may charge at once, which is why the addition is
/// interlocked.
/// </summary>
sealed class ExitBackupOutputBudget {
  int used;
  /// <summary>
  /// Negative counts are rejected. The total keeps the added amount even when it throws, so once
  /// over 8,192 every later call also throws.
  /// </summary>
  public void Consume(int count) { if (count < 0 || Interlocked.Add(ref used, count) > ExitBackupPolicy.OutputLimit) throw new InvalidDataException("Exit status output exceeded its limit."); }
}
static class ExitBackupPolicy {
  public const int OutputLimit = 8 * 1024;
  public const int ProbeTimeoutMilliseconds = 8000;
  /// <summary>
  /// Warning is true, the count is zero and both states are "unknown", which is the same pairing
  /// Parse demands for unknown states.
  /// </summary>
  public static ExitBackupStatus Unknown() { return new ExitBackupStatus(true, 0, "unknown", "unknown", "وضعیت بکاپ این رایانه مشخص نشد؛ آماده‌بودن بکاپ تأیید نشده است.", "وضعیت بکاپ آنلاین مشخص نشد؛ آماده‌بودن بکاپ تأیید نشده است."); }
  /// <summary>
  /// Reads 1,024-byte chunks until the stream returns 0. The budget is charged before each write,
  /// so an overflowing chunk is never stored: with 7,680 bytes already charged, another full chunk
  /// makes 8,704 and throws.
  /// </summary>
  public static async Task<byte[]> ReadBoundedAsync(Stream stream, ExitBackupOutputBudget budget, CancellationToken token) {
    using (MemoryStream result = new MemoryStream()) {
      byte[] buffer = new byte[1024]; int count;
      while ((count = await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) != 0) { budget.Consume(count); result.Write(buffer, 0, count); }
      return result.ToArray();
    }
  }
  /// <summary>
  /// The UTF8Encoding(false, true) decoder throws on invalid byte sequences, so malformed text
  /// fails here with the decoder's own exception rather than InvalidDataException.
  /// </summary>
  public static ExitBackupStatus Parse(byte[] bytes) {
    if (bytes == null || bytes.Length == 0 || bytes.Length > OutputLimit) throw Invalid();
    Dictionary<string, object> root = new StatusJson(new UTF8Encoding(false, true).GetString(bytes)).Read();
    // The root must hold exactly these six keys and no others.
    Exact(root, "status", "version", "warning", "accountCount", "local", "cloud");
    if (Text(root, "status") != "exit-backup-status" || Integer(root, "version") != 1 || !(root["warning"] is bool)) throw Invalid();
    int count = Integer(root, "accountCount"); if (count < 0 || count > 1024) throw Invalid();
    string localMessage, cloudMessage; string local = State(root, "local", out localMessage), cloud = State(root, "cloud", out cloudMessage);
    // The flag must equal the derived state: local "ready" with cloud "inactive" requires false,
    // while local "ready" with cloud "unknown" requires true.
    bool warning = (bool)root["warning"]; if (warning != (local == "attention" || local == "unknown" || cloud == "attention" || cloud == "unknown")) throw Invalid();
    return new ExitBackupStatus(warning, count, local, cloud, localMessage, cloudMessage);
  }
  /// <summary>
  /// Validates one nested object, which must have exactly "state" and "message", and returns the
  /// state.
  /// </summary>
  static string State(Dictionary<string, object> root, string key, out string message) {
    Dictionary<string, object> value = root[key] as Dictionary<string, object>; Exact(value, "state", "message");
    string state = Text(value, "state"); message = Text(value, "message");
    if (message.Length == 0) throw Invalid();
    if (state != "ready" && state != "attention" && state != "unknown" && state != "inactive" && state != "none") throw Invalid();
    int characters = 0;
    for (int i = 0; i < message.Length; i++) {
      // Rejects control characters, line and paragraph separators, the byte-order mark, and the
      // bidirectional embedding, override and isolate characters.
      char c = message[i]; if (char.IsControl(c) || c == 0x2028 || c == 0x2029 || c == 0xFEFF || (c >= 0x202A && c <= 0x202E) || (c >= 0x2066 && c <= 0x2069)) throw Invalid();
      // A high surrogate must be followed by a low one, and the pair counts as a single character,
      // so the 512 limit counts code points rather than UTF-16 units.
      if (char.IsHighSurrogate(c)) { if (++i >= message.Length || !char.IsLowSurrogate(message[i])) throw Invalid(); }
      else if (char.IsLowSurrogate(c)) throw Invalid();
      if (++characters > 512) throw Invalid();
    }
    return state;
  }
  /// <summary>
  /// A null row, which is what a non-object value yields through the "as" cast, fails just like a
  /// wrong key count.
  /// </summary>
  static void Exact(Dictionary<string, object> row, params string[] names) {
    if (row == null || row.Count != names.Length) throw Invalid();
    foreach (string name in names) if (!row.ContainsKey(name)) throw Invalid();
  }
  static string Text(Dictionary<string, object> row, string key) { string value = row[key] as string; if (value == null) throw Invalid(); return value; }
  /// <summary>
  /// Only a boxed int passes, which is the only numeric type StatusJson produces.
  /// </summary>
  static int Integer(Dictionary<string, object> row, string key) { if (!(row[key] is int)) throw Invalid(); return (int)row[key]; }
  static InvalidDataException Invalid() { return new InvalidDataException("Invalid exit backup status."); }
  /// <summary>
  /// Recursive-descent reader for objects, strings, true, false and integers only. Arrays, null,
  /// fractions and exponents all fail. Keys are compared ordinally and duplicates are rejected.
  /// </summary>
  sealed class StatusJson {
    readonly string text; int at;
    internal StatusJson(string value) { text = value; }
    void Space() { while (at < text.Length && (text[at] == ' ' || text[at] == '\r' || text[at] == '\n' || text[at] == '\t')) at++; }
    bool Take(char c) { Space(); if (at < text.Length && text[at] == c) { at++; return true; } return false; }
    void Need(char c) { if (!Take(c)) throw Invalid(); }
    /// <summary>
    /// The text must be a single object with nothing but whitespace after it.
    /// </summary>
    internal Dictionary<string, object> Read() { Dictionary<string, object> result = Object(0); Space(); if (at != text.Length) throw Invalid(); return result; }
    Dictionary<string, object> Object(int depth) {
      // Read calls Object(0), its values are read at depth 1, and a nested Object(1) reads its
      // values at depth 2. Any object at depth 2 throws, so only one level of nesting is allowed.
      if (depth > 1) throw Invalid(); Need('{'); Dictionary<string, object> result = new Dictionary<string, object>(StringComparer.Ordinal); if (Take('}')) return result;
      do { string key = String(); Need(':'); if (result.ContainsKey(key)) throw Invalid(); result.Add(key, Value(depth + 1)); } while (Take(',')); Need('}'); return result;
    }
    object Value(int depth) {
      Space(); if (at >= text.Length) throw Invalid(); if (text[at] == '{') return Object(depth); if (text[at] == '"') return String();
      // Literals are matched by prefix, so for input like "trueX" the leftover X makes the
      // following Take or Need fail.
      if (text.Substring(at).StartsWith("true", StringComparison.Ordinal)) { at += 4; return true; }
      if (text.Substring(at).StartsWith("false", StringComparison.Ordinal)) { at += 5; return false; }
      int begin = at; if (text[at] == '-') at++;
      // A leading 0 consumes only that digit, so "01" leaves "1" for the next token, which then
      // fails. int.TryParse rejects values outside the Int32 range.
      if (at >= text.Length || text[at] < '0' || text[at] > '9') throw Invalid(); if (text[at] == '0') at++; else while (at < text.Length && text[at] >= '0' && text[at] <= '9') at++;
      int number; if (!int.TryParse(text.Substring(begin, at - begin), out number)) throw Invalid(); return number;
    }
    string String() {
      Need('"'); StringBuilder value = new StringBuilder();
      while (at < text.Length) {
        char c = text[at++]; if (c == '"') return value.ToString(); if (c < 32) throw Invalid();
        if (c == '\\') {
          if (at >= text.Length) throw Invalid(); c = text[at++];
          switch (c) { case '"': case '/': case '\\': break; case 'b': c = '\b'; break; case 'f': c = '\f'; break; case 'n': c = '\n'; break; case 'r': c = '\r'; break; case 't': c = '\t'; break;
            case 'u': if (at + 4 > text.Length) throw Invalid(); int code = 0; for (int i = 0; i < 4; i++) { char h = text[at++]; int digit = h >= '0' && h <= '9' ? h - '0' : h >= 'a' && h <= 'f' ? h - 'a' + 10 : h >= 'A' && h <= 'F' ? h - 'A' + 10 : -1; if (digit < 0) throw Invalid(); code = code << 4 | digit; } c = (char)code; break;
            default: throw Invalid(); }
        }
        value.Append(c);
      }
      // Reached when the input ends before the closing quote.
      throw Invalid();
    }
  }
}
/// <summary>
/// Each transition checks the current phase first, so duplicate or late calls leave the phase as it
/// is.
/// </summary>
sealed class ExitBackupLifecycle {
  public ExitBackupPhase Phase { get; private set; }
  /// <summary>
  /// Every phase except Active blocks activity, including Complete.
  /// </summary>
  public bool BlocksActivity { get { return Phase != ExitBackupPhase.Active; } }
  public bool TryBeginCheck() { if (Phase != ExitBackupPhase.Active) return false; Phase = ExitBackupPhase.Checking; return true; }
  public void Stay() { if (Phase == ExitBackupPhase.Checking) Phase = ExitBackupPhase.Active; }
  public bool Commit() { if (Phase != ExitBackupPhase.Checking) return false; Phase = ExitBackupPhase.Stopping; return true; }
  /// <summary>
  /// WaitFailed moves Stopping to WaitingForEngine, and RetryWait moves it back to Stopping for
  /// another attempt.
  /// </summary>
  public bool RetryWait() { if (Phase != ExitBackupPhase.WaitingForEngine) return false; Phase = ExitBackupPhase.Stopping; return true; }
  public void WaitFailed() { if (Phase == ExitBackupPhase.Stopping) Phase = ExitBackupPhase.WaitingForEngine; }
  /// <summary>
  /// An exit code of 0 reaches Complete. Any other code waits in FailureAcknowledgement until
  /// AcknowledgeFailure is called.
  /// </summary>
  public void Stopped(int code) { if (Phase == ExitBackupPhase.Stopping) Phase = code == 0 ? ExitBackupPhase.Complete : ExitBackupPhase.FailureAcknowledgement; }
  public void AcknowledgeFailure() { if (Phase == ExitBackupPhase.FailureAcknowledgement) Phase = ExitBackupPhase.Complete; }
}
enum ExitBackupPhase {
  Active,
  Checking,
  Stopping,
  WaitingForEngine,
  FailureAcknowledgement,
  Complete
}
enum DesktopNavigationOutcome {
  Ignored = 0,
  Succeeded = 1,
  Failed = 2
}
enum DesktopDownloadDecision {
  Pending = 0,
  Complete,
  Cancelled,
  CancelInterrupted
}
enum DesktopBrowserRecovery {
  KeepPage = 0,
  Navigate = 1,
  Recreate = 2
}
