using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using Xunit;

namespace NortaLix.Tests
{
    public class CheckTests : IDisposable
    {
        const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
        /// <summary>
        /// Each test instance gets its own directory under the temp folder, because xUnit creates a
        /// new instance per test; Dispose removes it.
        /// </summary>
        readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "nortalix-" + Guid.NewGuid().ToString("N"))).FullName;
        /// <summary>
        /// Kept so Dispose can put back the working directory that the scan test moves into root.
        /// </summary>
        readonly string workDir = Environment.CurrentDirectory;

        public void Dispose()
        {
            // Restored before the delete, because the working directory may still point at root's
            // "work" folder.
            Environment.CurrentDirectory = workDir;
            Directory.Delete(root, true);
        }

        string Make(string name, string text)
        {
            string path = Path.Combine(root, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        static string Hex(HashAlgorithm algorithm, string file)
        {
            return BitConverter.ToString(algorithm.ComputeHash(File.ReadAllBytes(file))).Replace("-", "");
        }

        [Fact]
        public void ScanGivesEachFileItsVerdict()
        {
            Make("one/photo.JPG", "image");
            Make("one/eicar.com", Eicar);
            string byMd5 = Make("one/sub/md5.bin", "known by MD5");
            string bySha1 = Make("two/sha1.bin", "known by SHA-1");
            Make("two/plain.bin", "plain");
            // The checker reads hash.txt from the working directory.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(root, "work")).FullName;
            // The MD5 entry is lowercase and the SHA-1 entry has a leading space. Both files must
            // still be reported as known ("-"), so the list has to match either hash regardless of
            // case and surrounding whitespace.
            File.WriteAllLines("hash.txt", new[] { Hex(MD5.Create(), byMd5).ToLowerInvariant(), " " + Hex(SHA1.Create(), bySha1) });

            // The unreadable "missing" folder sits between two real ones. It must be reported
            // without stopping the scan of "two".
            using (var window = Ui.Open(Path.Combine(root, "one"), Path.Combine(root, "missing"), Path.Combine(root, "two")))
            {
                var shown = Ui.Record(Ui.Find<Label>(window, "Результаты сканирования:"));
                var launch = Ui.Find<Button>(window, "Запуск");
                launch.PerformClick();
                // The launch button is hidden while a scan runs, so its return marks the end.
                Ui.WaitFor(() => launch.Visible);

                Assert.Contains(shown, t => t.Contains("Ошибка доступа к каталогу " + Path.Combine(root, "missing") + "\\: "));
                Func<string, string> verdict = name => shown.First(t => t.Contains(name));
                Assert.StartsWith("Пропущен файл: ", verdict("photo.JPG"));
                Assert.EndsWith("photo.JPG (не проверяется) ", verdict("photo.JPG"));
                Assert.EndsWith("eicar.com Файл заражен вирусом! ", verdict("eicar.com"));
                Assert.EndsWith("md5.bin - ", verdict("md5.bin"));
                Assert.EndsWith("sha1.bin - ", verdict("sha1.bin"));
                Assert.EndsWith("plain.bin + ", verdict("plain.bin"));
                Assert.Contains(shown, t => t.Contains(Path.Combine(root, "two") + "\\ завершена."));
                // Five files in "one" and "two"; the skipped photo still counts, and "missing"
                // adds none.
                Assert.Equal("Проверка: 5/5", Ui.Find<Label>(window, "Проверка: ").Text);
                Assert.Equal("Осталось примерно: 00:00:00", Ui.Find<Label>(window, "Осталось").Text);
            }
        }

        [Fact]
        public void StopEndsTheScan()
        {
            // Forty files keep the scan busy in "one" when Stop is pressed, so late.bin in "two"
            // must never be reached.
            for (int i = 0; i < 40; i++)
                Make("one/file" + i + ".bin", "x");
            Make("two/late.bin", "x");

            using (var window = Ui.Open(Path.Combine(root, "one"), Path.Combine(root, "two")))
            {
                var output = Ui.Find<Label>(window, "Результаты сканирования:");
                var shown = Ui.Record(output);
                var launch = Ui.Find<Button>(window, "Запуск");
                launch.PerformClick();
                Ui.WaitFor(() => shown.Any(t => t.Contains("file")));
                Ui.Find<Button>(window, "Стоп").PerformClick();
                Ui.WaitFor(() => output.Text.StartsWith("Сканирование прервано пользователем."));

                Assert.True(launch.Visible);
                Assert.DoesNotContain(shown, t => t.Contains("late.bin"));
            }
        }

        [Fact]
        public void EmptyListScansNothing()
        {
            using (var window = Ui.Open())
            {
                var launch = Ui.Find<Button>(window, "Запуск");
                launch.PerformClick();
                Ui.WaitFor(() => launch.Visible);
                // With no folders the scan still finishes, and the counter reads 0/0.
                Assert.Equal("Проверка: 0/0", Ui.Find<Label>(window, "Проверка: ").Text);
            }
        }

        [Fact]
        public void FileThatCannotBeOpenedForWritingIsLocked()
        {
            string file = Make("one/fixed.bin", "x");
            // Root may open any file for writing, but not an immutable one.
            Assert.Equal(0, Ui.Run("chattr", "+i \"" + file + "\""));
            try
            {
                using (var window = Ui.Open(Path.Combine(root, "one")))
                {
                    var shown = Ui.Record(Ui.Find<Label>(window, "Результаты сканирования:"));
                    var launch = Ui.Find<Button>(window, "Запуск");
                    launch.PerformClick();
                    Ui.WaitFor(() => launch.Visible);
                    Assert.Contains(shown, t => t.StartsWith("Файл заблокирован или используется: ") && t.Contains("fixed.bin"));
                    // A locked file is reported but still counted as checked.
                    Assert.Equal("Проверка: 1/1", Ui.Find<Label>(window, "Проверка: ").Text);
                }
            }
            finally
            {
                // Clearing the flag in finally lets Dispose delete root even when an assertion
                // failed.
                Ui.Run("chattr", "-i \"" + file + "\"");
            }
        }
    }
}
