using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace selvovio.Tests
{
    [Collection("stub")]
    public class UpdaterTests
    {
        private const string UpToDate = "이미 최신 버전을 사용 중입니다.";
        private readonly StubServer _stub;

        public UpdaterTests(StubServer stub)
        {
            _stub = stub;
        }

        private static string NewApp()
        {
            return "app" + Guid.NewGuid().ToString("N");
        }

        private static string NewAppFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "app_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "olddir"));
            File.WriteAllText(Path.Combine(dir, "old.txt"), "old");
            File.WriteAllText(Path.Combine(dir, "olddir", "old.dll"), "old");
            return dir;
        }

        private static Updater NewUpdater(string app, string dir)
        {
            return new Updater(StubServer.ServerUrl, app, "1.0.0", Path.Combine(dir, "update.exe"));
        }

        private string AddRelease(string app, string version, params string[] entryNames)
        {
            string zipPath = _stub.ReleasePath(app, version);
            using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                foreach (string name in entryNames)
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                        writer.Write("new " + name);
                }
            }
            return zipPath;
        }

        // 로그 파일을 뺀 폴더 내용(상대 경로와 파일 내용)
        private static string Snapshot(string dir)
        {
            var sb = new StringBuilder();
            foreach (string path in Directory.GetFileSystemEntries(dir, "*", SearchOption.AllDirectories).OrderBy(p => p))
            {
                if (path.EndsWith("_update.log")) continue;
                sb.Append(path.Substring(dir.Length)).Append('=');
                if (File.Exists(path)) sb.Append(File.ReadAllText(path));
                sb.Append('\n');
            }
            return sb.ToString();
        }

        [Fact]
        public async Task UpToDateLeavesFolderAlone()
        {
            string app = NewApp();
            AddRelease(app, "1.0.0", "main.txt");
            string dir = NewAppFolder();
            string before = Snapshot(dir);
            var statuses = new List<string>();
            using (Updater updater = NewUpdater(app, dir))
            {
                updater.StatusChanged += statuses.Add;
                Assert.False(await updater.CheckAndUpdateAsync(info => true));
            }
            Assert.Contains(UpToDate, statuses);
            Assert.Equal(before, Snapshot(dir));
        }

        [Fact]
        public async Task UnknownAppIsRefusedByServer()
        {
            using (Updater updater = NewUpdater(NewApp(), NewAppFolder()))
            {
                var ex = await Assert.ThrowsAsync<Exception>(() => updater.CheckAndUpdateAsync(info => true));
                Assert.Equal("업데이트 확인이 거부되었습니다. 앱 이름이 잘못되었거나 비공개 앱입니다.", ex.Message);
            }
        }

        [Fact]
        public void ServerOffAllowedListIsRefused()
        {
            var ex = Assert.Throws<Exception>(() =>
                new Updater("http://127.0.0.1:" + _stub.Port, NewApp(), "1.0.0", Path.Combine(NewAppFolder(), "update.exe")));
            Assert.Equal("허용되지 않는 업데이트 서버입니다: 127.0.0.1", ex.Message);
        }

        [Fact]
        public async Task AnsweringNoChangesNothing()
        {
            string app = NewApp();
            AddRelease(app, "1.1.0", "main.txt");
            string dir = NewAppFolder();
            string before = Snapshot(dir);
            using (Updater updater = NewUpdater(app, dir))
            {
                Assert.False(await updater.CheckAndUpdateAsync(info => false));
            }
            Assert.Equal(before, Snapshot(dir));
        }

        [Fact]
        public async Task FullUpdateReplacesAllButProtectedFiles()
        {
            string app = NewApp();
            AddRelease(app, "1.1.0", "main.txt", "sub/lib.txt");
            string dir = NewAppFolder();
            Directory.CreateDirectory(Path.Combine(dir, "keep"));
            File.WriteAllText(Path.Combine(dir, "keep", "keep.txt"), "kept");
            File.WriteAllText(Path.Combine(dir, "user.set"), "kept");
            File.WriteAllText(Path.Combine(dir, "data.dat"), "kept");
            File.WriteAllText(Path.Combine(dir, "update_none.list"), "# 보존 목록\nkeep\n*.dat\n");
            var overall = new List<int>();
            var copy = new List<int>();
            bool result;
            using (Updater updater = NewUpdater(app, dir))
            {
                updater.OverallProgressChanged += overall.Add;
                updater.CopyProgressChanged += copy.Add;
                result = await updater.CheckAndUpdateAsync(info => true);
            }

            Assert.True(result);
            Assert.Equal("new main.txt", File.ReadAllText(Path.Combine(dir, "main.txt")));
            Assert.Equal("new sub/lib.txt", File.ReadAllText(Path.Combine(dir, "sub", "lib.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "old.txt")));
            Assert.False(Directory.Exists(Path.Combine(dir, "olddir")));
            Assert.Equal("kept", File.ReadAllText(Path.Combine(dir, "keep", "keep.txt")));
            Assert.Equal("kept", File.ReadAllText(Path.Combine(dir, "user.set")));
            Assert.Equal("kept", File.ReadAllText(Path.Combine(dir, "data.dat")));
            Assert.EndsWith("=== 업데이트 적용 완료 ===", File.ReadAllText(Path.Combine(dir, app + "_update.log")).TrimEnd());
            Assert.Contains(100, overall);
            Assert.Contains(100, copy);
        }

        [Fact]
        public async Task EntryClimbingOutIsRefused()
        {
            string app = NewApp();
            AddRelease(app, "1.1.0", "main.txt", "../evil.txt");
            string dir = NewAppFolder();
            string before = Snapshot(dir);
            using (Updater updater = NewUpdater(app, dir))
            {
                await Assert.ThrowsAsync<InvalidDataException>(() => updater.CheckAndUpdateAsync(info => true));
            }
            Assert.Equal(before, Snapshot(dir));
        }

        [Fact]
        public async Task FailedBackupLeavesFolderAlone()
        {
            string app = NewApp();
            AddRelease(app, "1.1.0", "main.txt");
            string dir = NewAppFolder();
            string before = Snapshot(dir);
            using (new FileStream(Path.Combine(dir, "old.txt"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            using (Updater updater = NewUpdater(app, dir))
            {
                await Assert.ThrowsAnyAsync<IOException>(() => updater.CheckAndUpdateAsync(info => true));
            }
            Assert.Equal(before, Snapshot(dir));
        }

        [Fact]
        public async Task ReleaseThatIsNotZipIsRefused()
        {
            string app = NewApp();
            File.WriteAllText(_stub.ReleasePath(app, "1.1.0"), "this is not a zip file");
            string dir = NewAppFolder();
            string before = Snapshot(dir);
            using (Updater updater = NewUpdater(app, dir))
            {
                var ex = await Assert.ThrowsAsync<Exception>(() => updater.CheckAndUpdateAsync(info => true));
                Assert.Equal("zip 형식 업데이트만 설치합니다.", ex.Message);
            }
            Assert.Equal(before, Snapshot(dir));
        }

        [Fact]
        public async Task ReleaseChangedAfterCheckFailsChecksum()
        {
            string app = NewApp();
            string zipPath = AddRelease(app, "1.1.0", "main.txt");
            string dir = NewAppFolder();
            string before = Snapshot(dir);
            using (Updater updater = NewUpdater(app, dir))
            {
                var ex = await Assert.ThrowsAsync<Exception>(() => updater.CheckAndUpdateAsync(info =>
                {
                    byte[] bytes = File.ReadAllBytes(zipPath);
                    bytes[bytes.Length - 1] ^= 0xFF;
                    File.WriteAllBytes(zipPath, bytes);
                    return true;
                }));
                Assert.Equal("업데이트 파일이 손상되었거나 위조되었습니다.", ex.Message);
            }
            Assert.Equal(before, Snapshot(dir));
        }

        [Fact]
        public void WindowShowsUpToDateStatus()
        {
            string app = NewApp();
            AddRelease(app, "1.0.0", "main.txt");
            string dir = NewAppFolder();
            string status = null;
            var thread = new Thread(() =>
            {
                var form = new UpdateForm(StubServer.ServerUrl, app, "1.0.0", Path.Combine(dir, "update.exe"));
                Control label = form.Controls.Find("statusLabel", true).Single();
                DateTime deadline = DateTime.Now.AddSeconds(30);
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (s, e) =>
                {
                    status = label.Text;
                    if (status == UpToDate || DateTime.Now > deadline)
                    {
                        timer.Stop();
                        form.Close();
                    }
                };
                timer.Start();
                Application.Run(form);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(60000));
            Assert.Equal(UpToDate, status);
        }
    }
}
