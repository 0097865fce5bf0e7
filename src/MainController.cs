/*
 * Drives the main window from choosing a video to a finished output. Choosing an .mp4 sets input
 * and a default output beside it named after the method, then inspects the file on a worker
 * thread. Start confirms any reprocessing, takes a trial ticket unless licensed, and runs the
 * engine's process command, whose stage lines come back through the dispatcher to Stage. The
 * licence check runs once the window has loaded: the engine's first line yields reason and
 * machine, and anything but ok opens ActivationWindow, whose outcome sets licensed and trial or
 * closes the window. Texts set through Show are stored in texts and rebuilt by ApplyLanguage when
 * the language changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace NitroMethod
{
    /// <summary>
    /// Runs the main window: wires its named elements, holds the chosen video and output,
    /// and keeps every text it sets in code up to date with the language.
    /// </summary>
    internal sealed class MainController
    {
        public readonly MainWindow Window;

        /// <summary>
        /// One text builder per block; a later Show on the same block replaces the earlier builder.
        /// </summary>
        private readonly Dictionary<TextBlock, Func<string>> texts = new Dictionary<TextBlock, Func<string>>();
        /// <summary>
        /// input is a full path, so SaveAs can compare it against the chosen output.
        /// </summary>
        private string input, output;
        /// <summary>
        /// Unreadable while an inspection runs, so Start asks no reprocessing question until the
        /// result is known.
        /// </summary>
        private PatchState state;
        /// <summary>
        /// Non-null only while Start is running the engine; Closing, Stage and the cancel button
        /// depend on it.
        /// </summary>
        private CancellationTokenSource running;
        private bool licensed;
        /// <summary>
        /// Null until a trial is accepted; together with licensed it decides whether Start can be
        /// pressed.
        /// </summary>
        private TrialResult trial;
        /// <summary>
        /// reason is null when the licence is ok; machine is the device code from the engine's
        /// licence line.
        /// </summary>
        private string reason, machine = "";
        /// <summary>
        /// The latest Inspect task, awaited by Snapshot so the drawn form shows the final state
        /// text.
        /// </summary>
        private Task inspection;
        private string snapBase;
        private bool snapRun, snapLicensed, snapTrial;

        public MainController(string videoPath)
        {
            Window = new MainWindow();
            MainWindow w = Window;
            Themes.Apply(w.Resources);
            w.Glow.Color = Themes.ColorOf("Pink");
            ApplyLanguage();

            w.LangButton.Click += (s, e) =>
            {
                // Flips the saved language between "en" and "ar" before reapplying every text.
                UiPrefs.Lang = L.Arabic ? "en" : "ar";
                L.Arabic = UiPrefs.Lang == "ar";
                ApplyLanguage();
                UiPrefs.Save();
            };
            w.ThemeButton.Click += (s, e) =>
            {
                UiPrefs.Theme = Themes.IsDark ? "light" : "dark";
                Themes.Apply(w.Resources);
                w.Glow.Color = Themes.ColorOf("Pink");
                UiPrefs.Save();
            };
            // Resource references, not fixed brushes, so a theme switch recolours the drop zone
            // too.
            w.DropZone.DragEnter += (s, e) => w.DropZone.SetResourceReference(Border.BackgroundProperty, "DropActive");
            w.DropZone.DragLeave += (s, e) => w.DropZone.SetResourceReference(Border.BackgroundProperty, "DropFill");
            w.DropZone.Drop += (s, e) =>
            {
                w.DropZone.SetResourceReference(Border.BackgroundProperty, "DropFill");
                string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
                // Only the first of several dropped files is used.
                if (files != null && files.Length > 0) Choose(files[0]);
            };
            w.ChooseLink.Click += OpenVideo;
            w.ChangeLink.Click += OpenVideo;
            w.NitroRadio.Checked += (s, e) => DefaultOutput();
            w.NovaRadio.Checked += (s, e) => DefaultOutput();
            w.OutputButton.Click += SaveAs;
            w.StartButton.Click += Start;
            w.CancelButton.Click += (s, e) =>
            {
                // Disabled so a second click does nothing; cancelling kills the engine through the
                // token, and Start then deletes the partial output.
                w.CancelButton.IsEnabled = false;
                Show(w.StageText, () => L.T("cancelling"));
                running.Cancel();
            };
            // The /select switch opens Explorer with the output file selected.
            w.ShowFolderButton.Click += (s, e) => Process.Start("explorer.exe", "/select,\"" + output + "\"");
            w.AgainButton.Click += (s, e) =>
            {
                input = null;
                output = null;
                w.OutputText.Text = "";
                w.EmptyDrop.Visibility = Visibility.Visible;
                w.ChosenPanel.Visibility = Visibility.Collapsed;
                ShowPanel(w.FormPanel);
                UpdateStart();
            };
            w.Closing += (s, e) =>
            {
                // Outside a run the window closes at once; during one, Yes cancels the run and
                // lets the close go ahead, No keeps the window open.
                if (running == null) return;
                if (MessageBox.Show(L.T("quitBusy"), "Nitro Method", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    running.Cancel();
                else
                    e.Cancel = true;
            };

            w.TrialActivateButton.Click += (s, e) => Activate();
            w.TrialBuyButton.Click += (s, e) => Process.Start(ActivationWindow.BuyUrl);
            // The check starts only once the window has loaded, so ActivationWindow opens over a
            // shown owner.
            w.Loaded += (s, e) => CheckLicense();

            // Deferred through the dispatcher, so the command-line video is chosen after the
            // constructor returns.
            if (videoPath != null) w.Dispatcher.BeginInvoke(new Action(() => Choose(videoPath)));
            UpdateStart();
        }

        /// <summary>
        /// Must be called before the window loads, because CheckLicense reads snapBase to choose
        /// snapshot mode.
        /// </summary>
        public void ArmSnapshot(string snapBase, bool run, bool licensed, bool trial)
        {
            this.snapBase = snapBase;
            snapRun = run;
            snapLicensed = licensed;
            snapTrial = trial;
        }

        private string Method
        {
            // Nova only when its radio is checked; an unchecked or undecided radio means Nitro.
            get { return Window.NovaRadio.IsChecked == true ? "Nova" : "Nitro"; }
        }

        private void Say(string text)
        {
            MessageBox.Show(text, "Nitro Method", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>Sets a text made in code, and sets it again when the language changes.</summary>
        private void Show(TextBlock block, Func<string> text)
        {
            texts[block] = text;
            block.Text = text();
        }

        private void ApplyLanguage()
        {
            L.Apply(Window.Resources);
            Window.FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            foreach (KeyValuePair<TextBlock, Func<string>> entry in texts) entry.Key.Text = entry.Value();
        }

        private void UpdateStart()
        {
            // Until the licence or a trial is settled, the button stays disabled and reads
            // "checking".
            bool open = licensed || trial != null;
            Window.StartButton.IsEnabled = input != null && open;
            Window.OutputButton.IsEnabled = input != null;
            Show(Window.StartText, () => L.T(!open ? "checking" : input == null ? "chooseVideoFirst" : "start"));
        }

        /// <summary>Asks the engine for the licence; anything but "ok" opens the activation dialog.</summary>
        private async void CheckLicense()
        {
            licensed = false;
            UpdateStart();
            string line = null;
            try
            {
                // line ?? each keeps only the engine's first output line; later lines are ignored.
                await Engine.Run(each => line = line ?? each, CancellationToken.None, "license");
                reason = LicenseReason(line);
            }
            catch (Exception)
            {
                // Any exception here means the engine could not be started.
                reason = "engineMissing";
            }
            if (snapBase != null)
            {
                Snapshot();
                return;
            }
            // Only a null reason counts as licensed; every other reason opens the dialog.
            licensed = reason == null;
            ShowBanner();
            UpdateStart();
            if (!licensed) Activate();
        }

        /// <summary>
        /// Snapshot mode: the licence check's state is not acted on; the form is shown as asked,
        /// drawn into BASE.png, and the window closes.
        /// </summary>
        private async void Snapshot()
        {
            // The snapshot's licence and trial come from ArmSnapshot, not from the engine's
            // answer.
            licensed = snapLicensed;
            if (snapTrial)
            {
                try
                {
                    trial = await ActivationClient.TrialStatus(machine);
                    ShowBanner();
                }
                catch (ActivationException ex)
                {
                    Show(Window.TrialText, () => TrialError(ex));
                    Window.TrialBanner.Visibility = Visibility.Visible;
                }
            }
            UpdateStart();
            if (inspection != null) await inspection;
            // With snapRun set and a video chosen, the progress panel is drawn instead of the
            // form.
            if (snapRun && input != null) ShowProgress(Method);

            FrameworkElement content = (FrameworkElement)Window.Content;
            Window.UpdateLayout();
            // Rounded up so the last partial pixel row and column are not cut off.
            int width = (int)Math.Ceiling(content.ActualWidth), height = (int)Math.Ceiling(content.ActualHeight);
            DrawingVisual drawing = new DrawingVisual();
            using (DrawingContext context = drawing.RenderOpen())
            {
                // A right-to-left window is mirrored where it is shown, above its content.
                if (L.IsRtl) context.PushTransform(new MatrixTransform(-1, 0, 0, 1, width, 0));
                // An absolute viewbox of the content's own size draws it one unit to one pixel,
                // without stretching.
                VisualBrush brush = new VisualBrush(content) { Viewbox = new Rect(0, 0, width, height), ViewboxUnits = BrushMappingMode.Absolute };
                context.DrawRectangle(brush, null, new Rect(0, 0, width, height));
            }
            // 96 dpi makes one device-independent unit one bitmap pixel, matching the width and
            // height above.
            RenderTargetBitmap bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(drawing);
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (FileStream file = File.Create(snapBase + ".png")) encoder.Save(file);
            Window.Close();
        }

        /// <summary>Reads the engine's "STATE MACHINE" line: the text key of its state, null for ok.</summary>
        private string LicenseReason(string line)
        {
            string[] states = { "ok", "missing", "expired", "wrong_machine", "invalid", "clock", "revoked", "offline" };
            string[] reasons = { null, "reasonMissing", "reasonExpired", "reasonWrongMachine", "reasonInvalid", "clock", "revoked", "needInternet" };
            // Example: "expired 3fa9" splits into "expired" and "3fa9", so machine becomes "3fa9"
            // and the result is "reasonExpired". A line of "ok" with no device code gives
            // "noDevice", and a missing or unknown first word gives "verifyFail" with machine left
            // unchanged.
            string[] parts = (line ?? "").Trim().Split(new[] { ' ' }, 2);
            int at = Array.IndexOf(states, parts[0]);
            if (at < 0) return "verifyFail";
            machine = parts.Length > 1 ? parts[1].Trim() : "";
            return machine.Length == 0 ? "noDevice" : reasons[at];
        }

        /// <summary>
        /// Opens the dialog modally and acts on its outcome: Retry reruns the whole check, which
        /// may open the dialog again, and neither licence nor trial closes the main window.
        /// </summary>
        private void Activate()
        {
            ActivationWindow dialog = new ActivationWindow(reason, machine) { Owner = Window };
            dialog.ShowDialog();
            if (dialog.Retry)
            {
                CheckLicense();
                return;
            }
            licensed = dialog.Licensed;
            // A dialog closed without taking the trial keeps any trial accepted earlier.
            if (dialog.Trial != null) trial = dialog.Trial;
            if (!licensed && trial == null)
            {
                Window.Close();
                return;
            }
            ShowBanner();
            UpdateStart();
        }

        private void ShowBanner()
        {
            // The banner shows only for a trial without a licence; its text is refreshed whenever
            // a trial is known.
            Window.TrialBanner.Visibility = trial != null && !licensed ? Visibility.Visible : Visibility.Collapsed;
            if (trial != null) Show(Window.TrialText, () => TrialCounts(trial, "trialBanner", "trialBannerLeft", "trialBannerDone"));
        }

        /// <summary>The trial's counts as text: the daily number (nothing used yet), what is left, or none left.</summary>
        internal static string TrialCounts(TrialResult counts, string perDay, string left, string usedUp)
        {
            // Example with PerDay 3: Remaining -1 gives the daily offer of 3, Remaining 2 gives 2
            // of 3 left, and Remaining 0 gives the used-up text.
            return counts.Remaining < 0 ? L.F(perDay, counts.PerDay)
                : counts.Remaining > 0 ? L.F(left, counts.Remaining, counts.PerDay) : L.T(usedUp);
        }

        internal static string TrialError(ActivationException ex)
        {
            return L.T(ex.Code == "network" ? "trialNetwork" : ex.Code == "slow_down" ? "trialBusy" : "trialFail");
        }

        /// <summary>Takes the trial ticket that each run needs; its counts update the banner.</summary>
        private async Task<bool> TakeTicket()
        {
            // Disabled while the ticket is requested; finally's UpdateStart enables it again.
            Window.StartButton.IsEnabled = false;
            try
            {
                TrialResult ticket = await ActivationClient.TrialTicket(machine, Guid.NewGuid().ToString());
                // A -1 in the reply leaves the current count as it was.
                if (ticket.PerDay != -1) trial.PerDay = ticket.PerDay;
                if (ticket.Remaining != -1) trial.Remaining = ticket.Remaining;
                return true;
            }
            catch (ActivationException ex)
            {
                // A used-up answer sets Remaining to 0, so the banner shows that no trial runs are
                // left.
                if (ex.Code == "trial_used_up") trial.Remaining = 0;
                Say(ex.Code == "trial_used_up" ? L.T("trialLimit") : TrialError(ex));
                return false;
            }
            finally
            {
                ShowBanner();
                UpdateStart();
            }
        }

        private void ShowPanel(StackPanel panel)
        {
            foreach (StackPanel each in new[] { Window.FormPanel, Window.ProgressPanel, Window.DonePanel })
                each.Visibility = each == panel ? Visibility.Visible : Visibility.Collapsed;
        }

        private async void Start(object sender, RoutedEventArgs e)
        {
            if (!File.Exists(input))
            {
                Say(L.T("inputGone"));
                return;
            }
            // Only a patched state asks before processing again; for example PatchedBoth names
            // both methods, while Clean or Unreadable asks nothing.
            string before = state == PatchState.PatchedNitro ? "Nitro" : state == PatchState.PatchedNova ? "Nova"
                : state == PatchState.PatchedBoth ? L.T("bothMethods") : null;
            if (before != null && MessageBox.Show(L.F("reprocess", before), "Nitro Method",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Checked before the ticket, so no trial ticket is spent when the engine is absent.
            if (!File.Exists(Engine.ExePath))
            {
                Say(L.T("incomplete"));
                return;
            }
            if (!licensed && !await TakeTicket()) return;

            // Copied now, so changing the method or paths during the run does not affect this run
            // or its result text.
            string method = Method, source = input, target = output;
            ShowProgress(method);
            Stopwatch watch = Stopwatch.StartNew();
            Func<string> elapsed = () => L.F("secShort", (int)watch.Elapsed.TotalSeconds);
            // Ticks each second and redraws the elapsed seconds, truncated, through Show so a
            // language switch keeps it.
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += (s, a) => Show(Window.ElapsedText, elapsed);
            timer.Start();
            running = new CancellationTokenSource();
            Task<int> job;
            try
            {
                // The engine reports its lines off the UI thread; BeginInvoke queues each one to
                // Stage on the dispatcher.
                job = Engine.Run(line => Window.Dispatcher.BeginInvoke(new Action(() => Stage(line))),
                    running.Token, "process", method.ToLowerInvariant(), source, target);
            }
            catch (Exception)
            {
                job = null;
            }
            // A start failure leaves job null and code -1, which picks the startFail message
            // below.
            int code = job == null ? -1 : await job;
            timer.Stop();
            watch.Stop();
            // Read before running is cleared, since cancelling only sets the token.
            bool cancelled = running.IsCancellationRequested;
            running = null;
            if (cancelled)
            {
                // The partial output is deleted; a failure to delete is ignored.
                try { File.Delete(target); } catch { }
                ShowPanel(Window.FormPanel);
                return;
            }
            if (code != 0)
            {
                ShowPanel(Window.FormPanel);
                Say(L.T(job == null ? "startFail" : "patchFail"));
                return;
            }
            long sizeBefore = new FileInfo(source).Length, sizeAfter = new FileInfo(target).Length;
            Window.OriginalSize.Text = Megabytes(sizeBefore);
            Show(Window.ProcessedSize, () => Megabytes(sizeAfter) + (sizeAfter == sizeBefore ? L.T("sameSize") : ""));
            // Rounded here while the live counter truncates, so 4.6 seconds ticks as 4 but
            // finishes as 5.
            int seconds = (int)Math.Round(watch.Elapsed.TotalSeconds);
            Show(Window.DoneInfo, () => L.F("doneInfo", method, seconds));
            ShowPanel(Window.DonePanel);
        }

        private void ShowProgress(string method)
        {
            ShowPanel(Window.ProgressPanel);
            Show(Window.ProgressTitle, () => L.F("processingWith", method));
            Show(Window.StageText, () => L.T("preparing"));
            Show(Window.ElapsedText, () => L.F("secShort", 0));
            Window.Bar.Value = 0;
            Window.CancelButton.IsEnabled = true;
        }

        /// <summary>Shows one of the engine's stage lines: a stage word, with a percent after "processing".</summary>
        private void Stage(string line)
        {
            // Lines queued before the run ended or was cancelled arrive late and are ignored.
            if (running == null || running.IsCancellationRequested) return;
            string[] parts = line.Split(' ');
            int percent;
            // "processing 42" moves the bar to 42; a missing or non-numeric percent leaves it
            // where it was.
            if (parts[0] == "processing" && parts.Length == 2 && int.TryParse(parts[1], out percent)) Window.Bar.Value = percent;
            // Only these four stage words change the text; any other line is ignored.
            if (parts[0] == "preparing" || parts[0] == "audio" || parts[0] == "processing" || parts[0] == "saving")
                Show(Window.StageText, () => L.T(parts[0]));
        }

        private static string Megabytes(long bytes)
        {
            // Divides by 1048576, so 5242880 bytes reads "5.0 MB", with the current culture's
            // decimal separator.
            return string.Format("{0:0.0} MB", bytes / 1048576.0);
        }

        private void OpenVideo(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog { Title = L.T("openTitle"), Filter = L.T("mp4Filter") };
            if (dialog.ShowDialog(Window) == true) Choose(dialog.FileName);
        }

        private void Choose(string path)
        {
            // Only the extension is checked; the file's content is judged later by Inspect.
            if (!path.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase))
            {
                Say(L.T("needMp4"));
                return;
            }
            input = Path.GetFullPath(path);
            Window.FileNameText.Text = Path.GetFileName(input);
            Window.EmptyDrop.Visibility = Visibility.Collapsed;
            Window.ChosenPanel.Visibility = Visibility.Visible;
            DefaultOutput();
            UpdateStart();
            inspection = Inspect();
        }

        private async Task Inspect()
        {
            // Captured so a result that arrives after another video was chosen is dropped by the
            // check below.
            string path = input;
            state = PatchState.Unreadable;
            Show(Window.StateText, () => L.T("inspecting"));
            PatchState found = await Task.Run(() => VideoInspector.Inspect(path));
            if (path != input) return;
            state = found;
            string key = found == PatchState.Clean ? "clean" : found == PatchState.PatchedNitro ? "patchedNitro"
                : found == PatchState.PatchedNova ? "patchedNova" : found == PatchState.PatchedBoth ? "patchedBoth" : "inspectFail";
            Show(Window.StateText, () => L.T(key));
        }

        private void DefaultOutput()
        {
            if (input == null) return;
            // Example: D:\clips\a.mp4 with Nova selected gives D:\clips\a (Nova).mp4, and
            // switching the radio renames it again.
            output = Path.Combine(Path.GetDirectoryName(input), Path.GetFileNameWithoutExtension(input) + " (" + Method + ").mp4");
            Window.OutputText.Text = output;
        }

        private void SaveAs(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog
            {
                Title = L.T("saveTitle"),
                Filter = L.T("mp4Filter"),
                InitialDirectory = Path.GetDirectoryName(output),
                FileName = Path.GetFileName(output),
            };
            if (dialog.ShowDialog(Window) != true) return;
            // Writing over the input is refused, comparing full paths case-insensitively.
            if (string.Equals(Path.GetFullPath(dialog.FileName), input, StringComparison.OrdinalIgnoreCase))
            {
                Say(L.T("sameFile"));
                return;
            }
            output = dialog.FileName;
            Window.OutputText.Text = output;
        }
    }
}
