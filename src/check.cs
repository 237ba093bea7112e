using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading.Tasks;
using Guna.UI2.WinForms;
using System.Security.Cryptography;
using System.Threading;

namespace NortaLix
{
    public class check : Form
    {
        private Guna2Panel mainPanel;
        private Guna2HtmlLabel scanOutputLabel;
        private Guna2Button launchButton;
        private Guna2Button stopButton;
        private Guna2Panel infoPanel;
        private Guna2HtmlLabel progressLabel;
        private Guna2HtmlLabel timeLeftLabel;
        private Guna2HtmlLabel timeElapsedLabel;
        private string selectedDrivesInfo;
        private CancellationTokenSource cts;
        private List<string> allFilesToScan;
        private int filesScannedCount;
        private Stopwatch stopwatch;
        private HashSet<string> knownHashes;

        public check(string selectedDrivesInfo)
        {
            this.selectedDrivesInfo = selectedDrivesInfo;
            InitializeFormStyle();
            InitializeGuna2Controls();
            knownHashes = LoadKnownHashes("hash.txt");
            allFilesToScan = new List<string>();
            filesScannedCount = 0;
            stopwatch = new Stopwatch();
        }

        private void InitializeFormStyle()
        {
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ClientSize = new Size(1100, 300);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Main checker";
            this.BackColor = Color.RoyalBlue;
        }

        private void InitializeGuna2Controls()
        {
            // Основная информационная панель
            mainPanel = new Guna2Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.RoyalBlue
            };

            // Панель с результатами сканирования
            Guna2Panel scanResultPanel = new Guna2Panel
            {
                Size = new Size(800, 30),
                Location = new Point(280, 70),
                BackColor = Color.White
            };
            mainPanel.Controls.Add(scanResultPanel);

            // Метка результатов сканирования
            scanOutputLabel = new Guna2HtmlLabel
            {
                Text = "Результаты сканирования:",
                ForeColor = Color.RoyalBlue,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                Size = new Size(800, 30),
                Location = new Point(10, 10), // Отступ от угла панели
                AutoSize = true
            };
            scanResultPanel.Controls.Add(scanOutputLabel);

            // Левая информационная панель
            infoPanel = new Guna2Panel()
            {
                Size = new Size(250, this.ClientSize.Height - 20),
                Location = new Point(10, 10),
                BackColor = Color.White
            };
            mainPanel.Controls.Add(infoPanel);

            // Метка для отображения прогресса сканирования (границы отступа = 10)
            progressLabel = new Guna2HtmlLabel
            {
                Text = "Проверка: 0/0",
                ForeColor = Color.RoyalBlue,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                Location = new Point(10, 10), // Отступ от угла infoPanel
                AutoSize = true
            };
            infoPanel.Controls.Add(progressLabel);

            // Метка времени прошло
            timeElapsedLabel = new Guna2HtmlLabel
            {
                Text = "Прошло: 00:00",
                ForeColor = Color.RoyalBlue,
                Font = new Font("Segoe UI", 10F, FontStyle.Regular),
                Location = new Point(10, 40), // Отступ от верхнего края infoPanel
                AutoSize = true
            };
            infoPanel.Controls.Add(timeElapsedLabel);

            // Метка оставшегося времени
            timeLeftLabel = new Guna2HtmlLabel
            {
                Text = "Осталось примерно: --:--",
                ForeColor = Color.RoyalBlue,
                Font = new Font("Segoe UI", 10F, FontStyle.Regular),
                Location = new Point(10, 70),
                AutoSize = true
            };
            infoPanel.Controls.Add(timeLeftLabel);

            // Кнопка запуска сканирования
            launchButton = new Guna2Button
            {
                Text = "Запуск",
                FillColor = Color.White,
                ForeColor = Color.RoyalBlue,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                BorderRadius = 12,
                Size = new Size(180, 40),
                Location = new Point(this.ClientSize.Width / 2 + 100 - 90, this.ClientSize.Height - 120 - 40 - 15)
            };
            launchButton.Click += LaunchButton_Click;

            // Кнопка остановки сканирования, изначально не видимая
            stopButton = new Guna2Button
            {
                Text = "Стоп",
                FillColor = Color.White,
                ForeColor = Color.RoyalBlue,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                BorderRadius = 12,
                Size = new Size(180, 40),
                Location = new Point(this.ClientSize.Width / 2 - 100 - 90, this.ClientSize.Height - 120 - 40 - 15),
                Visible = false
            };
            stopButton.Click += StopButton_Click;

            this.Controls.Add(launchButton);
            this.Controls.Add(stopButton);
            this.Controls.Add(mainPanel);
        }

        private async void LaunchButton_Click(object sender, EventArgs e)
        {
            cts = new CancellationTokenSource();
            // Each line of the drive list is one drive; blank lines are dropped, so an empty list
            // scans nothing and leaves the counters at 0/0.
            var drives = selectedDrivesInfo.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            StringBuilder consoleOutput = new StringBuilder();

            UpdateScanOutput(consoleOutput.ToString());
            allFilesToScan.Clear();
            filesScannedCount = 0;
            stopwatch.Reset();

            // Сначала сбор всех файлов для оценки объема
            foreach (var drive in drives)
            {
                string drivePath = drive.Trim().Split(' ')[0].Replace("://", ":").Replace("\\", "") + @"\";
                // All files are counted before the stopwatch starts, so the time-left estimate
                // divides by files actually scanned, not by time spent listing directories.
                await CollectFiles(drivePath);
            }
            // Started only after collection; a stop pressed during collection is not seen, because
            // the token is checked only by the scan.
            stopwatch.Start();
            UpdateProgressInfo();

            launchButton.Visible = false;
            stopButton.Visible = true;
     

            // Запуск проверки файлов
            foreach (var drive in drives)
            {
                // Cancellation is checked after each drive, so once a stop is seen no later drive
                // is started.
                string drivePath = drive.Trim().Split(' ')[0].Replace("://", ":").Replace("\\", "") + @"\";
                consoleOutput.AppendLine("Проверка диска: " + drivePath);
                UpdateScanOutput(consoleOutput.ToString());
                await ScanFiles(drivePath, consoleOutput, cts.Token);
                if (cts.Token.IsCancellationRequested)
                {
                    // Drops the accumulated log so only the cancellation message stays on screen.
                    consoleOutput.Length = 0;
                    consoleOutput.AppendLine("Сканирование прервано пользователем.");
                    UpdateScanOutput(consoleOutput.ToString());
                    break;
                }
            }
            stopwatch.Stop();

            launchButton.Visible = true;
            stopButton.Visible = false;
            // Clearing the list makes the total read 0 on any later progress update until the next
            // launch repeats the collection.
            allFilesToScan.Clear();
        }

        /// <summary>
        /// Scans the files of one directory first, then recurses into subdirectories depth-first.
        /// Every skipped, locked or checked file bumps the counter, so the count should reach the
        /// collected total. An unreadable directory is logged and its whole subtree is skipped,
        /// just as CollectFiles skips it.
        /// </summary>
        private async Task ScanFiles(string path, StringBuilder consoleOutput, CancellationToken token)
        {
            if (token.IsCancellationRequested)
            {
                return; // Выход из метода, если отмена запрошена
            }

            string[] files = new string[0];
            string[] directories = new string[0];
            try
            {
                files = Directory.GetFiles(path);
                directories = Directory.GetDirectories(path);
            }
            catch (Exception ex)
            {
                consoleOutput.AppendLine("Ошибка доступа к каталогу " + path + ": " + ex.Message);
                UpdateScanOutput(consoleOutput.ToString());
                return; // Выход из метода, если нет доступа к каталогу
            }

    foreach (var file in files)
    {
        if (token.IsCancellationRequested)
        {
            return; // Выход из метода при проверке каждого файла
        }

        if (IsFileExtensionExcluded(file))
        {
            // The log holds only the current file's lines; the per-directory summary below is
            // appended to whatever the last file left.
            consoleOutput.Clear();
            consoleOutput.AppendLine("Пропущен файл: " + file + " (не проверяется)");
            UpdateScanOutput(consoleOutput.ToString());
            Interlocked.Increment(ref filesScannedCount);
            UpdateProgressInfo();
            continue;
        }

        if (IsFileLocked(file))
        {
            consoleOutput.Clear();
            consoleOutput.AppendLine("Файл заблокирован или используется: " + file);
            UpdateScanOutput(consoleOutput.ToString());
            Interlocked.Increment(ref filesScannedCount);
            UpdateProgressInfo();

            continue;
        }
        consoleOutput.Clear();
        consoleOutput.AppendLine("Проверка файла: " + file);

        // A Defender hit takes priority; the hash list is consulted only when the scanner reports
        // nothing.
        if (CheckForVirus(file))
        {
            consoleOutput.AppendLine("Файл заражен вирусом!");
        }
        else
        {
            if (CheckFileHash(file))
            {
                // "-" means a hash matched the known list, "+" means no match or no hash could be
                // computed.
                consoleOutput.AppendLine("-");
            }
            else
            {
                consoleOutput.AppendLine("+");
            }
        }


        UpdateScanOutput(consoleOutput.ToString());
        Interlocked.Increment(ref filesScannedCount); // Увеличение счетчика просканированных файлов
        UpdateProgressInfo(); // Обновляем информацию о прогрессе

        // Yields to the message loop after each file so the Stop button can be clicked; without an
        // await the whole scan would run synchronously on the UI thread.
        await Task.Delay(40); // Задержка после проверки каждого файла
    }

            foreach (var dir in directories)
            {
                await ScanFiles(dir, consoleOutput, token);
                // Checked after each subtree so the recursion unwinds at once and skips the
                // "completed" lines.
                if (token.IsCancellationRequested)
                {
                    return; // Выход из подметода, если отмена запрошена
                }
            }

            consoleOutput.AppendLine("Проверка для " + path + " завершена.");
            consoleOutput.AppendLine("-------------------------------");
            UpdateScanOutput(consoleOutput.ToString());
        }

        /// <summary>
        /// A missing or unreadable file gives an empty set, which makes every file "+". Entries are
        /// trimmed and compared case-insensitively, so upper-case hex lines still match the
        /// lower-case hashes produced below.
        /// </summary>
        private HashSet<string> LoadKnownHashes(string filePath)
        {
            var hashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var line in File.ReadLines(filePath))
                {
                    if (!string.IsNullOrWhiteSpace(line))
                        hashes.Add(line.Trim());
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Ошибка при загрузке хешей: " + ex.Message);
            }
            return hashes;
        }

        private bool CheckFileHash(string filePath)
        {
            // An empty array, when the file cannot be read, never matches.
            var hashes = GenerateFileHashes(filePath);
            foreach (var hash in hashes)
            {
                if (knownHashes.Contains(hash))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns lower-case hex SHA-256, MD5 and SHA-1 hashes from one open stream. A read
        /// failure part-way keeps only the hashes already finished.
        /// </summary>
        private string[] GenerateFileHashes(string filePath)
        {
            var hashes = new List<string>();
            try
            {
                using (var stream = File.OpenRead(filePath))
                {
                    // SHA256
                    using (var sha256 = SHA256.Create())
                    {
                        byte[] hashBytes = sha256.ComputeHash(stream);
                        hashes.Add(BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant());
                    }
                    // ComputeHash reads to the end, so the stream must be rewound before the next
                    // algorithm or it would hash zero bytes.
                    stream.Seek(0, SeekOrigin.Begin);

                    // MD5
                    using (var md5 = MD5.Create())
                    {
                        byte[] hashBytes = md5.ComputeHash(stream);
                        hashes.Add(BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant());
                    }
                    stream.Seek(0, SeekOrigin.Begin);

                    // SHA1
                    using (var sha1 = SHA1.Create())
                    {
                        byte[] hashBytes = sha1.ComputeHash(stream);
                        hashes.Add(BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant());
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Ошибка при генерации хешей для файла " + filePath + ": " + ex.Message);
            }
            return hashes.ToArray();
        }

        /// <summary>
        /// Runs the Defender command-line scanner on one file and waits for it to exit, so each
        /// file costs a full process launch. Only the text "Threat detected" in standard output
        /// counts as infected; any launch failure counts as clean.
        /// </summary>
        private bool CheckForVirus(string filePath)
        {
            try
            {
                Process process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles"), "Windows Defender", "MpCmdRun.exe"),
                        Arguments = "-Scan -ScanType 3 -File \"" + filePath + "\"",
                        WindowStyle = ProcessWindowStyle.Hidden,
                        UseShellExecute = false,
                        RedirectStandardOutput = true
                    }
                };
                process.Start();
                // Output is read before WaitForExit so a full pipe buffer cannot block the child
                // while the parent waits.
                string result = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                process.Dispose();
                if (result.Contains("Threat detected"))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Ошибка при проверке файла на вирусы: " + ex.Message);
            }
            return false;
        }

        private bool IsFileExtensionExcluded(string filePath)
        {
            string[] excludedExtensions = { ".png", ".jpg", ".jpeg", ".gif", ".tga", ".bmp", ".ico", ".txt", ".pdf" };
            // The comparison is case-insensitive and exact, so ".JPG" is skipped while a file with
            // no extension is not.
            string fileExtension = Path.GetExtension(filePath).ToLower();
            return excludedExtensions.Any(ext => ext.Equals(fileExtension));
        }

    /// <summary>
    /// A file that cannot be opened for exclusive read/write is treated as locked, access denied
    /// included.
    /// </summary>
    private bool IsFileLocked(string filePath)
    {
        try
        {
            using (FileStream stream = File.Open(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                stream.Close();
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // Файл заблокирован или используется
            return true;
        }
        return false;
    }

        private void UpdateScanOutput(string newText)
        {
            scanOutputLabel.Text = newText;
            // Forces an immediate repaint because the loop between awaits keeps the message queue
            // busy.
            scanOutputLabel.Refresh();
        }

        private void StopButton_Click(object sender, EventArgs e)
        {
            if (cts != null)
            {
                cts.Cancel();
            }
            // Stops the clock at once, while the scan still ends its current file. Clearing the
            // list here makes the displayed total 0 until the next launch.
            stopwatch.Stop();
            launchButton.Visible = true;
            stopButton.Visible = false;
            allFilesToScan.Clear();
        }
        /// <summary>
        /// Has no await of real I/O, so it runs synchronously on the UI thread despite being async.
        /// Unreadable directories are logged and skipped with their subtrees.
        /// </summary>
        private async Task CollectFiles(string path)
        {
            try
            {
                string[] files = Directory.GetFiles(path);
                string[] directories = Directory.GetDirectories(path);
                allFilesToScan.AddRange(files);

                foreach (var dir in directories)
                {
                    await CollectFiles(dir);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error collecting files from " + path + ": " + ex.Message);
            }
        }
        private void UpdateProgressInfo()
        {
            // Marshals to the UI thread when called from elsewhere; the labels must only be
            // touched there.
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(UpdateProgressInfo));
                return;
            }

            progressLabel.Text = $"Проверка: {filesScannedCount}/{allFilesToScan.Count}";
            timeElapsedLabel.Text = "Прошло: " + ((int)stopwatch.Elapsed.TotalHours).ToString("00") + stopwatch.Elapsed.ToString(@"\:mm\:ss");

            if (stopwatch.Elapsed.TotalSeconds > 0 && filesScannedCount > 0)
            {
                // Remaining files times average seconds per file, for example 300 files left at 40
                // s for 100 scanned gives 300 × 0.4 = 120 s, shown as 00:02:00. A total cleared
                // below the count makes this negative.
                TimeSpan timeLeft = TimeSpan.FromSeconds((allFilesToScan.Count - filesScannedCount) * (stopwatch.Elapsed.TotalSeconds / filesScannedCount));
                timeLeftLabel.Text = "Осталось примерно: " + ((int)timeLeft.TotalHours).ToString("00") + timeLeft.ToString(@"\:mm\:ss");
            }
            else
            {
                timeLeftLabel.Text = "Осталось примерно: --:--";
            }
        }

    }
}
