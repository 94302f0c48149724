/*
 * Runs a fixed-size window that checks for a game update, installs it and starts the game. When
 * shown, it can first wait for an earlier process to exit, then runs Check, which builds a Plan
 * from the seed folder while holding the stream from updater.Lock; Install applies that plan and
 * then calls Play. Each wait, check or install gets a new CancellationTokenSource, sets busy, and
 * ends in Release. Progress reported from worker threads is posted to the UI thread and dropped
 * when not busy, and closing the window while busy becomes a cancel request.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Deathlink.Update
{
    internal class Launcher : Form
    {
        private Updater updater;
        private Plan plan;
        /// <summary>
        /// Only source folder passed to updater.Check; it starts as the constructor argument, is
        /// replaced by the contents of source.txt if that file exists, and later by a folder picked
        /// through locate.
        /// </summary>
        private string seed;
        /// <summary>
        /// Stream from updater.Lock, held for the length of a check or install and disposed in
        /// Release.
        /// </summary>
        private FileStream installLock;
        /// <summary>
        /// Replaced before each wait, check or install, so FormClosing always cancels the current
        /// operation.
        /// </summary>
        private CancellationTokenSource cancellation;
        private Label status, detail, version; private ProgressBar progress;
        private Button primary, offline, locate, retry;
        /// <summary>
        /// True while an operation runs; it gates progress updates, close requests and button
        /// states.
        /// </summary>
        private bool busy;

        public Launcher(Updater updater, string seedFolder, bool autoUpdate, int waitPid)
        {
            this.updater = updater;
            seed = seedFolder;
            Text = "DEATHLINK · Обновление игры";
            ClientSize = new Size(620, 390);
            // Setting both limits to the current size makes the window non-resizable.
            MinimumSize = Size;
            MaximumSize = Size;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(11, 21, 27);
            ForeColor = Color.FromArgb(234, 229, 216);
            Font = new Font("Segoe UI", 10f);
            MaximizeBox = false;
            Label title = LabelAt("DEATHLINK", 28, 25, 560, 48);
            title.Font = new Font("Georgia", 29f);
            title.ForeColor = Color.FromArgb(214, 181, 119);
            version = LabelAt("", 30, 86, 555, 24);
            status = LabelAt("Проверяю обновления…", 30, 128, 560, 45);
            status.Font = new Font("Segoe UI", 12f);
            detail = LabelAt("", 30, 177, 555, 62);
            progress = new ProgressBar { Location = new Point(30, 247), Size = new Size(555, 12), Style = ProgressBarStyle.Marquee };
            Controls.Add(progress);
            primary = ButtonAt("Обновить и играть", 30, 280, 240);
            primary.Click += async (sender, e) => await Install();
            offline = ButtonAt("Играть", 285, 280, 140);
            offline.Click += (sender, e) => Play();
            retry = ButtonAt("Проверить", 440, 280, 145);
            retry.Click += async (sender, e) => await Check();
            locate = ButtonAt("Указать папку уже скачанной игры", 30, 335, 555);
            locate.Height = 30;
            locate.Click += async (sender, e) =>
            {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog())
                {
                    dialog.Description = "Выберите папку, где находится DEATHLINK.exe";
                    if (dialog.ShowDialog() != DialogResult.OK) return;
                    seed = dialog.SelectedPath;
                    // Saving the choice in updater.Root lets the constructor restore this folder
                    // on the next start.
                    File.WriteAllText(Path.Combine(updater.Root, "source.txt"), seed);
                    await Check();
                }
            };
            string savedSource = Path.Combine(updater.Root, "source.txt");
            if (File.Exists(savedSource)) seed = File.ReadAllText(savedSource);
            // Called from worker threads, so updates go through BeginInvoke. Example: done 30 of
            // total 120 sets the bar to 25; Math.Min caps it at 100 if done passes total; a total
            // of zero or less shows a marquee instead.
            updater.Progress = (text, done, total) =>
            {
                if (IsDisposed || !IsHandleCreated) return;
                BeginInvoke(new Action(delegate
                {
                    // Checked again on the UI thread so late reports arriving after Release do not
                    // overwrite the final status.
                    if (!busy) return;
                    status.Text = text;
                    progress.Style = total > 0 ? ProgressBarStyle.Continuous : ProgressBarStyle.Marquee;
                    if (total > 0) progress.Value = (int)Math.Min(100, done * 100 / total);
                }));
            };
            Shown += async delegate
            {
                // Polls the given process every 200 ms for up to 45 seconds; an ArgumentException
                // from GetProcessById means no such process, so the wait ends at once. On timeout
                // or cancel, Error shows the reason and Check is skipped.
                if (waitPid > 0)
                {
                    cancellation = new CancellationTokenSource();
                    SetBusy(true);
                    status.Text = "Дожидаюсь закрытия игры…";
                    try
                    {
                        await Task.Run(delegate
                        {
                            Process previous;
                            try { previous = Process.GetProcessById(waitPid); }
                            catch (ArgumentException) { return; }
                            using (previous)
                            {
                                DateTime deadline = DateTime.UtcNow.AddSeconds(45);
                                while (!previous.WaitForExit(200))
                                {
                                    cancellation.Token.ThrowIfCancellationRequested();
                                    if (DateTime.UtcNow > deadline)
                                        throw new IOException("Игра ещё работает. Закройте её и нажмите «Проверить».");
                                }
                            }
                        });
                    }
                    catch (Exception e) { Error(e); return; }
                    finally { Release(); }
                }
                await Check();
                // Auto-install runs only if Check produced a plan.
                if (autoUpdate && plan != null) await Install();
            };
            FormClosing += (sender, e) =>
            {
                // While busy, the close is refused and turned into a cancel, so the user must
                // close again once the operation stops.
                if (!busy) return;
                e.Cancel = true;
                cancellation.Cancel();
                status.Text = "Останавливаю загрузку… Текущая игра сохранена.";
            };
        }

        private Label LabelAt(string text, int x, int y, int width, int height)
        {
            Label label = new Label {
                Text=text, Location=new Point(x,y), Size=new Size(width,height)
            };
            Controls.Add(label);
            return label;
        }

        private Button ButtonAt(string text, int x, int y, int width)
        {
            Button button = new Button { Text=text, Location=new Point(x,y), Size=new Size(width,40),
                FlatStyle=FlatStyle.Flat, BackColor=Color.FromArgb(33,48,56), ForeColor=ForeColor };
            button.FlatAppearance.BorderColor = Color.FromArgb(101,95,77);
            Controls.Add(button);
            return button;
        }

        private void SetBusy(bool value)
        {
            busy = value;
            // Update is enabled only when idle with a plan; Play only when updater.Executable
            // finds an installed game.
            primary.Enabled = !value && plan != null;
            locate.Enabled = retry.Enabled = !value;
            offline.Enabled = !value && updater.Executable() != null;
        }

        private void Release()
        {
            // Called from finally blocks, so the lock is released on success, error and cancel
            // alike.
            if (installLock != null) { installLock.Dispose(); installLock = null; }
            SetBusy(false);
            progress.Style = ProgressBarStyle.Continuous;
        }

        private void Error(Exception e)
        {
            // A cancel gets a fixed message; other errors show the innermost exception's message.
            status.Text = e is OperationCanceledException ? "Обновление остановлено. Можно продолжить позже."
                : e.GetBaseException().Message;
            detail.Text = updater.Executable() == null ? "Можно повторить проверку. Уже загруженные части сохраняются."
                : "Установленная игра сохранена. Можно играть или повторить обновление.";
        }

        /// <summary>
        /// Clears plan before starting, so a failed check leaves Update disabled; on success the
        /// finally block fills the bar to 100 after Release.
        /// </summary>
        private async Task Check()
        {
            plan = null;
            cancellation = new CancellationTokenSource();
            SetBusy(true);
            detail.Text = "Понадобятся только новые или изменившиеся части игры.";
            try
            {
                installLock = updater.Lock();
                plan = await Task.Run(() => updater.Check(new string[] { seed }, cancellation.Token));
                Manifest current = updater.Current();
                version.Text = "Доступна версия " + plan.manifest.version + (current == null ? ""
                    : " · установлена " + current.version);
                // Dividing by 1048576 shows the size in megabytes, e.g. 5242880 gives "5.0 МБ".
                status.Text = plan.download == 0 ? "Все нужные части уже на компьютере." :
                    "К загрузке: " + (plan.download / 1048576.0).ToString("0.0") + " МБ";
                detail.Text = plan.manifest.notes;
                // The label changes to "check and play" only when the installed revision matches
                // the plan and nothing is left to download.
                primary.Text = current != null && current.revision == plan.manifest.revision
                    && plan.download == 0 ? "Проверить и играть" : "Обновить и играть";
            }
            catch (Exception e) { plan = null; Error(e); }
            finally { Release(); if (plan != null) progress.Value = 100; }
        }

        /// <summary>
        /// Returns true if any process named DEATHLINK runs from the same path as
        /// updater.Executable, compared without case; processes whose main module cannot be read
        /// are skipped.
        /// </summary>
        private bool Running()
        {
            string executable = updater.Executable();
            if (executable == null) return false;
            foreach (Process process in Process.GetProcessesByName("DEATHLINK"))
            {
                try { using (process) if (string.Equals(process.MainModule.FileName, executable, StringComparison.OrdinalIgnoreCase)) return true; }
                catch { }
            }
            return false;
        }

        private async Task Install()
        {
            if (plan == null) return;
            // Refuses before busy is set or a new token is created, so the form stays idle.
            if (Running()) { status.Text = "Закройте игру перед обновлением."; return; }
            cancellation = new CancellationTokenSource();
            SetBusy(true);
            bool playAfterUpdate = false;
            try
            {
                installLock = updater.Lock();
                await Task.Run(() => updater.Apply(plan, cancellation.Token));
                status.Text = "Игра обновлена.";
                playAfterUpdate = true;
            }
            catch (Exception e) { Error(e); }
            finally { Release(); }
            // Play runs after Release, so busy is false and the Close inside Play is not turned
            // into a cancel.
            if (playAfterUpdate) Play();
        }

        private void Play()
        {
            // The window closes only if Program.Play returns normally; otherwise the error is
            // shown and the window stays open.
            try { Program.Play(updater); Close(); }
            catch (Exception e) { Error(e); }
        }
    }
}
