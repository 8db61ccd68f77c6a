/*
 * Checks an HTTP update server for a newer package of one application, downloads it as a ZIP,
 * verifies it and replaces the files in the application's folder. CheckAndUpdateAsync posts the
 * current version, asks the caller's callback for consent and passes the returned UpdateInfo to
 * PerformUpdateAsync. PerformUpdateAsync downloads into a fresh temp folder, checks size, ZIP
 * signature and SHA-256, then runs ExecuteUpdate on a worker thread. ExecuteUpdate extracts into a
 * staging folder, copies the current files into a backup folder, deletes and replaces the
 * application's top-level items, and restores the backup if applying throws. All phases share one
 * WebClient, one log file beside the application and a set of events; overall progress runs 0 to
 * 60 for download, 60 to 70 for backup, 70 to 80 for deletion and 80 to 100 for copying.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.IO.Compression;
using System.Windows.Forms;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Security.Cryptography;

namespace selvovio
{
    /// <summary>
    /// 업데이트 시스템
    /// </summary>
    public class Updater : IDisposable
    {
        /// <summary>
        /// Holds scheme, host and port only, as returned by NormalizeAllowedServerUrl; every
        /// request URL is built by appending "/api/..." to it.
        /// </summary>
        private readonly string _serverUrl;
        /// <summary>
        /// Trimmed application name; it is escaped into request URLs and, through MakeSafeFileName,
        /// used to name the log file.
        /// </summary>
        private readonly string _appName;
        /// <summary>
        /// Sent to the server in the check request body; it is also written to the log header but
        /// never compared locally.
        /// </summary>
        private readonly string _currentVersion;
        private readonly string _applicationPath;
        /// <summary>
        /// Folder that holds the application file; its top level is what gets backed up, deleted
        /// and replaced, and it also holds the log and update_none.list.
        /// </summary>
        private readonly string _applicationDirectory;
        /// <summary>
        /// Shared by the check request and the package download, and released by Dispose.
        /// </summary>
        private readonly WebClient _webClient;
        /// <summary>
        /// Lives in the application folder; its file name is added to every exclusion list, so
        /// updating never deletes the log being written.
        /// </summary>
        private readonly string _logFilePath;

        /// <summary>
        /// Receives phase messages; during ExecuteUpdate it is raised from a thread-pool thread
        /// rather than the caller's thread.
        /// </summary>
        public event Action<string> StatusChanged;
        /// <summary>
        /// Receives 0 to 100 for the whole run; values are clamped by RaiseOverallProgress.
        /// </summary>
        public event Action<int> OverallProgressChanged;
        /// <summary>
        /// Forwards the WebClient's raw download event unchanged, including byte counts, before the
        /// overall percentage is derived.
        /// </summary>
        public event DownloadProgressChangedEventHandler DownloadProgressChanged;
        /// <summary>
        /// Reports 0 to 100 for the backup pass and then again for the deletion pass, because both
        /// call ReportPhaseProgress with the delete-phase flag.
        /// </summary>
        public event Action<int> DeleteProgressChanged;
        /// <summary>
        /// Reports 0 to 100 while staged files are copied into the application folder.
        /// </summary>
        public event Action<int> CopyProgressChanged;

        /// <summary>
        /// Rejects null, empty or whitespace-only arguments with ArgumentNullException, then fixes
        /// the server URL, paths and log location; apart from URL parsing, no network or file
        /// access happens here.
        /// </summary>
        public Updater(string serverUrl, string appName, string currentVersion, string applicationPath)
        {
            if (string.IsNullOrWhiteSpace(serverUrl))
                throw new ArgumentNullException(nameof(serverUrl));

            if (string.IsNullOrWhiteSpace(appName))
                throw new ArgumentNullException(nameof(appName));

            if (string.IsNullOrWhiteSpace(currentVersion))
                throw new ArgumentNullException(nameof(currentVersion));

            if (string.IsNullOrWhiteSpace(applicationPath))
                throw new ArgumentNullException(nameof(applicationPath));

            // Throws a plain Exception for a malformed URL, a non-HTTP(S) scheme or a host outside
            // AllowedUpdateHosts, so a bad configuration fails at construction.
            _serverUrl = NormalizeAllowedServerUrl(serverUrl);
            _appName = appName.Trim();
            _currentVersion = currentVersion.Trim();
            _applicationPath = applicationPath;
            _applicationDirectory = Path.GetDirectoryName(_applicationPath);
            // For an app name such as "my:app" this gives "my_app_update.log" inside the
            // application folder.
            _logFilePath = Path.Combine(_applicationDirectory, MakeSafeFileName(_appName) + "_update.log");

            // UTF-8 makes UploadStringTaskAsync encode the JSON body and decode the response text
            // as UTF-8.
            _webClient = new WebClient { Encoding = System.Text.Encoding.UTF8 };

            // 다운로드 진행은 내려받는 파일 본문이 몇 퍼 받았는지만 표시합니다.
            // 백업/삭제/복사는 아래 파일 적용 단계에서 별도로 보고합니다.
            _webClient.DownloadProgressChanged += (s, e) =>
            {
                if (DownloadProgressChanged != null)
                    DownloadProgressChanged(s, e);

                // Clamped before scaling, so the overall figure stays within 0 to 60; for example,
                // 50 percent downloaded gives (int)(50 * 0.60) = 30 overall.
                int p = e.ProgressPercentage;
                if (p < 0) p = 0;
                if (p > 100) p = 100;

                // 전체 진행률은 다운로드 구간 60%로만 계산합니다.
                int overall = (int)(p * 0.60);
                RaiseOverallProgress(overall);
            };
        }

        /// <summary>
        /// Hosts accepted by NormalizeAllowedServerUrl, compared case-insensitively with Uri.Host;
        /// a new update server needs its host name or IP text listed here.
        /// </summary>
        private static readonly string[] AllowedUpdateHosts = new[]
        {
            "203.0.113.10",
            "update.example"
        };

        // 설정 파일의 서버 주소는 허용된 업데이트 서버로만 제한합니다.
        private static string NormalizeAllowedServerUrl(string serverUrl)
        {
            // Relative or unparsable strings fail here.
            if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out Uri uri))
            {
                throw new Exception("업데이트 서버 주소가 올바르지 않습니다.");
            }

            // Only http and https pass; file, ftp and any other scheme are refused.
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                throw new Exception("허용되지 않는 업데이트 서버 주소입니다.");
            }

            // Uri.Host carries no port, so any port on an allowed host is accepted.
            string host = uri.Host;
            for (int i = 0; i < AllowedUpdateHosts.Length; i++)
            {
                if (string.Equals(host, AllowedUpdateHosts[i], StringComparison.OrdinalIgnoreCase))
                {
                    return uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
                }
            }

            // Reached only when no listed host matched.
            throw new Exception("허용되지 않는 업데이트 서버입니다: " + host);
        }

        // 버전은 URL 경로에 들어가므로 경로 이탈·쿼리 삽입 문자를 제거해 최소화합니다.
        private static string SanitizeVersion(string version)
        {
            // Empty or whitespace returns an empty string, which PerformUpdateAsync treats as a
            // missing version and rejects.
            if (string.IsNullOrWhiteSpace(version))
            {
                return "";
            }

            // Trims, then removes every "..", "/" and "\" in that order, so " ../1.2.3 " becomes
            // "1.2.3" and "..." leaves a single "."; the caller still escapes the result with
            // Uri.EscapeDataString.
            version = version.Trim()
                .Replace("..", "")
                .Replace("/", "")
                .Replace("\\", "");
            return version;
        }

        // 서버의 명확한 HTTP 401을 사용자가 구분하기 쉬운 메시지로 변환합니다.
        private static Exception TranslateWebException(WebException ex, string action)
        {
            // A null input yields null; the download handler relies on this and falls back to the
            // original exception with "??".
            if (ex == null) return null;

            // A response is present when the server answered with an HTTP error status;
            // connection, name-resolution and timeout failures have none and fall through to the
            // message-based text.
            var response = ex.Response as HttpWebResponse;
            if (response != null)
            {
                // A 401 becomes a message saying the app name is wrong or the app is private; any
                // other status becomes the action plus its numeric code, for example 404.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    return new Exception(action + "이 거부되었습니다. 앱 이름이 잘못되었거나 비공개 앱입니다.");
                }
                return new Exception(action + string.Format(" 실패: HTTP {0}", (int)response.StatusCode));
            }

            return new Exception(action + " 실패: " + ex.Message);
        }

        /// <summary>
        /// Reads up to four bytes and accepts the file when the first two are 'P' and 'K', the ZIP
        /// header signature; it does not open the archive, so deeper damage only surfaces in
        /// ExtractZipToStaging.
        /// </summary>
        private static bool LooksLikeZip(string filePath)
        {
            using (FileStream fs = File.OpenRead(filePath))
            {
                byte[] hdr = new byte[4];
                int n = fs.Read(hdr, 0, hdr.Length);
                return n >= 2 && hdr[0] == (byte)'P' && hdr[1] == (byte)'K';
            }
        }

        /// <summary>
        /// Checks run cheapest first: existence and at least 4 bytes, exact size when the server
        /// sent a positive fileSize, ZIP signature, then the SHA-256 hash; each failure throws, and
        /// PerformUpdateAsync then deletes the download and its temp folder.
        /// </summary>
        private void VerifyDownloadedPackage(string downloadPath, UpdateInfo updateInfo)
        {
            var fi = new FileInfo(downloadPath);
            if (!fi.Exists || fi.Length < 4)
            {
                throw new Exception("다운로드된 파일이 비어 있습니다.");
            }
            // A fileSize of 0 or less skips the size comparison, which leaves the checksum as the
            // only length check.
            if (updateInfo.fileSize > 0 && fi.Length != updateInfo.fileSize)
            {
                throw new Exception("업데이트 파일 크기가 서버 정보와 다릅니다.");
            }
            if (!LooksLikeZip(downloadPath))
            {
                throw new Exception("zip 형식 업데이트만 설치합니다.");
            }
            if (!VerifyChecksum(downloadPath, updateInfo.checksum))
            {
                WriteLog("[오류] 체크섬 검증 실패");
                throw new Exception("업데이트 파일이 손상되었거나 위조되었습니다.");
            }
        }
        /// <summary>
        /// Replaces each character from Path.GetInvalidFileNameChars with '_' and trims the result;
        /// null or whitespace input gives "app".
        /// </summary>
        private static string MakeSafeFileName(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                return "app";

            // 파일명으로 사용할 수 없는 문자 제거(예: ":" -> "_")
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                fileName = fileName.Replace(c, '_');
            }

            return fileName.Trim();
        }
        /// <summary>
        /// 업데이트 상태 확인 및 적용
        /// </summary>
        /// <param name="confirmationCallback">사용자 확인 콜백 (true: 확인, false: 취소)</param>
        /// <returns>업데이트 성공 여부</returns>
        public async Task<bool> CheckAndUpdateAsync(Func<UpdateInfo, bool> confirmationCallback)
        {
            // Any exception from the check, the callback or the update itself is logged and
            // rethrown, so callers must catch; a false result means no update was applied and no
            // error occurred.
            try
            {
                RaiseStatus("업데이트 정보를 확인하는 중입니다...");
                // InitLog overwrites the previous log, so each call starts a fresh file; the
                // status event above fires before the log exists.
                InitLog();

                // 1단계: 업데이트 확인 API 호출
                string checkUrl = string.Format("{0}/api/{1}/check-update", _serverUrl, Uri.EscapeDataString(_appName));

                // Serialized by Json.NET as {"currentVersion":"..."}, with the property name
                // exactly as written.
                var requestData = new
                {
                    currentVersion = _currentVersion
                };

                string jsonPayload = JsonConvert.SerializeObject(requestData);
                // The check endpoint receives JSON, so the content type is set on the shared
                // WebClient before posting.
                _webClient.Headers[HttpRequestHeader.ContentType] = "application/json";

                string jsonResponse;
                try
                {
                    jsonResponse = await _webClient.UploadStringTaskAsync(new Uri(checkUrl), "POST", jsonPayload);
                }
                catch (WebException ex)
                {
                    // HTTP errors become readable messages; the outer catch then logs and rethrows
                    // them.
                    throw TranslateWebException(ex, "업데이트 확인");
                }
                // A body that is not JSON makes Json.NET throw, which the outer catch logs and
                // rethrows; a literal "null" body deserializes to null and is handled below.
                UpdateCheckResponse updateCheck = JsonConvert.DeserializeObject<UpdateCheckResponse>(jsonResponse);

                // A server-declared failure returns false instead of throwing.
                if (updateCheck == null || !updateCheck.success)
                {
                    RaiseStatus("업데이트 서버 응답이 올바르지 않습니다.");
                    return false;
                }

                // 2단계: 업데이트 필요 여부 확인
                if (!updateCheck.needsUpdate || updateCheck.updateInfo == null)
                {
                    WriteLog("업데이트 불필요 - 이미 최신 버전입니다.");
                    RaiseStatus("이미 최신 버전을 사용 중입니다.");
                    // Completion is reported so a progress bar ends full even though nothing was
                    // downloaded.
                    RaiseOverallProgress(100);
                    return false;
                }

                // 3단계: 사용자 확인
                if (confirmationCallback != null && !confirmationCallback(updateCheck.updateInfo))
                {
                    RaiseStatus("사용자가 업데이트를 취소했습니다.");
                    return false;
                }

                WriteLog(string.Format("업데이트 발견 - 새 버전: {0}, 파일: {1}",
                    updateCheck.updateInfo.version, updateCheck.updateInfo.fileName));

                // 4단계: 업데이트 실행
                return await PerformUpdateAsync(updateCheck.updateInfo);
            }
            catch (Exception ex)
            {
                // Only the message is logged, not the stack trace.
                WriteLog("[오류] 업데이트 중 예외 발생: " + ex.Message);
                throw;
            }
        }
        /// <summary>
        /// Reads update_none.list from the application folder and adds top-level names to the two
        /// exclusion lists; a missing or unreadable file leaves them unchanged.
        /// </summary>
        private void LoadExcludeList(string appDir, List<string> excludeFileNames, List<string> excludeDirNames)
        {
            string listFile = Path.Combine(appDir, "update_none.list");
            if (!File.Exists(listFile))
            {
                return;
            }

            try
            {
                string[] lines = File.ReadAllLines(listFile, System.Text.Encoding.UTF8);
                foreach (string raw in lines)
                {
                    string line = raw.Trim();

                    // 빈 줄, 공백만 있는 줄은 무시
                    if (string.IsNullOrEmpty(line)) continue;

                    // 행 맨 앞이 '#' 인 줄은 주석으로 무시(필요 없는 줄 표시)
                    if (line.StartsWith("#")) continue;

                    // A '*' or '?' switches the line to pattern matching against items that exist
                    // now; otherwise the line is taken as a literal name.
                    bool hasWildcard = (line.IndexOf('*') >= 0) || (line.IndexOf('?') >= 0);

                    // 폴더 표시는 끝에 '\' 를 붙이지 않음 → 트레일링 '\' 제거
                    string noTrail = line.TrimEnd(new[] { '\\', '/' });

                    if (!hasWildcard)
                    {
                        // 와일드카드 없음 → 폴더인지 확인
                        string full = Path.Combine(appDir, noTrail);

                        // A literal name that is an existing folder becomes a folder exclusion;
                        // anything else, including a folder that does not exist yet, becomes a
                        // file-name exclusion, so "logs\" for a missing folder is recorded as the
                        // file name "logs".
                        if (Directory.Exists(full))
                        {
                            // Duplicates are skipped case-insensitively, so each name appears
                            // once.
                            if (!ListContainsIgnoreCase(excludeDirNames, noTrail))
                                excludeDirNames.Add(noTrail);
                        }
                        else
                        {
                            if (!ListContainsIgnoreCase(excludeFileNames, noTrail))
                                excludeFileNames.Add(noTrail);
                        }
                    }
                    else
                    {
                        // 와일드카드가 포함된 줄 → 파일과 폴더 모두에 적용

                        // 1) 파일에 적용
                        try
                        {
                            // The pattern is expanded only against current top-level files, so it
                            // excludes just what exists at this moment; a pattern that
                            // Directory.GetFiles refuses throws and is ignored by the empty catch.
                            string[] files = Directory.GetFiles(appDir, line, SearchOption.TopDirectoryOnly);
                            foreach (string fullPath in files)
                            {
                                string itemName = Path.GetFileName(fullPath);
                                if (!string.IsNullOrEmpty(itemName) &&
                                    !ListContainsIgnoreCase(excludeFileNames, itemName))
                                {
                                    excludeFileNames.Add(itemName);
                                }
                            }
                        }
                        catch
                        {
                        }

                        // 2) 폴더에 적용
                        try
                        {
                            // The same pattern is applied to top-level folders, so "cache*" can
                            // exclude both a file and a folder.
                            string[] dirs = Directory.GetDirectories(appDir, line, SearchOption.TopDirectoryOnly);
                            foreach (string fullDir in dirs)
                            {
                                string dirName = Path.GetFileName(fullDir);
                                if (!string.IsNullOrEmpty(dirName) &&
                                    !ListContainsIgnoreCase(excludeDirNames, dirName))
                                {
                                    excludeDirNames.Add(dirName);
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
                // update_none.list 읽기 오류는 무시하고 그냥 진행
            }
        }

        /// <summary>
        /// Extracts every archive entry except excluded file names into a freshly emptied staging
        /// folder and returns the number of files written; any entry whose path would leave the
        /// staging folder throws InvalidDataException before the application folder is touched.
        /// </summary>
        private int ExtractZipToStaging(string zipFilePath, string stagingDir, List<string> excludeFileNames)
        {
            // Starting from an empty folder keeps leftovers from being counted or copied.
            TryDeleteDirectory(stagingDir);
            Directory.CreateDirectory(stagingDir);

            // Zip Slip 방지를 위해 반드시 stagingDir 하위만 허용
            string stagingFull = Path.GetFullPath(stagingDir).TrimEnd(Path.DirectorySeparatorChar);
            int extracted = 0;

            using (ZipArchive archive = ZipFile.OpenRead(zipFilePath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Exclusion matches the last path segment at any depth, so "bin/update.exe" is
                    // skipped just like "update.exe"; trailing slashes are trimmed, so folder
                    // entries are checked by their folder name.
                    string leaf = Path.GetFileName(entry.FullName.TrimEnd('\\', '/'));
                    if (!string.IsNullOrEmpty(leaf) && ListContainsIgnoreCase(excludeFileNames, leaf))
                    {
                        continue; // 제외 목록에 있는 파일은 스테이징에서 제외
                    }

                    // The ZIP separator '/' is turned into the platform separator before
                    // validation; a null FullName becomes empty and is rejected.
                    string rel = (entry.FullName ?? "").Replace('/', Path.DirectorySeparatorChar);
                    // Any "..", a rooted path or a ':' rejects the whole package; the ".." test is
                    // textual, so a file named "a..b.txt" is rejected as well.
                    if (string.IsNullOrWhiteSpace(rel) || rel.Contains("..") || Path.IsPathRooted(rel) || rel.IndexOf(':') >= 0)
                    {
                        throw new InvalidDataException("ZIP 경로가 올바르지 않습니다: " + entry.FullName);
                    }

                    // Second check on the resolved absolute path: with stagingFull "C:\T\staging"
                    // the target must begin with "C:\T\staging\" or equal it, which also rules out
                    // a sibling such as "C:\T\staging2".
                    string targetPath = Path.GetFullPath(Path.Combine(stagingDir, rel));
                    if (!targetPath.StartsWith(stagingFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(targetPath, stagingFull, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("ZIP 경로가 올바르지 않습니다: " + entry.FullName);
                    }

                    // An entry with an empty Name is a folder entry such as "dir/"; it creates the
                    // folder but is not counted.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(targetPath); // 디렉터리
                        continue;
                    }

                    string parent = Path.GetDirectoryName(targetPath);
                    if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                    // Passing true lets a later entry with the same path overwrite a file written
                    // by an earlier one.
                    entry.ExtractToFile(targetPath, true);
                    extracted++;
                }
            }

            WriteLog("staging 완료: " + stagingDir);
            // A result of zero makes ExecuteUpdate abort before the backup step.
            return extracted;
        }

        /// <summary>
        /// Copies every deletable top-level file into backup\files and every deletable top-level
        /// folder, recursively, into backup\dirs, using the same exclusion rules as the later
        /// deletion so RestoreBackup can put back what ApplyStagedFiles removes; progress maps to
        /// 60 to 70 overall.
        /// </summary>
        private void BackupCurrentVersion(string appDir, string backupDir, List<string> excludeFileNames, List<string> excludeDirNames)
        {
            TryDeleteDirectory(backupDir);
            Directory.CreateDirectory(backupDir);
            string filesBackup = Path.Combine(backupDir, "files");
            string dirsBackup = Path.Combine(backupDir, "dirs");
            Directory.CreateDirectory(filesBackup);
            Directory.CreateDirectory(dirsBackup);

            var filesToBackup = GetDeletableFiles(appDir, excludeFileNames);
            var dirsToBackup = GetDeletableDirectories(appDir, excludeDirNames);
            int total = filesToBackup.Count + dirsToBackup.Count;
            int done = 0;
            // With nothing to back up, the phase is reported complete and overall progress jumps
            // to 70.
            if (total == 0)
            {
                RaiseDeleteProgress(100);
                RaiseOverallProgress(70);
                return;
            }

            foreach (string f in filesToBackup)
            {
                // Files are stored flat by name, which works because only top-level files are
                // collected.
                File.Copy(f, Path.Combine(filesBackup, Path.GetFileName(f)), true);
                done++;
                // For example, 3 of 4 items done gives delete-phase 75 and overall 60 + (int)(0.75
                // * 10) = 67.
                ReportPhaseProgress(done, total, true, 60, 10);
            }
            foreach (string d in dirsToBackup)
            {
                CopyDirectory(d, Path.Combine(dirsBackup, Path.GetFileName(d)));
                done++;
                ReportPhaseProgress(done, total, true, 60, 10);
            }
        }

        /// <summary>
        /// Deletes the deletable top-level files and folders, then copies every staged file into
        /// the application folder under its relative path; any failure throws to ExecuteUpdate,
        /// which restores the backup.
        /// </summary>
        private void ApplyStagedFiles(string appDir, string stagingDir, List<string> excludeFileNames, List<string> excludeDirNames)
        {
            // Recomputed with the same exclusions BackupCurrentVersion used, so what is removed
            // matches what was backed up.
            var filesToRemove = GetDeletableFiles(appDir, excludeFileNames);
            var dirsToRemove = GetDeletableDirectories(appDir, excludeDirNames);
            int removeTotal = filesToRemove.Count + dirsToRemove.Count;
            int removeDone = 0;

            if (removeTotal == 0)
            {
                RaiseDeleteProgress(100);
            }
            else
            {
                foreach (string f in filesToRemove)
                {
                    // A locked or read-only file makes File.Delete throw, which aborts the apply
                    // and triggers the restore.
                    if (File.Exists(f)) File.Delete(f);
                    removeDone++;
                    // Deletion maps to 70 to 80 overall.
                    ReportPhaseProgress(removeDone, removeTotal, true, 70, 10);
                }
                foreach (string d in dirsToRemove)
                {
                    if (Directory.Exists(d)) Directory.Delete(d, true);
                    removeDone++;
                    ReportPhaseProgress(removeDone, removeTotal, true, 70, 10);
                }
            }

            // AllDirectories collects files in nested staged folders; empty staged folders are not
            // recreated because only files are listed.
            string[] stagedFiles = Directory.GetFiles(stagingDir, "*", SearchOption.AllDirectories);
            int copyTotal = stagedFiles.Length;
            int copyDone = 0;
            // This throws after the old files are gone, so ExecuteUpdate's restore puts them back.
            if (copyTotal == 0) throw new Exception("staging 폴더에 파일이 없습니다.");

            foreach (string sourceFile in stagedFiles)
            {
                // Every staged path starts with stagingDir, so cutting its length leaves a
                // relative path such as "sub\app.dll", which is joined to appDir.
                string rel = sourceFile.Substring(stagingDir.Length).TrimStart(Path.DirectorySeparatorChar);
                string dest = Path.Combine(appDir, rel);
                string destDir = Path.GetDirectoryName(dest);
                if (!string.IsNullOrEmpty(destDir)) Directory.CreateDirectory(destDir);
                File.Copy(sourceFile, dest, true);
                copyDone++;
                // Copying maps to 80 to 100 overall.
                ReportPhaseProgress(copyDone, copyTotal, false, 80, 20);
            }
        }

        /// <summary>
        /// Clears the application folder's deletable top-level items, whatever a partial apply left
        /// there, then copies backup\files and backup\dirs back in; an exception here propagates
        /// from ExecuteUpdate's catch in place of the original one.
        /// </summary>
        private void RestoreBackup(string appDir, string backupDir, List<string> excludeFileNames, List<string> excludeDirNames)
        {
            foreach (string f in GetDeletableFiles(appDir, excludeFileNames))
            {
                if (File.Exists(f)) File.Delete(f);
            }
            foreach (string d in GetDeletableDirectories(appDir, excludeDirNames))
            {
                if (Directory.Exists(d)) Directory.Delete(d, true);
            }

            string filesBackup = Path.Combine(backupDir, "files");
            if (Directory.Exists(filesBackup))
            {
                foreach (string f in Directory.GetFiles(filesBackup, "*", SearchOption.TopDirectoryOnly))
                {
                    File.Copy(f, Path.Combine(appDir, Path.GetFileName(f)), true);
                }
            }
            string dirsBackup = Path.Combine(backupDir, "dirs");
            if (Directory.Exists(dirsBackup))
            {
                foreach (string d in Directory.GetDirectories(dirsBackup, "*", SearchOption.TopDirectoryOnly))
                {
                    CopyDirectory(d, Path.Combine(appDir, Path.GetFileName(d)));
                }
            }
        }

        /// <summary>
        /// Lists top-level files of appDir whose names are not excluded; nothing in subfolders is
        /// considered.
        /// </summary>
        private List<string> GetDeletableFiles(string appDir, List<string> excludeFileNames)
        {
            var list = new List<string>();
            foreach (string fullPath in Directory.GetFiles(appDir, "*", SearchOption.TopDirectoryOnly))
            {
                string fileName = Path.GetFileName(fullPath);
                string ext = Path.GetExtension(fullPath);
                bool skip = ListContainsIgnoreCase(excludeFileNames, fileName);
                // For example, "user.set" or "A.SET" is never backed up or deleted, whatever the
                // exclusion list says.
                if (!string.IsNullOrEmpty(ext) && ext.Equals(".set", StringComparison.OrdinalIgnoreCase))
                {
                    skip = true; // 사용자 설정 파일 보호
                }
                if (!skip) list.Add(fullPath);
            }
            return list;
        }

        /// <summary>
        /// Lists top-level folders whose names are not in the folder exclusion list; nothing below
        /// the top level is filtered.
        /// </summary>
        private List<string> GetDeletableDirectories(string appDir, List<string> excludeDirNames)
        {
            var list = new List<string>();
            foreach (string fullDir in Directory.GetDirectories(appDir, "*", SearchOption.TopDirectoryOnly))
            {
                string dirName = Path.GetFileName(fullDir);
                if (!ListContainsIgnoreCase(excludeDirNames, dirName)) list.Add(fullDir);
            }
            return list;
        }

        /// <summary>
        /// Creates all subfolders first, so empty ones are kept, then copies each file to the same
        /// relative path and overwrites existing files; destination content missing from the source
        /// stays in place.
        /// </summary>
        private void CopyDirectory(string sourceDir, string destinationDir)
        {
            Directory.CreateDirectory(destinationDir);
            foreach (string d in Directory.GetDirectories(sourceDir, "*", SearchOption.AllDirectories))
            {
                string rel = d.Substring(sourceDir.Length).TrimStart(Path.DirectorySeparatorChar);
                Directory.CreateDirectory(Path.Combine(destinationDir, rel));
            }
            foreach (string f in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
            {
                string rel = f.Substring(sourceDir.Length).TrimStart(Path.DirectorySeparatorChar);
                string dest = Path.Combine(destinationDir, rel);
                string parent = Path.GetDirectoryName(dest);
                if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                File.Copy(f, dest, true);
            }
        }

        /// <summary>
        /// Converts done/total into a 0–100 phase percentage for the delete or copy event and maps
        /// the same fraction into the overall range starting at overallBase; a total below 1 is
        /// treated as 1 to avoid division by zero.
        /// </summary>
        private void ReportPhaseProgress(int done, int total, bool deletePhase, int overallBase, int overallRange)
        {
            if (total < 1) total = 1;
            int local = (int)((double)done / total * 100);
            if (deletePhase) RaiseDeleteProgress(local);
            else RaiseCopyProgress(local);
            RaiseOverallProgress(overallBase + (int)((double)done / total * overallRange));
        }

        /// <summary>
        /// Recursively removes a folder if it exists and swallows every error, so cleanup never
        /// replaces the result of the update.
        /// </summary>
        private void TryDeleteDirectory(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Requires a non-empty sanitized version and a checksum, confirms the application folder
        /// is writable, downloads the package into a new temp folder, verifies it, then runs
        /// ExecuteUpdate on a worker thread; it returns true only after that finishes without
        /// throwing.
        /// </summary>
        private async Task<bool> PerformUpdateAsync(UpdateInfo updateInfo)
        {
            if (updateInfo == null)
                throw new ArgumentNullException(nameof(updateInfo));

            string version = SanitizeVersion(updateInfo.version);
            if (string.IsNullOrEmpty(version))
            {
                throw new Exception("최신 버전 정보가 없습니다.");
            }
            // Refusing here means nothing is downloaded when the server gives no hash to check
            // against.
            if (string.IsNullOrWhiteSpace(updateInfo.checksum))
            {
                throw new Exception("업데이트 파일 검증값(checksum)이 없습니다. 설치하지 않습니다.");
            }

            // Fails before any download when the folder cannot take a new file, for example a
            // protected install location.
            EnsureWritableTargetDirectory();

            RaiseStatus("업데이트 패키지 다운로드 준비 중...");

            // A GUID-named folder per run keeps runs apart; it holds the zip, staging and backup,
            // and ExecuteUpdate deletes it at the end.
            string tempDir = Path.Combine(Path.GetTempPath(), "AppUpdate_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);

            string downloadPath = Path.Combine(tempDir, "update-package.zip");
            // The URL uses the sanitized version, for example
            // ".../api/MyApp/download/version/1.2.3".
            string downloadUrl = string.Format(
                "{0}/api/{1}/download/version/{2}",
                _serverUrl,
                Uri.EscapeDataString(_appName),
                Uri.EscapeDataString(version));

            RaiseStatus("업데이트 패키지 다운로드 중...");
            try
            {
                // Download progress events drive overall progress from 0 to 60 through the
                // constructor's handler.
                await _webClient.DownloadFileTaskAsync(new Uri(downloadUrl), downloadPath);
            }
            catch (Exception dex)
            {
                WriteLog("[오류] 다운로드 실패: " + dex.Message);
                try { Directory.Delete(tempDir, true); } catch { }
                // Non-web errors, for which TranslateWebException returns null, are rethrown
                // unchanged.
                throw TranslateWebException(dex as WebException, "다운로드") ?? dex;
            }
            WriteLog("다운로드 완료: " + downloadPath);
            RaiseStatus("다운로드 파일 검증 중...");
            try
            {
                VerifyDownloadedPackage(downloadPath, updateInfo);
            }
            catch
            {
                // Both deletions swallow their own errors, and the verification exception is
                // rethrown unchanged.
                try { File.Delete(downloadPath); } catch { }
                try { Directory.Delete(tempDir, true); } catch { }
                throw;
            }
            WriteLog("체크섬 검증 성공");

            RaiseStatus("기존 파일 정리 및 새 버전 적용 중...");
            // Task.Run keeps the file work off the caller's thread, so status and progress
            // handlers are invoked from a thread-pool thread during this step.
            await Task.Run(() => { ExecuteUpdate(downloadPath, tempDir); });

            RaiseOverallProgress(100);
            RaiseStatus("업데이트 적용을 완료했습니다.");
            WriteLog("=== 업데이트 적용 완료 ===");

            return true;
        }

        /// <summary>
        /// 파일의 SHA256 체크섬 검증
        /// </summary>
        private bool VerifyChecksum(string filePath, string expectedChecksum)
        {
            // A missing expected value counts as a mismatch.
            if (string.IsNullOrWhiteSpace(expectedChecksum))
                return false;

            using (SHA256 sha256 = SHA256.Create())
            using (FileStream fileStream = File.OpenRead(filePath))
            {
                byte[] hashBytes = sha256.ComputeHash(fileStream);
                // BitConverter gives text such as "AB-01-..."; removing the dashes and
                // lower-casing yields a 64-character hex string such as "ab01...".
                string actualChecksum = BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
                // The expected value is trimmed and compared case-insensitively, so upper-case hex
                // from the server also matches.
                return string.Equals(actualChecksum, expectedChecksum.Trim(), StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// 리스트 안에 값(대소문자 무시)이 있는지 확인
        /// </summary>
        private static bool ListContainsIgnoreCase(List<string> list, string value)
        {
            foreach (string s in list)
            {
                if (string.Equals(s, value, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// 삭제/백업 단계 진행률 보고
        /// </summary>
        private void RaiseDeleteProgress(int value)
        {
            // Clamps to 0..100 and copies the handler to a local before the null check, so
            // unsubscribing in between cannot cause a null call; handler exceptions are swallowed.
            if (value < 0) value = 0;
            if (value > 100) value = 100;
            Action<int> handler = DeleteProgressChanged;
            if (handler != null)
            {
                try { handler(value); }
                catch { /* UI 갱신 실패로 업데이트가 중단되지 않음 */ }
            }
        }

        /// <summary>
        /// 복사 단계 진행률 보고
        /// </summary>
        private void RaiseCopyProgress(int value)
        {
            // Same clamping and local-copy pattern as RaiseDeleteProgress, applied to the copy
            // event.
            if (value < 0) value = 0;
            if (value > 100) value = 100;
            Action<int> handler = CopyProgressChanged;
            if (handler != null)
            {
                try { handler(value); }
                catch { /* UI 갱신 실패로 업데이트가 중단되지 않음 */ }
            }
        }

        /// <summary>
        /// ZIP 파일 해제 및 파일 교체
        /// </summary>
        private void ExecuteUpdate(string zipFilePath, string workingRoot)
        {
            // Runs staging, backup and apply in that order; by the time the backup starts, the
            // package has extracted cleanly, and deletion starts only after the backup exists.
            string appDir = _applicationDirectory;
            string stagingDir = Path.Combine(workingRoot, "staging");
            string backupDir = Path.Combine(workingRoot, "backup");

            // 업데이터 자신과 로그 파일 등은 항상 제외합니다.
            var exclFiles = new List<string>
            {
                "update.exe",
                "update.exe.config",
                "Newtonsoft.Json.dll",
                "update_none.list",
                Path.GetFileName(_logFilePath)
            };
            // Folder exclusions come only from update_none.list.
            var exclDirs = new List<string>();

            // 제외 목록 파일 로드
            LoadExcludeList(appDir, exclFiles, exclDirs);
            // Set only after the backup completes. A failure during staging or backup leaves the
            // application folder untouched, because backup only copies, so no restore is attempted
            // then.
            bool backupDone = false;

            try
            {
                // Both phase bars start at zero.
                RaiseDeleteProgress(0);
                RaiseCopyProgress(0);

                // 파일을 바로 지우기 전에 전체 ZIP을 먼저 임시 폴더에 풀어 검증합니다.
                // 검증이 끝나야 앱 폴더 교체를 시작하므로 ZIP 손상 시 기존 런타임을 보존합니다.
                RaiseStatus("업데이트 패키지를 임시 폴더에서 검증 중입니다...");
                int extractedCount = ExtractZipToStaging(zipFilePath, stagingDir, exclFiles);
                // A package whose entries are all folders or excluded files yields zero and aborts
                // here.
                if (extractedCount < 1)
                    throw new Exception("ZIP 패키지에 복사할 파일이 없습니다.");

                // 검증된 staging을 만든 뒤 기존 파일을 백업 폴더로 복사합니다.
                // 삭제 실패/복사 실패 시에도 전체 업데이트 실패로 처리합니다.
                RaiseStatus("기존 버전을 백업 중입니다...");
                BackupCurrentVersion(appDir, backupDir, exclFiles, exclDirs);
                backupDone = true;

                RaiseStatus("새 버전 파일 적용 중입니다...");
                ApplyStagedFiles(appDir, stagingDir, exclFiles, exclDirs);
                WriteLog(string.Format("staging 파일 {0}개를 적용했습니다.", extractedCount));
            }
            catch (Exception ex)
            {
                WriteLog("[오류] 업데이트 적용 실패: " + ex.Message);
                // A restore runs only for failures in ApplyStagedFiles, and the original exception
                // is then rethrown so the caller still sees the failure.
                if (backupDone)
                {
                    RaiseStatus("업데이트 실패. 백업 복구 중입니다...");
                    RestoreBackup(appDir, backupDir, exclFiles, exclDirs);
                    WriteLog("백업 복구 완료");
                }
                throw;
            }
            finally
            {
                // 다운로드 zip과 staging/backup 모두 App 폴더 밖의 임시 폴더에 둡니다.
                RaiseStatus("임시 파일 정리 중입니다...");
                // Runs on success and on failure alike and removes the zip, staging and backup;
                // the backup is gone once this method returns.
                TryDeleteDirectory(workingRoot);
            }
        }

        /// <summary>
        /// ZIP 파일 해제 및 파일 교체
        /// </summary>
        private void ExecuteUpdate(string zipFilePath)
        {
            // Single-pass variant: builds the same exclusions inline, deletes deletable top-level
            // items without a backup, then extracts every archive entry straight into appDir.
            // Per-item failures are counted and logged instead of thrown, so it returns normally
            // even when some files were not replaced.
            string appDir = _applicationDirectory;

            // ----- 제외 대상 로드 -----
            var exclFiles = new List<string>
            {
                "update.exe",
                "update.exe.config",
                "Newtonsoft.Json.dll",
                "update_none.list",
                Path.GetFileName(_logFilePath)
            };
            var exclDirs = new List<string>();

            // Parsed with the same rules as LoadExcludeList: blank and '#' lines skipped, literal
            // names checked against existing folders, wildcards expanded against top-level items.
            string listFile = Path.Combine(appDir, "update_none.list");
            if (File.Exists(listFile))
            {
                try
                {
                    string[] lines = File.ReadAllLines(listFile, System.Text.Encoding.UTF8);// 파일 전체 읽기 (UTF-8)
                    foreach (string raw in lines)
                    {
                        string line = raw.Trim();

                        // 빈 줄, 공백만 있는 줄은 무시
                        if (string.IsNullOrEmpty(line)) continue;

                        // 행 맨 앞이 '#' 인 줄은 주석으로 무시(필요 없는 줄 표시)
                        if (line.StartsWith("#")) continue;

                        bool hasWildcard = (line.IndexOf('*') >= 0) || (line.IndexOf('?') >= 0);

                        // 폴더 표기는 '\' 제거해 정규화 (ex. "설정파일\" -> "설정파일")
                        string noTrail = line.TrimEnd(new[] { '\\', '/' });

                        if (!hasWildcard)
                        {
                            // 그냥 파일명 그대로면 파일 또는 폴더로 처리
                            string full = Path.Combine(appDir, noTrail);

                            if (Directory.Exists(full))
                            {
                                if (!ListContainsIgnoreCase(exclDirs, noTrail))
                                    exclDirs.Add(noTrail);
                            }
                            else
                            {
                                if (!ListContainsIgnoreCase(exclFiles, noTrail))
                                    exclFiles.Add(noTrail);
                            }
                        }
                        else
                        {
                            // 와일드카드(*, ?) 있으면 파일과 폴더 모두에 적용
                            try
                            {
                                // 파일 먼저 처리
                                string[] files = Directory.GetFiles(appDir, line, SearchOption.TopDirectoryOnly);
                                foreach (string fullPath in files)
                                {
                                    string name = Path.GetFileName(fullPath);
                                    if (!string.IsNullOrEmpty(name) && !ListContainsIgnoreCase(exclFiles, name))
                                    {
                                        exclFiles.Add(name);
                                    }
                                }
                            }
                            catch
                            {
                            }

                            try
                            {
                                // 폴더에도 같은 패턴 적용
                                string[] dirs = Directory.GetDirectories(appDir, line, SearchOption.TopDirectoryOnly);
                                foreach (string fullPath in dirs)
                                {
                                    string name = Path.GetFileName(fullPath);
                                    if (!string.IsNullOrEmpty(name) && !ListContainsIgnoreCase(exclDirs, name))
                                    {
                                        exclDirs.Add(name);
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            // ----- 1) 기존 파일/폴더 스캔 -----
            string[] allFiles = Directory.GetFiles(appDir, "*", SearchOption.TopDirectoryOnly);
            var filesToRemove = new List<string>();
            foreach (string fullPath in allFiles)
            {
                string fileName = Path.GetFileName(fullPath);
                string ext = Path.GetExtension(fullPath);

                bool skip = ListContainsIgnoreCase(exclFiles, fileName);
                // Same ".set" protection as GetDeletableFiles.
                if (!string.IsNullOrEmpty(ext) && ext.Equals(".set", StringComparison.OrdinalIgnoreCase))
                {
                    skip = true; // 사용자 설정 파일 보호
                }

                if (!skip)
                    filesToRemove.Add(fullPath);
            }

            string[] allDirs = Directory.GetDirectories(appDir, "*", SearchOption.TopDirectoryOnly);
            var dirsToRemove = new List<string>();
            foreach (string fullPath in allDirs)
            {
                string dirName = Path.GetFileName(fullPath);
                if (ListContainsIgnoreCase(exclDirs, dirName))
                    continue;

                dirsToRemove.Add(fullPath);
            }

            // ----- 2) ZIP 파일 정보 파악 -----
            int totalEntries = 0;
            using (ZipArchive archive = ZipFile.OpenRead(zipFilePath))
            {
                // The entry count, folder entries included, sizes the copy phase before anything
                // is deleted.
                totalEntries = archive.Entries.Count;
            }

            int totalRemoveCount = filesToRemove.Count + dirsToRemove.Count;
            // The guard avoids division by zero; the delete bar is later set to 100 explicitly.
            if (totalRemoveCount < 1)
                totalRemoveCount = 1; // 0으로 나누기 방지

            int removeDone = 0;
            RaiseDeleteProgress(0);

            // 전체 진행률: 삭제 + 복사 단계를 60~100% 구간에 매핑
            int totalSteps = filesToRemove.Count + dirsToRemove.Count + totalEntries;
            if (totalSteps <= 0)
                totalSteps = 1;
            int doneSteps = 0;
            int baseOverall = 60;
            int overallRange = 40;
            // Maps doneSteps/totalSteps onto 60..100; for example, 5 of 10 steps gives 60 +
            // (int)(0.5 * 40) = 80. The lambda reads doneSteps when invoked, so it reflects the
            // latest count.
            Action reportOverall = () =>
            {
                double ratio = (double)doneSteps / totalSteps;
                int overall = baseOverall + (int)(ratio * overallRange);
                if (overall < baseOverall) overall = baseOverall;
                if (overall > 100) overall = 100;
                RaiseOverallProgress(overall);
            };

            int fileDeleteOk = 0;
            int fileDeleteFail = 0;
            int dirDeleteOk = 0;
            int dirDeleteFail = 0;
            int extractOk = 0;
            int extractFail = 0;

            WriteLog(string.Format("삭제 대상: 파일 {0}개, 폴더 {1}개", filesToRemove.Count, dirsToRemove.Count));

            // ----- 3) 기존 파일/폴더 삭제 -----
            RaiseStatus("기존 파일 삭제 중...");
            foreach (string fullFile in filesToRemove)
            {
                try
                {
                    // A failure is logged and counted, and the loop moves on to the next file.
                    File.Delete(fullFile);
                    fileDeleteOk++;
                    WriteLog("[삭제 성공] " + Path.GetFileName(fullFile));
                }
                catch (Exception ex)
                {
                    fileDeleteFail++;
                    WriteLog("[삭제 실패] " + Path.GetFileName(fullFile) + " - " + ex.Message);
                }

                removeDone++;
                doneSteps++;
                int local = (int)((double)removeDone / totalRemoveCount * 100); // 삭제 단계 내부 % (0~100)
                RaiseDeleteProgress(local);
                reportOverall();
                // Each item adds a 5 ms pause, so 1,000 deletions add about 5 seconds.
                System.Threading.Thread.Sleep(5);
            }

            RaiseStatus("기존 폴더 삭제 중...");
            foreach (string fullDir in dirsToRemove)
            {
                try
                {
                    Directory.Delete(fullDir, true);
                    dirDeleteOk++;
                    WriteLog("[폴더삭제 성공] " + Path.GetFileName(fullDir));
                }
                catch (Exception ex)
                {
                    dirDeleteFail++;
                    WriteLog("[폴더삭제 실패] " + Path.GetFileName(fullDir) + " - " + ex.Message);
                }

                removeDone++;
                doneSteps++;
                int local = (int)((double)removeDone / totalRemoveCount * 100);
                RaiseDeleteProgress(local);
                reportOverall();
                System.Threading.Thread.Sleep(5);
            }

            RaiseDeleteProgress(100); // 삭제 단계 완료

            int copyTotal = totalEntries;
            if (copyTotal < 1)
                copyTotal = 1; // 0으로 나누기 방지

            int copyDone = 0;
            RaiseCopyProgress(0);

            // ----- 4) ZIP 새 파일 복사 / 폴더 생성 -----
            WriteLog(string.Format("ZIP 압축 해제 시작 - 엔트리 {0}개", totalEntries));
            RaiseStatus("새 파일 복사 중...");

            using (ZipArchive archive = ZipFile.OpenRead(zipFilePath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string target = Path.Combine(appDir, entry.FullName);

                    // 상위 폴더 생성
                    string parentDir = Path.GetDirectoryName(target);
                    // This covers folder entries too: "sub/" joined to appDir has the parent
                    // "appDir\sub", so the folder itself is created here.
                    if (!string.IsNullOrEmpty(parentDir) && !Directory.Exists(parentDir))
                    {
                        Directory.CreateDirectory(parentDir);
                    }

                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        // ZIP 안의 '폴더 엔트리' → 디렉터리 생성만
                        copyDone++;
                        doneSteps++;
                        int local = (int)((double)copyDone / copyTotal * 100);
                        RaiseCopyProgress(local);
                        reportOverall();
                    }
                    else
                    {
                        // 파일 하나가 실패해도 나머지 복사를 계속 시도합니다.
                        try
                        {
                            if (File.Exists(target))
                            {
                                // Deleting first means a locked file fails here and is counted as
                                // an extraction failure.
                                File.Delete(target); // 기존 파일 삭제 시도
                            }

                            entry.ExtractToFile(target, true);
                            extractOk++;
                            WriteLog("[추출 성공] " + entry.FullName);
                        }
                        catch (Exception ex)
                        {
                            extractFail++;
                            WriteLog("[추출 실패] " + entry.FullName + " - " + ex.Message);
                        }

                        copyDone++;
                        doneSteps++;
                        int local = (int)((double)copyDone / copyTotal * 100);
                        RaiseCopyProgress(local);
                        reportOverall();
                        System.Threading.Thread.Sleep(5);
                    }
                }
            }

            RaiseCopyProgress(100); // 복사 단계 완료

            WriteLog(string.Format(
                "--- 결과 요약 --- 파일삭제: 성공 {0} / 실패 {1}, 폴더삭제: 성공 {2} / 실패 {3}, 파일추출: 성공 {4} / 실패 {5}",
                fileDeleteOk, fileDeleteFail, dirDeleteOk, dirDeleteFail, extractOk, extractFail));

            // Failures only add a warning line; the method still completes without throwing.
            if (fileDeleteFail > 0 || dirDeleteFail > 0 || extractFail > 0)
            {
                WriteLog("[경고] 일부 작업이 실패했습니다. 상세 내용은 위 로그를 확인하세요.");
            }

            // 임시 zip 파일/폴더 제거
            RaiseStatus("임시 파일 정리 중...");
            try
            {
                // The zip's folder is the per-run temp folder and is deleted as a whole.
                string tempDir = Path.GetDirectoryName(zipFilePath);
                if (!string.IsNullOrEmpty(tempDir) && Directory.Exists(tempDir))
                {
                    Directory.Delete(tempDir, true);
                }
            }
            catch
            {
                // 임시 폴더 삭제 실패는 무시
            }
        }
        /// <summary>
        /// Writes and deletes a GUID-named probe file in the application folder; either failure is
        /// rethrown as an Exception with the original as InnerException.
        /// </summary>
        private void EnsureWritableTargetDirectory()
        {
            string probe = Path.Combine(_applicationDirectory, ".update_write_probe_" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllText(probe, "write-check", System.Text.Encoding.ASCII);
                File.Delete(probe);
            }
            catch (Exception ex)
            {
                throw new Exception("업데이트 대상 폴더에 파일 쓰기/삭제가 불가능합니다.", ex);
            }
        }

        /// <summary>
        /// 로그 파일 초기화
        /// </summary>
        private void InitLog()
        {
            // WriteAllText replaces any earlier log, so the file holds only the latest run,
            // starting with app name, current version and folder.
            try
            {
                File.WriteAllText(
                    _logFilePath,
                    string.Format("=== 업데이트 로그 시작: {0} ==={1}앱: {2}, 현재 버전: {3}, 경로: {4}{1}",
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                        Environment.NewLine,
                        _appName,
                        _currentVersion,
                        _applicationDirectory),
                    System.Text.Encoding.UTF8);
            }
            catch
            {
                // 로그 파일 기록 실패는 업데이트 중단 사유가 아님
            }
        }

        /// <summary>
        /// 로그 메시지 기록
        /// </summary>
        private void WriteLog(string message)
        {
            try
            {
                // Each line is prefixed with local time in "yyyy-MM-dd HH:mm:ss"; the file is
                // opened and closed per message, so lines written before a failure are already on
                // disk.
                string line = string.Format("[{0}] {1}{2}",
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), message, Environment.NewLine);
                File.AppendAllText(_logFilePath, line, System.Text.Encoding.UTF8);
            }
            catch
            {
                // 로그 파일 기록 실패는 업데이트 중단 사유가 아님
            }
        }

        /// <summary>
        /// 상태 메시지 발생
        /// </summary>
        private void RaiseStatus(string msg)
        {
            // The handler is copied to a local before the check, and its exceptions are swallowed.
            Action<string> handler = StatusChanged;
            if (handler != null)
            {
                try { handler(msg); }
                catch { /* UI 갱신 실패로 업데이트가 중단되지 않음 */ }
            }
        }

        /// <summary>
        /// 전체 진행률 발생 (0~100)
        /// </summary>
        private void RaiseOverallProgress(int value)
        {
            // Out-of-range values are clamped, so 105 is reported as 100 and -3 as 0.
            if (value < 0) value = 0;
            if (value > 100) value = 100;
            Action<int> handler = OverallProgressChanged;
            if (handler != null)
            {
                try { handler(value); }
                catch { /* UI 갱신 실패로 업데이트가 중단되지 않음 */ }
            }
        }

        /// <summary>
        /// After this, the shared WebClient is disposed and no further check or download should be
        /// attempted.
        /// </summary>
        public void Dispose()
        {
            if (_webClient != null)
                _webClient.Dispose();
        }
    }
}
