/*
 * Drives the licence dialog through three panels: EmailStep sends a code to an address, CodeStep
 * submits that six-digit code with the device code and name, and ResultStep shows the request's
 * state. A submitted request's id and secret are saved in pending. Its status is then polled every
 * 60 seconds, or longer when the server answers slow_down, until it is approved, rejected or gone.
 * Approval fetches a lease and passes it to the engine's install command. Every server call goes
 * through Call, which disables the panels and shows any ActivationException, and the caller reads
 * Licensed, Retry and Trial once the dialog closes.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace NitroMethod
{
    /// <summary>
    /// The licence dialog: e-mail activation through ActivationClient, with the unfinished request
    /// kept in PendingActivation, and the free trial's offer. It ends licensed, in trial, asking for
    /// a retry, or closed.
    /// </summary>
    internal partial class ActivationWindow : Window
    {
        public const string BuyUrl = "https://nitromethod.example/buy";

        /// <summary>
        /// Read by MainController.Activate after ShowDialog returns: Retry makes it run the licence
        /// check again, Licensed ends activation, and a non-null Trial is kept as the accepted
        /// trial.
        /// </summary>
        public bool Licensed, Retry;
        public TrialResult Trial;

        private readonly string machine;
        /// <summary>
        /// The trial status fetched by LoadTrial; it stays null until that call returns, and the
        /// trial button copies it into Trial.
        /// </summary>
        private TrialResult offer;
        private bool closed;
        private readonly PendingActivation pending = PendingActivation.Load();
        /// <summary>
        /// Polls the pending request's status; Check stops it before each call, and Handle or a
        /// failed Check starts it again.
        /// </summary>
        private readonly DispatcherTimer poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };

        public ActivationWindow(string reason, string machine)
        {
            InitializeComponent();
            this.machine = machine;
            Themes.Apply(Resources);
            L.Apply(Resources);
            FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            ReasonText.Text = L.T(reason);
            // Prefilled from the saved request, so the same address and name are offered again.
            EmailBox.Text = pending.Email;
            NameBox.Text = pending.Name;

            RetryButton.Click += (s, e) =>
            {
                Retry = true;
                Close();
            };
            SendButton.Click += (s, e) => SendCode(false);
            ResendButton.Click += (s, e) => SendCode(true);
            ChangeEmailButton.Click += (s, e) => Step(EmailStep);
            VerifyButton.Click += (s, e) => Verify();
            CheckNowButton.Click += (s, e) => Check(true);
            NewRequestButton.Click += (s, e) =>
            {
                // Polling stops and the saved request is dropped, so no later tick asks about the
                // cleared id.
                poll.Stop();
                pending.ClearRequest();
                Step(EmailStep);
            };
            TrialButton.Click += (s, e) =>
            {
                Trial = offer;
                Close();
            };
            BuyLink.Click += (s, e) => Process.Start(BuyUrl);
            poll.Tick += (s, e) =>
            {
                // A DispatcherTimer keeps ticking after its window closes, so the first tick after
                // Closed stops it.
                if (closed) poll.Stop();
                else Check(false);
            };
            Closed += (s, e) => closed = true;
            LoadTrial();

            // These reasons come from a licence check that failed or could not run, not from a
            // missing licence; the window offers Retry, which MainController.Activate answers by
            // running the check again.
            if (new[] { "engineMissing", "verifyFail", "noDevice", "clock", "needInternet" }.Contains(reason))
            {
                RetryButton.Visibility = Visibility.Visible;
            }
            else if (pending.HasRequest)
            {
                ShowResult(L.T("pendingTitle"), L.T("pendingText"));
                // A saved request resumes at the waiting panel with an immediate status check.
                Check(false);
            }
            else
            {
                Step(EmailStep);
            }
        }

        private async void LoadTrial()
        {
            try
            {
                offer = await ActivationClient.TrialStatus(machine);
                TrialOfferText.Text = MainController.TrialCounts(offer, "trialOffer", "trialOfferLeft", "trialUsedUp");
                // Only a Remaining of zero disables the trial; a negative Remaining means nothing
                // used yet, as TrialCounts reads it.
                TrialButton.IsEnabled = offer.Remaining != 0;
            }
            catch (ActivationException ex)
            {
                TrialOfferText.Text = MainController.TrialError(ex);
            }
        }

        private void Step(FrameworkElement step)
        {
            // Exactly one of the three panels is visible at a time.
            foreach (FrameworkElement each in new FrameworkElement[] { EmailStep, CodeStep, ResultStep })
                each.Visibility = each == step ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ShowResult(string title, string text)
        {
            ResultTitle.Text = title;
            ResultText.Text = text;
            Step(ResultStep);
        }

        private void ShowError(string text)
        {
            ErrorText.Text = text;
            ErrorBox.Visibility = Visibility.Visible;
        }

        /// <summary>Runs one server call with the window disabled; returns its error, shown, or null.</summary>
        private async Task<ActivationException> Call(Func<Task> call)
        {
            // Hides the last error and disables the panels so a second click cannot start another
            // call while this one awaits; finally enables them again even when the call throws.
            ErrorBox.Visibility = Visibility.Collapsed;
            Steps.IsEnabled = false;
            try
            {
                await call();
                return null;
            }
            catch (ActivationException ex)
            {
                ShowError(Describe(ex));
                return ex;
            }
            finally
            {
                Steps.IsEnabled = true;
            }
        }

        private static string Describe(ActivationException ex)
        {
            switch (ex.Code)
            {
                case "network": return L.T("errNetwork");
                case "invalid_email": return L.T("errInvalidEmail");
                // For slow_down, a RetryAfter of 0 or less gives a vague wait, 30 gives seconds,
                // and 61 rounds up to (61 + 59) / 60 = 2 minutes. Codes not listed here, not_found
                // among them, end in errUnknown.
                case "slow_down":
                    return L.F("errRateLimited", ex.RetryAfter <= 0 ? L.T("waitAWhile")
                        : ex.RetryAfter < 60 ? L.F("waitSeconds", ex.RetryAfter) : L.F("waitMinutes", (ex.RetryAfter + 59) / 60));
                case "mail_failed": return L.T("errMail");
                case "invalid_code": return L.T("errInvalidCode");
                case "code_expired": return L.T("errCodeExpired");
                case "too_many_attempts": return L.T("errAttempts");
                case "device_limit": return L.T("errDevices");
                default: return L.T("errUnknown");
            }
        }

        private async void SendCode(bool again)
        {
            string email = EmailBox.Text.Trim();
            int at = email.IndexOf('@');
            if (at < 0 || email.IndexOf('.', at) < 0)
            {
                ShowError(L.T("badEmail"));
                return;
            }
            // A non-null result means the error is already shown, so the code step is not reached.
            if (await Call(() => ActivationClient.RequestCode(email)) != null) return;
            CodeSentText.Text = again ? L.T("newCodeSent") : L.F("codeSent", email);
            Step(CodeStep);
        }

        private async void Verify()
        {
            string code = CodeBox.Text.Trim();
            // After trimming, exactly six ASCII digits; "12345" and "12a456" are refused before
            // any server call.
            if (!Regex.IsMatch(code, "^[0-9]{6}$"))
            {
                ShowError(L.T("enterCode"));
                return;
            }
            SubmitResult result = null;
            string email = EmailBox.Text.Trim(), name = NameBox.Text.Trim();
            // result is assigned inside the lambda, so it is set only when Call returns null.
            if (await Call(async () => result = await ActivationClient.Submit(email, code, machine, name)) != null) return;
            pending.Email = email;
            pending.Name = name;
            pending.RequestId = result.RequestId;
            pending.Secret = result.Secret;
            // Saved before Handle runs, so the request id and secret are kept even if activation
            // does not finish in this window.
            pending.Save();
            Handle(result.State, false);
        }

        /// <summary>Asks for the pending request's state; now is true when the user asked.</summary>
        private async void Check(bool now)
        {
            // Stopped first so a tick cannot start a second status call while this one awaits.
            poll.Stop();
            ActivationState state = null;
            ActivationException error = await Call(async () => state = await ActivationClient.Status(pending.RequestId, pending.Secret));
            if (error == null)
            {
                Handle(state, now);
            }
            else if (error.Code == "not_found")
            {
                // The server no longer knows the request, so it is forgotten and the user starts
                // over at the e-mail step.
                pending.ClearRequest();
                Step(EmailStep);
                ShowError(L.T("requestGone"));
            }
            else
            {
                // Other failures retry later: slow_down with a RetryAfter of 120 waits 120
                // seconds, anything else 60.
                poll.Interval = TimeSpan.FromSeconds(error.Code == "slow_down" && error.RetryAfter > 0 ? error.RetryAfter : 60);
                poll.Start();
            }
        }

        private async void Handle(ActivationState state, bool now)
        {
            // Resets any slow_down back-off, so a longer interval lasts for one wait only.
            poll.Interval = TimeSpan.FromSeconds(60);
            if (state.Status == "pending")
            {
                ShowResult(L.T("pendingTitle"), L.T("pendingText"));
                // Only a check the user asked for reports that the request is not reviewed yet;
                // automatic polls stay quiet.
                if (now) ShowError(L.T("notReviewed"));
                poll.Start();
            }
            else if (state.Status == "rejected")
            {
                ShowResult(L.T("rejectedTitle"), state.Reason.Length > 0 ? L.F("rejectedReason", state.Reason) : L.T("contactUs"));
            }
            else if (state.Status == "approved" && state.Token.Length > 0)
            {
                ShowResult(L.T("approvedTitle"), L.T("activating"));
                LeaseResult lease = null;
                // Exchanges the approval token for a lease tied to this device code.
                if (await Call(async () => lease = await ActivationClient.Lease(state.Token, machine)) != null) return;
                if (lease.Status == "revoked")
                {
                    ShowResult("", L.T("revoked"));
                }
                else if (lease.Status != "ok")
                {
                    ShowError(L.T("errUnknown"));
                }
                else if (await Install(lease.Lease))
                {
                    // Only a successful install clears the saved request and closes the dialog
                    // licensed; a failed install keeps the request.
                    pending.ClearRequest();
                    Licensed = true;
                    Close();
                }
                else
                {
                    ShowResult(L.T("installFailTitle"), L.T("installFail"));
                }
            }
            else
            {
                ShowError(L.T("errUnknown"));
            }
        }

        private static async Task<bool> Install(string lease)
        {
            try
            {
                // Runs the engine's install command with its output lines discarded; exit code 0
                // is success, and an engine that cannot start counts as failure.
                return await Engine.Run(line => { }, CancellationToken.None, "install", lease) == 0;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
