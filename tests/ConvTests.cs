using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace NortaLix.Tests
{
    public class ConvTests : IDisposable
    {
        /// <summary>
        /// This folder is shared by every test, not made per instance, so each test sets up or
        /// removes FFmpeg itself.
        /// </summary>
        static readonly string FFmpegDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg");
        readonly string media = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "nortalix-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(media, true);
        }

        static void Uninstall()
        {
            // Removing FFmpeg makes the converter offer the install button again.
            if (Directory.Exists(FFmpegDir))
                Directory.Delete(FFmpegDir, true);
        }

        [Fact]
        public void InstallShowsTheChoiceAndLaterStartsGoStraightToIt()
        {
            Uninstall();
            using (var window = Ui.Open("conv"))
            {
                var messages = Ui.AnswerDialogs(window, null);
                Ui.Find<Button>(window, "Установить FFmpeg").PerformClick();
                var video = Ui.Find<Button>(window, "Видео");
                Ui.WaitFor(() => video.Visible);
                Assert.True(File.Exists(Path.Combine(FFmpegDir, "bin", "ffmpeg.exe")));
                Assert.Equal(new[] { "✅ FFmpeg установлен в папку: ffmpeg\\bin" }, messages);
                Assert.True(Ui.Find<Button>(window, "Фото").Visible);
            }
            // A second window checks that the install persists: the choice is shown at once,
            // without the install button.
            using (var window = Ui.Open("conv"))
            {
                Assert.True(Ui.Find<Button>(window, "Видео").Visible);
                Assert.False(Ui.Find<Button>(window, "Установить FFmpeg").Visible);
            }
        }

        [Fact]
        public void FailedDownloadBringsTheInstallButtonBack()
        {
            Uninstall();
            // Saved so finally can restore it; Convert reads the same variable to unpack FFmpeg.
            string link = Environment.GetEnvironmentVariable("NORTALIX_FFMPEG_URL");
            // A local file URI that does not exist makes the download fail without any network
            // access.
            Environment.SetEnvironmentVariable("NORTALIX_FFMPEG_URL", new Uri(Path.Combine(media, "missing.zip")).AbsoluteUri);
            try
            {
                using (var window = Ui.Open("conv"))
                {
                    var messages = Ui.AnswerDialogs(window, null);
                    var install = Ui.Find<Button>(window, "Установить FFmpeg");
                    install.PerformClick();
                    Ui.WaitFor(() => messages.Count == 1);
                    Assert.StartsWith("Ошибка загрузки: ", messages[0]);
                    // After a failure the install button must be offered again so the user can
                    // retry.
                    Assert.True(install.Visible);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("NORTALIX_FFMPEG_URL", link);
            }
        }

        [Fact]
        public void VideoConvertsToAnotherFormat()
        {
            string clip = Path.Combine(media, "clip.mp4");
            // Built with the ffmpeg on PATH; duration 2 at 10 frames per second gives the
            // 00:00:02.00 checked below.
            Assert.Equal(0, Ui.Run("ffmpeg", "-v error -f lavfi -i testsrc=duration=2:size=64x64:rate=10 -pix_fmt yuv420p \"" + clip + "\""));
            string info = Convert("Видео", "Загрузить видео", clip, "avi");
            Assert.Contains("Длительность: 00:00:02.00", info);

            // A file that FFmpeg cannot read is reported as an error, not as a finished conversion.
            string broken = Path.Combine(media, "broken.mp4");
            File.WriteAllText(broken, "not a video");
            Convert("Видео", "Загрузить видео", broken, "avi", false);
        }

        [Fact]
        public void PhotoConvertsToAnotherFormat()
        {
            string picture = Path.Combine(media, "picture.png");
            Assert.Equal(0, Ui.Run("ffmpeg", "-v error -f lavfi -i color=red:size=32x32 -frames:v 1 \"" + picture + "\""));
            string info = Convert("Фото", "Загрузить фото", picture, "jpg");
            Assert.Contains("Расширение: png", info);
        }

        // Loads the file in the converter with FFmpeg installed and converts it to the first format
        // offered, which must be the expected one; returns the file's information as shown. With
        // converts false, FFmpeg must fail and the failure be reported, with no output file.
        string Convert(string choice, string load, string file, string format, bool converts = true)
        {
            // If FFmpeg is absent, the archive named by NORTALIX_FFMPEG_URL is unpacked straight
            // into ffmpeg\bin, so that variable must hold a file URI.
            if (!File.Exists(Path.Combine(FFmpegDir, "bin", "ffmpeg.exe")))
                new FastZip().ExtractZip(new Uri(Environment.GetEnvironmentVariable("NORTALIX_FFMPEG_URL")).LocalPath, Path.Combine(FFmpegDir, "bin"), null);
            string output = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NortaLixF", Path.GetFileNameWithoutExtension(file) + "." + format);
            // Removes any output left by an earlier run, so the existence checks below reflect
            // only this conversion.
            File.Delete(output);

            using (var window = Ui.Open("conv"))
            {
                var messages = Ui.AnswerDialogs(window, file);
                Ui.Find<Button>(window, choice).PerformClick();
                Ui.Find<Button>(window, load).PerformClick();
                Ui.WaitFor(() => messages.Count == 1);
                Assert.Equal("Файл загружен: " + Path.GetFileName(file), messages[0]);
                var formats = Ui.All(window).OfType<ComboBox>().Single();
                Assert.Equal(format, formats.SelectedItem);
                // The file's own format must not be offered as a target.
                Assert.DoesNotContain(Path.GetExtension(file).TrimStart('.'), formats.Items.Cast<string>());
                string info = Ui.Find<Label>(window, "📁 Название: " + Path.GetFileName(file)).Text;

                Ui.Find<Button>(window, "Конвертировать").PerformClick();
                Ui.WaitFor(() => messages.Count == 2);
                if (!converts)
                {
                    Assert.StartsWith("Ошибка конвертации: FFmpeg завершился с кодом ", messages[1]);
                    Assert.False(File.Exists(output));
                    return info;
                }
                Assert.Equal("Конвертация завершена! Выходной файл: " + output, messages[1]);
                Assert.Equal("Конвертация завершена", Ui.Find<Label>(window, "Конвертация").Text);
                // Every visible progress bar must show 100 once conversion ends.
                Assert.All(Ui.All(window).OfType<ProgressBar>().Where(bar => bar.Visible), bar => Assert.Equal(100, bar.Value));
                // An ffprobe exit code of 0 confirms the output file is readable media.
                Assert.Equal(0, Ui.Run("ffprobe", "-v error \"" + output + "\""));
                return info;
            }
        }
    }
}
