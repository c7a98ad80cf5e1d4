/*
 * Replaces a portable Windows executable with a staged copy once the process that asked for the
 * update has exited. If a step fails after the original has been moved, it puts the original back.
 * Program checks the command-line pairs and hands them to Transaction. Its Run calls Prepare to
 * verify a hashed JSON plan, the parent's identity and the staged file, then Execute to wait for
 * the parent, swap the files by handle, launch the new build and wait for its started and ready
 * files. Progress and outcome travel as JSON files in the run directory, read through StrictJson
 * and held open with Snapshot, while Native directory locks keep the involved folders from being
 * renamed or deleted. Held files, locks and processes go into one list that Dispose closes newest
 * first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;

namespace WBPortableUpdateV1 {
  /// <summary>
  /// Runs one update attempt. Prepare fills the fields, and Execute, Restore and Run read them. The
  /// moved, started and committed flags tell Restore how far the swap got, so each is set only
  /// after its step succeeds.
  /// </summary>
  internal sealed class Transaction : IDisposable {
    /// <summary>
    /// Win32 codes that the retry loops treat as passing; any other error ends a loop at once.
    /// </summary>
    private const int ERROR_ACCESS_DENIED = 5;
    private const int ERROR_SHARING_VIOLATION = 32;
    private const int ERROR_LOCK_VIOLATION = 33;

    /// <summary>
    /// Parsed plan.json, whose exact member set Prepare checks.
    /// </summary>
    private Dictionary<string, object> plan;
    /// <summary>
    /// Hashes are lowercase hex, compared as plain strings with Snapshot.Sha256 output.
    /// </summary>
    private string profile, runId, token, target, currentSha, nextSha, targetVersion, planSha;
    private string runDirectory, stage, backup, receipt, ready, started, cancel, bound, abort, result;
    private DateTime expires;
    /// <summary>
    /// Held handles to the original and new executables; their Path follows each rename, and
    /// Restore checks it before moving them back.
    /// </summary>
    private Snapshot oldFile, nextFile;
    /// <summary>
    /// parent must exit first, launched is the process started here, and inner is whatever process
    /// started.json names, which need not be launched.
    /// </summary>
    private Process parent, launched, inner;
    /// <summary>
    /// Start ticks recorded in started.json, compared again on every Ready check.
    /// </summary>
    private string innerTicks;
    /// <summary>
    /// oldMoved and newMoved mirror where the files are, replacementStarted means a new process may
    /// be running, and committed means result.json already says updated.
    /// </summary>
    private bool oldMoved, newMoved, replacementStarted, committed;
    /// <summary>
    /// Code of the first failure; a rollback failure is appended after ";ROLLBACK:".
    /// </summary>
    private string failureCode;

    /// <summary>
    /// Limits match the 16 KB read cap for plans and give StrictJson its nesting budget of 8.
    /// </summary>
    private readonly JavaScriptSerializer json = new JavaScriptSerializer{ MaxJsonLength = 16 * 1024, RecursionLimit = 8 };
    /// <summary>
    /// locked stops a directory from being locked twice when ancestor chains overlap.
    /// </summary>
    private readonly List<IDisposable> held = new List<IDisposable>();
    private readonly HashSet<string> locked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private string phase = "preflight";
    private string rollback = "not-needed";
    /// <summary>
    /// Seconds; Prepare may override them within 1 to 120 and 2 to 180.
    /// </summary>
    private int parentWait = 120;
    private int readyWait = 90;

    /// <summary>
    /// Each check throws an UpdateFailure whose message is the code later reported in result.json
    /// and on stdout.
    /// </summary>
    internal static void Require(bool condition, string code) {
      if (!condition) throw new UpdateFailure(code);
    }

    /// <summary>
    /// Turns any exception into a short code. UpdateFailure messages and messages already shaped
    /// like CODE_NAME pass through. Win32 errors become WIN32_ERROR_ plus the number, for example
    /// WIN32_ERROR_32 for a sharing violation, and anything else becomes RUNTIME_HRESULT_ with
    /// eight hex digits.
    /// </summary>
    private static string Code(Exception error) {
      Exception exposed = error.GetBaseException();
      if (exposed is UpdateFailure || Regex.IsMatch(exposed.Message, @"\A[A-Z][A-Z0-9_]{2,70}\z")) return exposed.Message;
      Win32Exception win32 = exposed as Win32Exception;
      if (win32 != null) return "WIN32_ERROR_" + win32.NativeErrorCode;
      return "RUNTIME_HRESULT_" + exposed.HResult.ToString("X8");
    }

    private static bool Same(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Returns the member only when it is present and a JSON string.
    /// </summary>
    private static string Text(Dictionary<string, object> value, string key) { object raw; Require(value.TryGetValue(key, out raw) && raw is string, "JSON_STRING_REQUIRED"); return (string)raw; }
    /// <summary>
    /// Only int or long values pass; any other value, numeric or not, fails.
    /// </summary>
    private static long Integer(object value) { Require(value is int || value is long, "JSON_INTEGER_REQUIRED"); return Convert.ToInt64(value, CultureInfo.InvariantCulture); }
    /// <summary>
    /// Callers run Fields first, so the key exists; only version 1 is accepted.
    /// </summary>
    private static bool Schema(Dictionary<string, object> value) { return Integer(value["schemaVersion"]) == 1; }
    /// <summary>
    /// The object must have exactly these names, compared ordinally, with none missing and none
    /// extra.
    /// </summary>
    private static void Fields(Dictionary<string, object> value, params string[] names) { Require(value.Count == names.Length && Array.TrueForAll(names, delegate(string name) { return new List<string>(value.Keys).Exists(delegate(string key) { return key == name; }); }), "JSON_FIELDS_INVALID"); }
    /// <summary>
    /// Lowercase only, at an exact length, so values compare directly with Sha256 output.
    /// </summary>
    private static bool Hex(string value, int length) { return value.Length == length && Regex.IsMatch(value, @"\A[a-f0-9]+\z"); }

    /// <summary>
    /// Accepts only absolute drive paths of 4 to 240 characters that GetFullPath leaves unchanged
    /// apart from letter case. C:\a\..\b becomes C:\b and fails, C:/a fails the same way, and C:\
    /// alone is too short. A colon after the drive is refused.
    /// </summary>
    private static string Canonical(string value) {
      Require(value != null && value.Length >= 4 && value.Length <= 240 && Regex.IsMatch(value, @"^[A-Za-z]:\\") && !Regex.IsMatch(value, "[\\x00-\\x1f\"<>|?*]") && value.Substring(2).IndexOf(':') < 0, "PATH_INVALID");
      string full = Path.GetFullPath(value); Require(Same(full, value), "PATH_NOT_CANONICAL");
      // Each component after the root must be non-empty, must not end in a space or dot, and must
      // not be a device name such as CON or COM1, with or without an extension.
      string[] parts = value.Substring(3).Split('\\');
      foreach (string part in parts) Require(part.Length > 0 && !Regex.IsMatch(part, @"[ .]$") && !Regex.IsMatch(part, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\.|$)", RegexOptions.IgnoreCase), "PATH_COMPONENT_INVALID");
      return full;
    }

    private void LockAncestors(string directory) {
      Stack<string> order = new Stack<string>();
      for (string current = directory; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current)) order.Push(current);
      while (order.Count > 0) { string current = order.Pop(); if (locked.Add(current)) held.Add(Native.LockDirectory(current)); }
    }

    /// <summary>
    /// Each snapshot joins held, so it is closed at the end even when a step throws; callers may
    /// also dispose it early.
    /// </summary>
    private Snapshot Open(string path, bool mutable) { Snapshot value = new Snapshot(path, mutable); held.Add(value); return value; }
    /// <summary>
    /// Opens a file another process may still be writing, retrying sharing and lock violations
    /// every 25 ms for up to one second. Other errors and the timeout are rethrown.
    /// </summary>
    private Snapshot Published(string path) { DateTime deadline = DateTime.UtcNow.AddSeconds(1); while (true) { try { return Open(path, false); } catch (Win32Exception error) { if ((error.NativeErrorCode != ERROR_SHARING_VIOLATION && error.NativeErrorCode != ERROR_LOCK_VIOLATION) || DateTime.UtcNow >= deadline) throw; Thread.Sleep(25); } } }
    private Dictionary<string, object> Read(Snapshot file, int maximum) { return StrictJson.Parse(file.ReadUtf8(maximum), json); }

    /// <summary>
    /// Writes a new .write.tmp file, flushes it to disk, then reopens it with DELETE access and
    /// compares the text before renaming it by handle, so the final name only ever shows complete
    /// content. The rename does not replace an existing file, and CreateNew fails if the temporary
    /// already exists. With keep, the final file stays held, which blocks other writers.
    /// </summary>
    private Snapshot WriteJson(string path, object value, bool keep) {
      string temporary = path + ".write.tmp";
      // Generated paths are at most 240 characters, so the ten-character suffix stays below 260.
      Require(temporary.Length < 260, "GENERATED_PATH_TOO_LONG");
      // No byte order mark is written, and unencodable text throws rather than being replaced.
      string text = json.Serialize(value); byte[] bytes = new UTF8Encoding(false, true).GetBytes(text);
      using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.Read)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
      using (Snapshot verified = Open(temporary, true)) { Require(verified.ReadUtf8(16 * 1024) == text, "OUTPUT_CHANGED"); verified.RenameTo(path); }
      if (!keep) return null;
      Snapshot final = Open(path, false); Require(final.ReadUtf8(16 * 1024) == text, "OUTPUT_CHANGED"); return final;
    }

    /// <summary>
    /// Common body of every message to the new process, tying it to this run, its token and the
    /// exact plan hash.
    /// </summary>
    private Dictionary<string, object> Signal() { return new Dictionary<string, object>{ { "schemaVersion", 1 }, { "runId", runId }, { "token", token }, { "planSha256", planSha } }; }

    /// <summary>
    /// Called at each wait and before each step. Past expiry it fails with PLAN_EXPIRED. Any
    /// cancel.json ends the run: as CANCELLED when it carries this run's id and token, and with
    /// CANCEL_INVALID or a JSON code otherwise.
    /// </summary>
    private void CurrentPlan() {
      Require(DateTime.UtcNow < expires, "PLAN_EXPIRED");
      if (File.Exists(cancel)) using (Snapshot file = Published(cancel)) { Dictionary<string, object> value = Read(file, 2 * 1024); Fields(value, "schemaVersion", "runId", "token"); Require(Schema(value) && Text(value, "runId") == runId && Native.EqualToken(Text(value, "token"), token), "CANCEL_INVALID"); throw new UpdateFailure("CANCELLED"); }
    }

    /// <summary>
    /// Accepts only yyyy-MM-ddTHH:mm:ss with an optional fraction of up to seven digits and a final
    /// Z, and returns the value as UTC.
    /// </summary>
    private static DateTime Utc(string value) { Require(Regex.IsMatch(value, @"\A\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(?:\.\d{1,7})?Z\z"), "DATE_INVALID"); return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal); }
    /// <summary>
    /// Start time as decimal UTC ticks; pid plus this value identifies a process even if its pid is
    /// later reused.
    /// </summary>
    private static string Ticks(Process process) { return process.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture); }
    private static string ValidTicks(Dictionary<string, object> value, string name) { string ticks = Text(value, name); Require(Regex.IsMatch(ticks, @"\A\d{17,19}\z"), "PROCESS_TICKS_INVALID"); return ticks; }

    /// <summary>
    /// The range 1 to int.MaxValue keeps the cast from overflowing.
    /// </summary>
    private static int Pid(Dictionary<string, object> value, string name) { long pid = Integer(value[name]); Require(pid >= 1 && pid <= int.MaxValue, "PROCESS_ID_INVALID"); return (int)pid; }

    /// <summary>
    /// Binds inner once, from started.json. The named process must still be running and have the
    /// recorded start ticks. Reading Handle opens a process handle, so Ready and Restore later deal
    /// with this same process.
    /// </summary>
    private void BindStarted() {
      if (inner != null || !File.Exists(started)) return;
      using (Snapshot file = Published(started)) { Dictionary<string, object> value = Read(file, 2 * 1024); Fields(value, "schemaVersion", "runId", "token", "processId", "processStartTimeUtcTicks"); Require(Schema(value) && Text(value, "runId") == runId && Native.EqualToken(Text(value, "token"), token), "STARTED_INVALID"); string ticks = ValidTicks(value, "processStartTimeUtcTicks");
        Process process = Process.GetProcessById(Pid(value, "processId"));
        // On any failed check the process object is disposed before rethrowing; on success it
        // joins held.
        try { _ = process.Handle; Require(!process.HasExited && Ticks(process) == ticks, "STARTED_PROCESS_INVALID"); inner = process; innerTicks = ticks; held.Add(inner); }
        catch { process.Dispose(); throw; } }
    }

    /// <summary>
    /// Returns false until ready.json exists. After that every check must pass or the run fails, so
    /// a bad file is not retried. The file must confirm the target path and hash and name the bound
    /// process, which must still be running. The new executable is then hashed again through its
    /// held handle.
    /// </summary>
    private bool Ready() {
      if (!File.Exists(ready)) return false;
      // A ready.json before started.json is an error, not a wait.
      Require(inner != null, "READY_WITHOUT_STARTED");
      using (Snapshot file = Published(ready)) { Dictionary<string, object> value = Read(file, 4 * 1024);
        Fields(value, "schemaVersion", "runId", "token", "targetPath", "targetSha256", "processId", "processStartTimeUtcTicks", "ready");
        Require(Schema(value) && Text(value, "runId") == runId && Native.EqualToken(Text(value, "token"), token) && value["ready"] is bool && (bool)value["ready"] && Text(value, "targetSha256") == nextSha && Same(Canonical(Text(value, "targetPath")), target), "READY_INVALID");
        Require(Pid(value, "processId") == inner.Id && ValidTicks(value, "processStartTimeUtcTicks") == innerTicks && !inner.HasExited && Ticks(inner) == innerTicks, "READY_PROCESS_INVALID");
        Require(nextFile.Sha256() == nextSha, "NEW_SHA_CHANGED"); return true;
      }
    }
    /// <summary>
    /// Launches the target with the quoted profile directory and, for the update, the quoted
    /// receipt path; the process handle is opened and held.
    /// </summary>
    private Process StartTarget(bool withReceipt) {
      string arguments = "\"--user-data-dir=" + profile + "\"";
      if (withReceipt) arguments += " \"--wb-update-receipt=" + receipt + "\"";
      ProcessStartInfo start = new ProcessStartInfo { FileName = target, Arguments = arguments, WorkingDirectory = Path.GetDirectoryName(target), UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
      Process process = Process.Start(start); Require(process != null, "NEW_START_FAILED"); _ = process.Handle; held.Add(process); return process;
    }

    /// <summary>
    /// Opens the original with DELETE access, retrying access-denied, sharing and lock errors every
    /// 100 ms for up to six seconds, and checks the plan and cancel file on each try.
    /// </summary>
    private Snapshot OriginalAfterExit() { DateTime deadline = DateTime.UtcNow.AddSeconds(6); while (true) { CurrentPlan(); try { return Open(target, true); } catch (Win32Exception error) { if ((error.NativeErrorCode != ERROR_ACCESS_DENIED && error.NativeErrorCode != ERROR_SHARING_VIOLATION && error.NativeErrorCode != ERROR_LOCK_VIOLATION) || DateTime.UtcNow >= deadline) throw; Thread.Sleep(100); } } }
    /// <summary>
    /// Renames the original to the backup name by its handle, hashing it again before every
    /// attempt. oldMoved is set only after the rename succeeds.
    /// </summary>
    private void RenameOriginal() { DateTime deadline = DateTime.UtcNow.AddSeconds(6); while (true) { CurrentPlan(); Require(oldFile.Sha256() == currentSha, "OLD_SHA_MISMATCH"); try { oldFile.RenameTo(backup); oldMoved = true; return; } catch (Win32Exception error) { if ((error.NativeErrorCode != ERROR_ACCESS_DENIED && error.NativeErrorCode != ERROR_SHARING_VIOLATION && error.NativeErrorCode != ERROR_LOCK_VIOLATION) || DateTime.UtcNow >= deadline) throw; Thread.Sleep(100); } } }

    /// <summary>
    /// Verifies everything before any file changes, in this order: arguments, plan digest, plan
    /// fields, paths and locks, reserved names, plan times, parent identity, then the staged file.
    /// The plan is hashed and parsed through one held handle, so the bytes hashed are the bytes
    /// parsed.
    /// </summary>
    private void Prepare(Dictionary<string, string> options) {
      Require(options.ContainsKey("--plan-path") && options.ContainsKey("--expected-plan-sha256") && options.ContainsKey("--expected-user-data-root"), "ARGUMENTS_REQUIRED");
      planSha = options["--expected-plan-sha256"]; Require(Hex(planSha, 64), "PLAN_DIGEST_INVALID"); profile = Canonical(options["--expected-user-data-root"]);
      string planPath = Canonical(options["--plan-path"]);
      // int.TryParse writes zero on failure, and the Require then fails, so a bad value is never
      // used.
      if (options.ContainsKey("--parent-wait-seconds")) Require(int.TryParse(options["--parent-wait-seconds"], out parentWait) && parentWait >= 1 && parentWait <= 120, "PARENT_WAIT_INVALID");
      if (options.ContainsKey("--ready-timeout-seconds")) Require(int.TryParse(options["--ready-timeout-seconds"], out readyWait) && readyWait >= 2 && readyWait <= 180, "READY_WAIT_INVALID");
      // Folders on the plan's path are locked before it is opened, so none of them can be renamed
      // or removed afterwards.
      LockAncestors(Path.GetDirectoryName(planPath)); Snapshot planFile = Open(planPath, false); Require(planFile.Sha256() == planSha, "PLAN_DIGEST_MISMATCH"); plan = Read(planFile, 16 * 1024);
      Fields(plan, "schemaVersion", "platform", "runId", "token", "createdAtUtc", "expiresAtUtc", "userDataRoot", "targetPath", "currentSha256", "nextSha256", "targetVersion", "parentProcess");
      Require(Schema(plan) && Text(plan, "platform") == "win32", "PLAN_FIELDS_INVALID"); runId = Text(plan, "runId"); token = Text(plan, "token"); currentSha = Text(plan, "currentSha256"); nextSha = Text(plan, "nextSha256"); targetVersion = Text(plan, "targetVersion");
      // runId is 32 hex digits, and the token and hashes 64. The two hashes must differ. The
      // version must look like 1.2.3, optionally followed by a suffix such as -beta.1.
      Require(Hex(runId, 32) && Hex(token, 64) && Hex(currentSha, 64) && Hex(nextSha, 64) && currentSha != nextSha && Regex.IsMatch(targetVersion, @"\A\d+\.\d+\.\d+(?:-[A-Za-z0-9.-]+)?\z"), "PLAN_FIELDS_INVALID");
      Require(Same(Canonical(Text(plan, "userDataRoot")), profile), "PROFILE_MISMATCH"); runDirectory = Path.Combine(profile, "updates", runId); Require(Same(planPath, Path.Combine(runDirectory, "plan.json")), "PLAN_LOCATION_INVALID");
      LockAncestors(profile); LockAncestors(runDirectory); target = Canonical(Text(plan, "targetPath")); Require(Same(Path.GetExtension(target), ".exe"), "PORTABLE_EXE_REQUIRED"); string directory = Path.GetDirectoryName(target); LockAncestors(directory);
      stage = Path.Combine(directory, ".wb-update-" + runId + ".new.exe"); backup = Path.Combine(directory, ".wb-update-" + runId + ".old.exe"); receipt = Path.Combine(runDirectory, "receipt.json"); ready = Path.Combine(runDirectory, "ready.json"); started = Path.Combine(runDirectory, "started.json"); cancel = Path.Combine(runDirectory, "cancel.json"); bound = Path.Combine(runDirectory, "parent-bound.json"); abort = Path.Combine(runDirectory, "abort.json"); result = Path.Combine(runDirectory, "result.json");
      // None of these names may exist yet. The staged copy is left out because it must exist, and
      // cancel.json because it may appear at any time.
      foreach (string reserved in new[] { backup, receipt, ready, started, bound, abort, result, Path.Combine(runDirectory, "cleanup-warning.json") }) Require(!File.Exists(reserved) && !Directory.Exists(reserved), "RESERVED_PATH_EXISTS");
      // The plan may be created at most 60 seconds ahead of now and may live at most 20 minutes.
      // Created at 12:00:00Z with expiry 12:25:00Z fails.
      foreach (string generated in new[] { stage, backup, receipt, ready, started, bound, abort, result }) Require(generated.Length <= 240, "GENERATED_PATH_TOO_LONG"); Require(!Same(target, stage) && !Same(target, backup), "TARGET_RESERVED_NAME"); DateTime now = DateTime.UtcNow; DateTime created = Utc(Text(plan, "createdAtUtc")); expires = Utc(Text(plan, "expiresAtUtc")); Require(created <= now.AddSeconds(60) && expires > created && (expires - created).TotalMinutes <= 20, "PLAN_TIME_INVALID"); CurrentPlan();
      // The parent is identified by pid, start ticks and executable path. This helper's own pid is
      // refused, and the process handle is opened before the checks so the pid stays bound.
      Dictionary<string, object> identity = plan["parentProcess"] as Dictionary<string, object>; Require(identity != null, "PARENT_IDENTITY_INVALID"); Fields(identity, "pid", "startTimeUtcTicks", "executablePath"); int parentPid = Pid(identity, "pid"); Require(parentPid != Process.GetCurrentProcess().Id, "PARENT_IDENTITY_INVALID"); string parentTicks = ValidTicks(identity, "startTimeUtcTicks"); string parentPath = Canonical(Text(identity, "executablePath")); parent = Process.GetProcessById(parentPid); held.Add(parent); _ = parent.Handle; Require(!parent.HasExited && Ticks(parent) == parentTicks && Same(Canonical(parent.MainModule.FileName), parentPath), "PARENT_IDENTITY_MISMATCH");
      // The staged copy stays held with DELETE access, so this handle alone can move it into place
      // and nothing else can change it.
      nextFile = Open(stage, true); Require(nextFile.Sha256() == nextSha, "NEW_SHA_MISMATCH");
    }

    private void Execute() {
      // parent-bound.json carries this helper's pid; the parent is then polled every 200 ms for up
      // to parentWait seconds.
      phase = "await-parent-exit"; Dictionary<string, object> boundMessage = Signal(); boundMessage["helperPid"] = Process.GetCurrentProcess().Id; WriteJson(bound, boundMessage, false); DateTime deadline = DateTime.UtcNow.AddSeconds(parentWait);
      while (!parent.WaitForExit(200)) { CurrentPlan(); Require(DateTime.UtcNow < deadline, "PARENT_EXIT_TIMEOUT"); }
      // The original is opened only after the parent exits, and must still hash to currentSha256.
      CurrentPlan(); phase = "replace"; oldFile = OriginalAfterExit(); Require(oldFile.Sha256() == currentSha, "OLD_SHA_MISMATCH");
      Require(nextFile.Sha256() == nextSha, "NEW_SHA_CHANGED"); CurrentPlan(); Dictionary<string, object> receiptMessage = Signal(); receiptMessage["targetPath"] = target; receiptMessage["targetSha256"] = nextSha; receiptMessage["readyPath"] = ready; receiptMessage["targetVersion"] = targetVersion;
      // The receipt is written and held before any rename. The original moves to the backup name
      // first, then the staged copy to the target. The new file is reopened without DELETE access
      // and hashed again.
      WriteJson(receipt, receiptMessage, true); RenameOriginal(); nextFile.RenameTo(target); newMoved = true; nextFile.Dispose(); nextFile = Open(target, false); Require(nextFile.Sha256() == nextSha, "NEW_SHA_CHANGED"); CurrentPlan();
      // Any launch failure is reported as NEW_START_FAILED; replacementStarted is set only once a
      // process exists.
      phase = "await-ready"; try { launched = StartTarget(true); } catch { throw new UpdateFailure("NEW_START_FAILED"); } replacementStarted = true; DateTime readyDeadline = DateTime.UtcNow.AddSeconds(readyWait);
      // Each 200 ms round binds the started process, checks readiness, then checks the plan and
      // the deadline.
      while (true) { BindStarted(); if (Ready()) break; CurrentPlan(); Require(DateTime.UtcNow < readyDeadline, "READY_TIMEOUT"); Thread.Sleep(200); }
      // The held backup must still be at its name with the original hash. result.json with status
      // updated is written before committed is set, so committed always means that file exists.
      CurrentPlan(); Require(Same(oldFile.Path, backup) && oldFile.Sha256() == currentSha, "BACKUP_IDENTITY_INVALID"); phase = "commit"; WriteJson(result, ResultMessage("updated", "complete", null, "not-needed"), false); committed = true; phase = "complete";
      // Deletion is marked on the held handle and takes effect when Dispose closes it. If marking
      // fails, the update still stands and cleanup-warning.json, or a stderr line, reports the
      // backup.
      try { oldFile.DeleteHeldFile(); }
      catch (Exception cleanupError) { try { Dictionary<string, object> warning = Signal(); warning["code"] = "BACKUP_CLEANUP_PENDING"; warning["cause"] = Code(cleanupError); warning["backupPath"] = backup; warning["currentSha256"] = currentSha; warning["finishedAtUtc"] = DateTime.UtcNow.ToString("o"); WriteJson(Path.Combine(runDirectory, "cleanup-warning.json"), warning, false); } catch { Console.Error.WriteLine("WB_UPDATE_CLEANUP_WARNING_UNAVAILABLE"); } Console.Error.WriteLine("WB_UPDATE_BACKUP_CLEANUP_PENDING"); }
    }

    /// <summary>
    /// Result body for both outcomes; code is null on success, and the paths let a failed run be
    /// inspected.
    /// </summary>
    private Dictionary<string, object> ResultMessage(string status, string atPhase, string code, string atRollback) {
      return new Dictionary<string, object>{ { "schemaVersion", 1 }, { "runId", runId }, { "status", status }, { "phase", atPhase }, { "code", code }, { "rollback", atRollback }, { "targetPath", target }, { "backupPath", backup }, { "stagingPath", stage }, { "planSha256", planSha }, { "finishedAtUtc", DateTime.UtcNow.ToString("o") } };
    }

    /// <summary>
    /// Undoes the swap only when the original was moved and nothing was committed. If a new process
    /// started, it writes abort.json and waits up to five seconds for the bound process and one for
    /// the launched one. It then moves the new file back to the staged name and the original back
    /// to the target, checking hashes around each move. The old build is restarted only when no new
    /// process may still be running.
    /// </summary>
    private void Restore() {
      if (!oldMoved || committed) return; rollback = "attempting";
      try {
        if (replacementStarted) { WriteJson(abort, Signal(), false); if (inner != null) inner.WaitForExit(5000); if (launched != null) launched.WaitForExit(1000); }
        // The new file was reopened without DELETE access, so a fresh DELETE handle is needed to
        // rename it.
        if (newMoved) { Require(nextFile != null && Same(nextFile.Path, target) && nextFile.Sha256() == nextSha, "ROLLBACK_NEW_IDENTITY_INVALID"); nextFile.Dispose(); nextFile = Open(target, true); Require(nextFile.Sha256() == nextSha, "ROLLBACK_NEW_IDENTITY_INVALID"); nextFile.RenameTo(stage); newMoved = false; }
        Require(oldFile != null && Same(oldFile.Path, backup) && oldFile.Sha256() == currentSha, "ROLLBACK_OLD_IDENTITY_INVALID"); oldFile.RenameTo(target); oldMoved = false; Require(oldFile.Sha256() == currentSha, "ROLLBACK_VERIFY_FAILED"); oldFile.Dispose(); oldFile = Open(target, false); Require(oldFile.Sha256() == currentSha, "ROLLBACK_VERIFY_FAILED"); rollback = "restored";
        // If inner was never bound, a started replacement leaves restored-reopen-pending.
        if (!replacementStarted || (inner != null && inner.HasExited && launched.HasExited)) { StartTarget(false); rollback = "restored-and-reopened"; } else rollback = "restored-reopen-pending";
      } catch (Exception error) { rollback = "manual-recovery-required"; failureCode += ";ROLLBACK:" + Code(error); }
    }

    /// <summary>
    /// Any failure records its code and tries Restore. The finally writes result.json unless it
    /// already exists or its path was never computed. It then closes all handles, which also
    /// carries out a marked backup delete.
    /// </summary>
    public int Run(Dictionary<string, string> options) {
      try { Prepare(options); Execute(); } catch (Exception error) { failureCode = Code(error); Restore(); }
      finally { if (result != null && !File.Exists(result) && !Directory.Exists(result)) { try { WriteJson(result, ResultMessage(committed ? "updated" : "failed", phase, failureCode, rollback), false); } catch { Console.Error.WriteLine("WB_UPDATE_RESULT_UNAVAILABLE"); } } Dispose(); }
      // One stdout line reports the outcome; exit code 0 means updated and 1 anything else.
      Console.WriteLine(committed ? "WB_UPDATE_UPDATED" : "WB_UPDATE_FAILED phase=" + phase + " code=" + failureCode + " rollback=" + rollback); return committed ? 0 : 1;
    }

    /// <summary>
    /// Closes items newest first, ignoring errors, so files close before the directory locks above
    /// them; clearing the list makes a second call do nothing.
    /// </summary>
    public void Dispose() { for (int index = held.Count - 1; index >= 0; index--) { try { held[index].Dispose(); } catch { } } held.Clear(); }
  }

  internal static class Program {
    /// <summary>
    /// Arguments must be option/value pairs, each option from the fixed set and given at most once.
    /// An odd count, or an unknown or repeated option, prints ARGUMENTS_INVALID and returns 1.
    /// </summary>
    private static int Main(string[] args) {
      try {
        HashSet<string> allowed = new HashSet<string>(new[] { "--plan-path", "--expected-plan-sha256", "--expected-user-data-root", "--parent-wait-seconds", "--ready-timeout-seconds" }, StringComparer.Ordinal);
        Dictionary<string, string> options = new Dictionary<string, string>(StringComparer.Ordinal); if (args.Length % 2 != 0) throw new UpdateFailure("ARGUMENTS_INVALID");
        for (int index = 0; index < args.Length; index += 2) { if (!allowed.Contains(args[index]) || options.ContainsKey(args[index])) throw new UpdateFailure("ARGUMENTS_INVALID"); options.Add(args[index], args[index + 1]); }
        // Run disposes the transaction itself; the using covers an exception thrown before Run
        // finishes.
        using (Transaction transaction = new Transaction()) return transaction.Run(options);
      } catch { Console.Error.WriteLine("WB_UPDATE_FAILED phase=arguments code=ARGUMENTS_INVALID rollback=not-needed"); return 1; }
    }
  }

  /// <summary>
  /// The message is the code itself.
  /// </summary>
  internal sealed class UpdateFailure : Exception {
    public UpdateFailure(string code) : base(code) { }
  }

  /// <summary>
  /// Takes one standard JSON object and nothing else. JavaScriptSerializer alone would let
  /// comments, single quotes, unquoted names, trailing commas, repeated names and trailing text
  /// through, so the text is checked first and only then deserialized with the given serializer.
  /// </summary>
  internal static class StrictJson {
    /// <summary>
    /// \G anchors the match at the given index. Numbers follow the JSON grammar, so 01 matches only
    /// 0 and the caller then fails on the 1.
    /// </summary>
    private static readonly Regex Literal = new Regex(@"\G(?:true|false|null|-?(?:0|[1-9][0-9]*)(?:\.[0-9]+)?(?:[eE][+-]?[0-9]+)?)");

    public static Dictionary<string, object> Parse(string text, JavaScriptSerializer json) {
      // The first non-space character must be {, and only whitespace may follow the value.
      int index = Space(text, 0); Transaction.Require(index < text.Length && text[index] == '{', "JSON_OBJECT_REQUIRED");
      Transaction.Require(Space(text, Value(text, index, json.RecursionLimit)) == text.Length, "JSON_INVALID");
      return json.Deserialize<Dictionary<string, object>>(text);
    }

    /// <summary>
    /// Skips only the four JSON whitespace characters.
    /// </summary>
    private static int Space(string text, int index) { while (index < text.Length && " \t\r\n".IndexOf(text[index]) >= 0) index++; return index; }
    /// <summary>
    /// Reading past the end fails as JSON_INVALID rather than throwing an index error.
    /// </summary>
    private static char At(string text, int index) { Transaction.Require(index < text.Length, "JSON_INVALID"); return text[index]; }

    /// <summary>
    /// Returns the index just past the value at index. Every value counts one level against the
    /// serializer's RecursionLimit, as in the serializer itself, so deep nesting fails here first.
    /// </summary>
    private static int Value(string text, int index, int depth) {
      // A depth of zero means the nesting went past the serializer's limit.
      Transaction.Require(depth > 0, "JSON_INVALID"); char first = At(text, index);
      if (first == '"') { string ignored; return Quoted(text, index, out ignored); }
      // Text right after a literal, as in truex, is caught by the caller, which expects a comma, a
      // closing bracket or the end.
      if (first != '{' && first != '[') { Match literal = Literal.Match(text, index); Transaction.Require(literal.Success, "JSON_INVALID"); return index + literal.Length; }
      char close = first == '{' ? '}' : ']'; HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
      // Empty objects and arrays return straight after the closing bracket.
      index = Space(text, index + 1); if (At(text, index) == close) return index + 1;
      while (true) {
        if (first == '{') { string name; Transaction.Require(At(text, index) == '"', "JSON_INVALID"); index = Space(text, Quoted(text, index, out name)); Transaction.Require(names.Add(name), "JSON_NAME_REPEATED"); Transaction.Require(At(text, index) == ':', "JSON_INVALID"); index = Space(text, index + 1); }
        index = Space(text, Value(text, index, depth - 1)); char next = At(text, index); if (next == close) return index + 1;
        Transaction.Require(next == ',', "JSON_INVALID"); index = Space(text, index + 1);
      }
    }

    // Names are compared decoded, so "a" and "\u0061" count as the same name.
    private static int Quoted(string text, int index, out string value) {
      StringBuilder builder = new StringBuilder();
      for (index++; ; index++) {
        char current = At(text, index); if (current == '"') { value = builder.ToString(); return index + 1; }
        Transaction.Require(current >= ' ', "JSON_INVALID"); if (current != '\\') { builder.Append(current); continue; }
        // Each simple escape maps by position to the character it stands for.
        char escape = At(text, ++index); int simple = "\"\\/bfnrt".IndexOf(escape);
        if (simple >= 0) { builder.Append("\"\\/\b\f\n\r\t"[simple]); continue; }
        Transaction.Require(escape == 'u' && index + 4 < text.Length && Regex.IsMatch(text.Substring(index + 1, 4), @"\A[0-9A-Fa-f]{4}\z"), "JSON_INVALID"); builder.Append((char)Convert.ToInt32(text.Substring(index + 1, 4), 16)); index += 4;
      }
    }
  }

  /// <summary>
  /// Opens files and directories and renames or deletes files through their open handles.
  /// </summary>
  internal static class Native {
    private const uint FILE_READ_ATTRIBUTES = 0x80, FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
    /// <summary>
    /// In the rename buffer, FileNameLength follows two pointer-sized fields and excludes the
    /// terminator. In a 64-bit process it sits at offset 16 with the name at 20. For C:\a the name
    /// takes 10 bytes and the length field holds 8.
    /// </summary>
    private const int FileRenameInfo = 3, FileDispositionInfo = 4;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, FileShare share, IntPtr security, FileMode creation, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(SafeFileHandle file, int informationClass, byte[] information, int size);

    /// <summary>
    /// An invalid handle becomes a Win32Exception with the system error code, which the retry loops
    /// inspect.
    /// </summary>
    internal static SafeFileHandle Open(string path, uint access, FileShare share, uint flags) { SafeFileHandle handle = CreateFileW(path, access, share, IntPtr.Zero, FileMode.Open, flags, IntPtr.Zero); if (handle.IsInvalid) { int error = Marshal.GetLastWin32Error(); handle.Dispose(); throw new Win32Exception(error); } return handle; }
    // Without FILE_SHARE_DELETE nobody can rename, move or delete the directory while it is held.
    internal static IDisposable LockDirectory(string directory) { return Open(directory, FILE_READ_ATTRIBUTES, FileShare.Read | FileShare.Write, FILE_FLAG_BACKUP_SEMANTICS); }
    // FILE_RENAME_INFO: ReplaceIfExists, left false, padded to a pointer, RootDirectory, FileNameLength in bytes, then the name.
    internal static void Rename(SafeFileHandle file, string path) { byte[] name = Encoding.Unicode.GetBytes(path + "\0"); byte[] information = new byte[IntPtr.Size * 2 + 8 + name.Length]; BitConverter.GetBytes(name.Length - 2).CopyTo(information, IntPtr.Size * 2); name.CopyTo(information, IntPtr.Size * 2 + 4); SetInformation(file, FileRenameInfo, information); }
    // FILE_DISPOSITION_INFO with DeleteFile set: the file goes when its last handle closes.
    internal static void Delete(SafeFileHandle file) { SetInformation(file, FileDispositionInfo, new byte[] { 1 }); }
    /// <summary>
    /// A failed call throws a Win32Exception with the system error code.
    /// </summary>
    private static void SetInformation(SafeFileHandle file, int informationClass, byte[] information) { if (!SetFileInformationByHandle(file, informationClass, information, information.Length)) throw new Win32Exception(Marshal.GetLastWin32Error()); }
    // Every character is compared whatever came before, so the time does not tell where two tokens differ.
    internal static bool EqualToken(string a, string b) { int difference = a.Length ^ b.Length; for (int index = 0; index < Math.Min(a.Length, b.Length); index++) difference |= a[index] ^ b[index]; return difference == 0; }
  }

  /// <summary>
  /// One file held open for reading and shared for reading only, so no other process can write,
  /// rename or delete it while it is held; mutable adds DELETE access so this same handle can
  /// rename and delete it. Path follows the file through RenameTo.
  /// </summary>
  internal sealed class Snapshot : IDisposable {
    private const uint GENERIC_READ = 0x80000000, DELETE = 0x00010000;
    private readonly SafeFileHandle handle;
    // The stream owns the handle and closes it on Dispose, which may run twice.
    private readonly FileStream stream;

    /// <summary>
    /// Opens an existing file only; a buffer size of 1 makes reads go straight to the handle.
    /// </summary>
    public Snapshot(string path, bool mutable) { handle = Native.Open(path, GENERIC_READ | (mutable ? DELETE : 0), FileShare.Read, 0); stream = new FileStream(handle, FileAccess.Read, 1, false); Path = path; }
    public string Path { get; private set; }
    /// <summary>
    /// Hashes from the start of the file every time and returns lowercase hex without dashes.
    /// </summary>
    public string Sha256() { stream.Position = 0; using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
    public string ReadUtf8(int maximum) {
      // Size is checked before reading. A byte order mark is not stripped, so JSON that begins
      // with one fails StrictJson.
      Transaction.Require(stream.Length <= maximum, "FILE_TOO_LARGE"); MemoryStream copy = new MemoryStream(); stream.Position = 0; stream.CopyTo(copy);
      try { return new UTF8Encoding(false, true).GetString(copy.ToArray()); } catch (DecoderFallbackException) { throw new UpdateFailure("UTF8_INVALID"); }
    }
    /// <summary>
    /// Renames by handle and fails if the new name exists; Path changes only after success.
    /// </summary>
    public void RenameTo(string path) { Native.Rename(handle, path); Path = path; }
    /// <summary>
    /// Needs the DELETE access of a mutable snapshot.
    /// </summary>
    public void DeleteHeldFile() { Native.Delete(handle); }
    public void Dispose() { stream.Dispose(); }
  }
}
