using Guna.UI2.WinForms;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NortaLix
{
    public class conv : Form
    {
        private Guna2Button installButton;
        private Guna2ProgressBar progressBar;
        private Guna2HtmlLabel statusLabel;
        private Guna2Button videoButton;
        private Guna2Button photoButton;
        private Guna2Button loadVideoButton;
        private Guna2ProgressBar fileLoadProgressBar;
        private Guna2ComboBox formatComboBox;
        private Guna2HtmlLabel fileInfoLabel;
        private Guna2Button convertButton;
        private Guna2ProgressBar conversionProgressBar;
        private Guna2HtmlLabel conversionStatusLabel;
        private Guna2Button loadImageButton;
        private string loadedVideoPath;
        private string loadedImagePath;

        private const string FFmpegDownloadLink = "https://downloads.example/ffmpeg/ffmpeg.zip";
        private bool isInstalled = false;
        private string ffmpegPath;
        private Process ffmpegProcess;

        public conv()
        {
            InitializeComponent();
            this.Load += new EventHandler(conv_Load);
        }

        private void InitializeComponent()
        {
            this.Text = "Установка FFmpeg";
            this.Size = new System.Drawing.Size(420, 250);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.MinimizeBox = false;


            installButton = new Guna2Button
            {
                Text = "Установить FFmpeg",
                Size = new System.Drawing.Size(200, 40),
                Location = new System.Drawing.Point(100, 30)
            };
            installButton.Click += async (s, e) => await InstallFFmpeg();

            conversionProgressBar = new Guna2ProgressBar
            {
                Size = new System.Drawing.Size(180, 10),
                Location = new System.Drawing.Point(400, 195),
                Visible = false
            };
            this.Controls.Add(conversionProgressBar);

            conversionStatusLabel = new Guna2HtmlLabel
            {
                Size = new System.Drawing.Size(180, 10),
                Location = new System.Drawing.Point(30, 220),
                Visible = false,
                TextAlignment = System.Drawing.ContentAlignment.MiddleCenter,
                Text = ""
            };
            this.Controls.Add(conversionStatusLabel);

            fileInfoLabel = new Guna2HtmlLabel
            {
                Size = new System.Drawing.Size(300, 120),
                Location = new System.Drawing.Point(30, 260),
                Visible = false,
                AutoSize = false,
                TextAlignment = System.Drawing.ContentAlignment.TopLeft,
                Font = new System.Drawing.Font("Segoe UI", 9F)
            };
            this.Controls.Add(fileInfoLabel);

            progressBar = new Guna2ProgressBar
            {
                Size = new System.Drawing.Size(350, 20),
                Location = new System.Drawing.Point(30, 90),
                Visible = false
            };

            statusLabel = new Guna2HtmlLabel
            {
                Text = "Нажмите для установки FFmpeg",
                AutoSize = false,
                Size = new System.Drawing.Size(350, 20),
                Location = new System.Drawing.Point(30, 120),
                TextAlignment = System.Drawing.ContentAlignment.MiddleCenter,
            };

            videoButton = new Guna2Button
            {
                Text = "Видео",
                Size = new System.Drawing.Size(180, 40),
                Location = new System.Drawing.Point(50, 100),
                Visible = false
            };
            videoButton.Click += VideoButton_Click;

            photoButton = new Guna2Button
            {
                Text = "Фото",
                Size = new System.Drawing.Size(180, 40),
                Location = new System.Drawing.Point(50, 150),
                Visible = false
            };
            photoButton.Click += PhotoButton_Click;

            loadVideoButton = new Guna2Button
            {
                Text = "Загрузить видео",
                Size = new System.Drawing.Size(180, 40),
                Location = new System.Drawing.Point(400, 50),
                Visible = false
            };
            loadVideoButton.Click += LoadVideoButton_Click;

            fileLoadProgressBar = new Guna2ProgressBar
            {
                Size = new System.Drawing.Size(180, 10),
                Location = new System.Drawing.Point(400, 95),
                Visible = false
            };

            formatComboBox = new Guna2ComboBox
            {
                Size = new System.Drawing.Size(180, 36),
                Location = new System.Drawing.Point(400, 120),
                Visible = false,
                DropDownStyle = ComboBoxStyle.DropDownList
            };

            convertButton = new Guna2Button
            {
                Text = "Конвертировать",
                Size = new System.Drawing.Size(180, 40),
                Location = new System.Drawing.Point(400, 150),
                Visible = false
            };
            convertButton.Click += ConvertButton_Click;

            loadImageButton = new Guna2Button
            {
                Text = "Загрузить фото",
                Size = new System.Drawing.Size(180, 40),
                Location = new System.Drawing.Point(400, 50),
                Visible = false
            };
            loadImageButton.Click += LoadPhotoButton_Click;


            this.Controls.Add(loadVideoButton);
            this.Controls.Add(fileLoadProgressBar);
            this.Controls.Add(formatComboBox);
            this.Controls.Add(convertButton);
            this.Controls.Add(loadImageButton);
            this.Controls.Add(installButton);
            this.Controls.Add(progressBar);
            this.Controls.Add(statusLabel);
            this.Controls.Add(videoButton);
            this.Controls.Add(photoButton);
        }

        private async Task InstallFFmpeg()
        {
            string zipFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg.zip");
            string extractPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg");
            string binPath = Path.Combine(extractPath, "bin");
            this.ffmpegPath = binPath;

            installButton.Enabled = false;
            installButton.Visible = false;
            progressBar.Visible = true;
            statusLabel.Text = "Загрузка FFmpeg...";

            using (WebClient client = new WebClient())
            {
                client.DownloadProgressChanged += (s, e) =>
                {
                    progressBar.Value = e.ProgressPercentage;
                    statusLabel.Text = $"Загружено: {e.ProgressPercentage}%";
                };

                try
                {
                    await client.DownloadFileTaskAsync(new Uri(Environment.GetEnvironmentVariable("NORTALIX_FFMPEG_URL") ?? FFmpegDownloadLink), zipFilePath);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Ошибка загрузки: " + ex.Message);
                    statusLabel.Text = "Ошибка загрузки FFmpeg.";
                    installButton.Enabled = true;
                    installButton.Visible = true;
                    return;
                }
            }

            try
            {
                if (!Directory.Exists(extractPath))
                {
                    Directory.CreateDirectory(extractPath);
                }

                using (FileStream fs = new FileStream(zipFilePath, FileMode.Open))
                { 
                    using (ZipFile zf = new ZipFile(fs))
                    {
                        foreach (ZipEntry zipEntry in zf)
                        {
                            if (!zipEntry.IsFile) continue;
                       
                            string fileName = Path.GetFileName(zipEntry.Name);
                            if (string.IsNullOrEmpty(fileName)) continue;
              
                            string destinationPath = Path.Combine(binPath, fileName);

                            string dir = Path.GetDirectoryName(destinationPath);
                            if (!Directory.Exists(dir))
                            {
                                Directory.CreateDirectory(dir);
                            }

                            using (var entryStream = zf.GetInputStream(zipEntry))
                            using (var fileStream = File.Create(destinationPath))
                            {
                                await entryStream.CopyToAsync(fileStream);
                            }
                        }
                    }
                }

                File.Delete(zipFilePath);

                statusLabel.Text = "FFmpeg успешно установлен!";
                MessageBox.Show("✅ FFmpeg установлен в папку: ffmpeg\\bin", "Готово", MessageBoxButtons.OK, MessageBoxIcon.Information);

                isInstalled = true;
                ShowMainUI();
            }
            catch (Exception ex)
            {
                statusLabel.Text = "Ошибка при извлечении.";
                MessageBox.Show("Ошибка извлечения: " + ex.Message);
                installButton.Enabled = true;
                installButton.Visible = true;
            }
        }

        private void ShowMainUI()
        {
            progressBar.Visible = false;
            installButton.Visible = false;
            statusLabel.Visible = false;

            this.Size = new System.Drawing.Size(700, 400);
            this.Text = "Конвертация main";
            this.CenterToScreen();

            videoButton.Visible = true;
            videoButton.Location = new System.Drawing.Point(50, 50);

            photoButton.Visible = true;
            photoButton.Location = new System.Drawing.Point(50, 100);
        }

        private async void LoadVideoButton_Click(object sender, EventArgs e)
        {
            var ofd = new OpenFileDialog();
            ofd.Title = "Выберите видеофайл";
            ofd.Filter = "Видео файлы|*.mp4;*.avi;*.mkv;*.mov;*.flv;*.webm;*.wmv;*.mpeg;*.mpg;*.3gp|Все файлы|*.*";

            if (ofd.ShowDialog() == DialogResult.OK)
            {
                loadedVideoPath = ofd.FileName;
                string currentExt = Path.GetExtension(loadedVideoPath).ToLower().TrimStart('.');
                string fileName = Path.GetFileName(loadedVideoPath);
                long fileSize = new FileInfo(loadedVideoPath).Length;

                string duration = "Неизвестно";
                try
                {
                    string durationStr = GetMediaDuration(loadedVideoPath);
                    if (!string.IsNullOrWhiteSpace(durationStr))
                    {
                        duration = durationStr;
                    }
                }
                catch { }

                fileLoadProgressBar.Visible = true;
                fileLoadProgressBar.Value = 0;

                fileInfoLabel.Visible = true;
                fileInfoLabel.Text =
                    $"📁 Название: {fileName}\n" +
                    $"📦 Размер: {(fileSize / 1024.0 / 1024.0):F2} МБ\n" +
                    $"🎞️ Расширение: {currentExt}\n" +
                    $"⏱️ Длительность: {duration}\n" +
                    $"⏳ Загрузка: 0%";


                Application.DoEvents();

                for (int i = 0; i <= 100; i += 5)
                {
                    fileLoadProgressBar.Value = i;
                    fileInfoLabel.Text =
                        $"📁 Название: {fileName}\n" +
                        $"📦 Размер: {(fileSize / 1024.0 / 1024.0):F2} МБ\n" +
                        $"🎞️ Расширение: {currentExt}\n" +
                        $"⏱️ Длительность: {duration}\n" +
                        $"⏳ Загрузка: {i}%";
                    Application.DoEvents();
                    await Task.Delay(100);
                }

                string[] videoFormats = new[] { "mp4", "avi", "mkv", "mov", "flv", "webm", "wmv", "mpeg", "mpg", "3gp" }
                    .Where(f => f != currentExt)
                    .ToArray();

                formatComboBox.Items.Clear();
                formatComboBox.Items.AddRange(videoFormats);  
                formatComboBox.SelectedIndex = 0;
                formatComboBox.Visible = true;

                convertButton.Visible = true;

                MessageBox.Show("Файл загружен: " + fileName, "Готово", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        private async Task<TimeSpan> GetVideoDurationAsync(string videoPath)
        {
            string ffprobePath = Path.Combine(ffmpegPath, "ffprobe.exe");

            Process process = new Process();
            process.StartInfo.FileName = ffprobePath;
            process.StartInfo.Arguments = $"-v error -show_entries format=duration -of default=noprint_wrappers=1:nokey=1 \"{videoPath}\"";
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;

            process.Start();

            string result = await process.StandardOutput.ReadToEndAsync();
            process.WaitForExit();

            if (double.TryParse(result.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double durationSeconds))
            {
                return TimeSpan.FromSeconds(durationSeconds);
            }

            return TimeSpan.Zero;
        }

        private async void ConvertButton_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(loadedVideoPath) && string.IsNullOrEmpty(loadedImagePath))
            {
                MessageBox.Show("Пожалуйста, загрузите файл перед конвертацией.");
                return;
            }

            string formatToConvert = formatComboBox.SelectedItem.ToString();
            string outputPath = "";
            string ffmpegArgs = "";

            if (!string.IsNullOrEmpty(loadedVideoPath))
            {
                outputPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NortaLixF", Path.GetFileNameWithoutExtension(loadedVideoPath) + "." + formatToConvert);
                ffmpegArgs = $"-y -i \"{loadedVideoPath}\" \"{outputPath}\"";
            }
            else if (!string.IsNullOrEmpty(loadedImagePath))
            {
                outputPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NortaLixF", Path.GetFileNameWithoutExtension(loadedImagePath) + "." + formatToConvert);
                ffmpegArgs = $"-y -i \"{loadedImagePath}\" \"{outputPath}\"";
            }

            string dir = Path.GetDirectoryName(outputPath);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            Process ffmpegProcess = new Process();
            ffmpegProcess.StartInfo.FileName = Path.Combine(ffmpegPath, "ffmpeg.exe");
            ffmpegProcess.StartInfo.Arguments = ffmpegArgs;
            ffmpegProcess.StartInfo.RedirectStandardOutput = true;
            ffmpegProcess.StartInfo.RedirectStandardError = true;
            ffmpegProcess.StartInfo.UseShellExecute = false;
            ffmpegProcess.StartInfo.CreateNoWindow = true;

            conversionProgressBar.Visible = true;
            conversionProgressBar.Value = 0;
            conversionStatusLabel.Visible = true;
            conversionStatusLabel.Text = "Конвертация...";

            ffmpegProcess.Start();
            ffmpegProcess.BeginErrorReadLine(); 

            Task progressTask = Task.Run(async () =>
            {
                while (!ffmpegProcess.HasExited)
                {
                    this.Invoke((MethodInvoker)(() =>
                    {
                        if (conversionProgressBar.Value < 90)
                        {
                            conversionProgressBar.Value = Math.Min(95, conversionProgressBar.Value + 5);
                        }
                    }));
                    await Task.Delay(100);
                }

                this.Invoke((MethodInvoker)(() =>
                {
                    conversionProgressBar.Value = 100;
                    conversionStatusLabel.Text = "Конвертация завершена";
                }));
            });

            await Task.Run(() => ffmpegProcess.WaitForExit());

            await progressTask;
            int exitCode = ffmpegProcess.ExitCode;
            ffmpegProcess.Dispose();

            if (exitCode != 0)
            {
                conversionStatusLabel.Text = "Ошибка конвертации";
                MessageBox.Show("Ошибка конвертации: FFmpeg завершился с кодом " + exitCode);
                return;
            }

            MessageBox.Show("Конвертация завершена! Выходной файл: " + outputPath, "Готово", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private string GetMediaDuration(string filePath)
        {
            string durationStr = string.Empty;

            Process process = new Process();
            process.StartInfo.FileName = Path.Combine(ffmpegPath, "ffmpeg.exe");
            process.StartInfo.Arguments = $"-i \"{filePath}\"";
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;

            process.Start();
            string output = process.StandardError.ReadToEnd();
            process.WaitForExit();
            process.Dispose();

            Match match = Regex.Match(output, @"Duration: (\d{2}:\d{2}:\d{2}\.\d{2})");
            if (match.Success)
            {
                durationStr = match.Groups[1].Value;
            }

            return durationStr;
        }

        private void VideoButton_Click(object sender, EventArgs e)
        {
            this.Size = new System.Drawing.Size(700, 400);
            this.Text = "Конвертация video";
            loadVideoButton.Visible = true;
            loadImageButton.Visible = false;
            fileLoadProgressBar.Visible = false;
            formatComboBox.Visible = false;
            fileInfoLabel.Visible = false;
            conversionProgressBar.Visible = false;
            conversionStatusLabel.Visible = false;
            convertButton.Visible = false;

            this.loadedImagePath = null;
        }

        private void PhotoButton_Click(object sender, EventArgs e)
        {
            this.Size = new System.Drawing.Size(700, 400);
            this.Text = "Конвертация photo";
            loadVideoButton.Visible = false;
            loadImageButton.Visible = true;
            fileLoadProgressBar.Visible = false;
            formatComboBox.Visible = false;
            fileInfoLabel.Visible = false;
            conversionProgressBar.Visible = false;
            conversionStatusLabel.Visible = false;
            convertButton.Visible = false;

            this.loadedVideoPath = null;
        }

        private async void LoadPhotoButton_Click(object sender, EventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Title = "Выберите файл изображения";
            openFileDialog.Filter = "Изображения|*.jpg;*.jpeg;*.png;*.gif;*.bmp|Все файлы|*.*";

            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                loadedImagePath = openFileDialog.FileName;
                string currentExt = Path.GetExtension(loadedImagePath).ToLower().TrimStart('.');
                string fileName = Path.GetFileName(loadedImagePath);
                long fileSize = new FileInfo(loadedImagePath).Length;

                fileLoadProgressBar.Visible = true;
                fileLoadProgressBar.Value = 0;

                fileInfoLabel.Visible = true;
                fileInfoLabel.Text =
                    $"📁 Название: {fileName}\n" +
                    $"📦 Размер: {(fileSize / 1024.0 / 1024.0):F2} МБ\n" +
                    $"🎞️ Расширение: {currentExt}\n" +
                    $"⏳ Загрузка: 0%";

                Application.DoEvents();

                for (int i = 0; i <= 100; i += 5)
                {
                    fileLoadProgressBar.Value = i;
                    fileInfoLabel.Text =
                        $"📁 Название: {fileName}\n" +
                        $"📦 Размер: {(fileSize / 1024.0 / 1024.0):F2} МБ\n" +
                        $"🎞️ Расширение: {currentExt}\n" +
                        $"⏳ Загрузка: {i}%";
                    Application.DoEvents();
                    await Task.Delay(100);
                }

                string[] imageFormats = new[] { "jpg", "jpeg", "png", "bmp", "gif", "webp", "tiff", "tif", "avif", "heic", "heif", "ico" }
                    .Where(f => f != currentExt)
                    .ToArray();

                formatComboBox.Items.Clear();
                formatComboBox.Items.AddRange(imageFormats);
                formatComboBox.SelectedIndex = 0;
                formatComboBox.Visible = true;

                convertButton.Visible = true;

                MessageBox.Show("Файл загружен: " + fileName, "Готово", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void conv_Load(object sender, EventArgs e)
        {
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg", "bin");
            string ffmpeg = Path.Combine(dir, "ffmpeg.exe");

            if (Directory.Exists(dir) && File.Exists(ffmpeg))
            {
                ffmpegPath = dir;
                isInstalled = true;
                ShowMainUI();
            }
            else
            {
                installButton.Visible = true;
                statusLabel.Text = "FFmpeg не найден. Нажмите кнопку \"Установить FFmpeg\" для установки.";
            }
        }

        private TimeSpan GetVideoDuration(string videoPath)
        {
            string ffprobePath = Path.Combine(ffmpegPath, "ffprobe.exe");
            string durationStr = "";
            TimeSpan videoDuration = TimeSpan.Zero;

            Process process = new Process();
            process.StartInfo.FileName = ffprobePath;
            process.StartInfo.Arguments = $"-v error -show_entries format=duration -of default=noprint_wrappers=1:nokey=1 \"{videoPath}\"";
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.CreateNoWindow = true;

            try
            {
                process.Start();
                durationStr = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                if (double.TryParse(durationStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double durationSeconds))
                {
                    videoDuration = TimeSpan.FromSeconds(durationSeconds);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error getting video duration: " + ex.Message);
                return TimeSpan.Zero;
            }
            finally
            {
                process.Dispose();
            }

            return videoDuration;
        }
    }
}
