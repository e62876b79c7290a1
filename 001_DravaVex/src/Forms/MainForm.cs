/*
 * Drives a card enrollment workflow in one window by swapping user controls into the center panel:
 * reader selection, an action menu, progress and results. Each control reports back through
 * CloseCallback, which picks the next control and, for enroll, de-enroll or authenticate, starts a
 * card operation on the background worker. Progress travels as UserState objects through
 * ReportProgress. Each operation returns an Action, and RunWorkerCompleted invokes it on the UI
 * thread to show the result. Shared state is the current reader, card and control, plus a flag
 * that requests one sensor self-check after each reader selection.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using log4net;
using Brisaria.SmartCards;
using Brisaria.SmartCards.BrisariaCard;
using DravaVex.Controls;
using DravaVex.Extensions;
using DravaVex.Properties;
using DravaVex.Repositories;
using DravaVex.Repositories.Models;
using DravaVex.Repositories.Sql;
using DravaVex.Settings;
using DravaVex.UserControls;

namespace DravaVex.Forms
{
    public partial class MainForm : BaseForm
    {
        #region Constants

        /// <summary>
        /// Static, so it is built from the database settings when the class is first used; it backs
        /// the passphrase lookup and is also handed to the reader selector.
        /// </summary>
        private static readonly ICardRepository CardRepository = new SqlCardRepository(AppSettings.Instance.Database);

        #endregion

        #region Private Fields

        private readonly ILog _log = LogManager.GetLogger(typeof(MainForm));

        /// <summary>
        /// Card info panel placed on top of the progress control; each Run method clears its Card
        /// before showing it, and the worker sets it and then reads the card back from it.
        /// </summary>
        private readonly CardInfoPanel _slimPanel = new CardInfoPanel();
        private readonly SelectActionControl _selectActionControl = new SelectActionControl();
        private readonly ResultsControl _resultsControl = new ResultsControl();
        private readonly ProgressControl _progressControl = new ProgressControl();
        private readonly ReaderSelectorControl _selectorControl = new ReaderSelectorControl(CardRepository);

        /// <summary>
        /// The control shown in the center panel; SetControl closes it before replacing it, and the
        /// card-removal handler compares against it to decide whether to leave the action menu.
        /// </summary>
        private Window _currentControl;
        /// <summary>
        /// Reader of the selected card; CloseCallback subscribes to its CardRemoved when a card is
        /// chosen, and OpenReaderSelection unsubscribes.
        /// </summary>
        private ZCardReader _currentReader;
        private ZCard _currentCard;

        /// <summary>
        /// OpenReaderSelection sets this, and OpenActionMenu clears it after its first check, so
        /// the sensor self-check runs at most once per card selection.
        /// </summary>
        private bool _doSelfCheck;

        #endregion

        #region Constructors

        public MainForm()
        {
            InitializeComponent();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Looks up the card record by its CPLC rendered as a hex string and returns the stored
        /// passphrase. A null CPLC, a missing record or any repository exception yields null, with
        /// the exception only logged, so GetPassphrase can fall back to asking the user.
        /// </summary>
        private byte[] GetPassphraseFromRepository(byte[] cplc)
        {
            try
            {
                Card card = cplc != null
                    ? CardRepository.Get(cplc.ByteArrayToHexString())
                    : null;

                return card?.Passphrase;
            }
            catch (Exception ex)
            {
                _log.Error($"Unable to retrieve passphrase from database. Reason: {ex.Message}", ex);
                return null;
            }
        }

        /// <summary>
        /// Prefers the stored passphrase and prompts only when none is found; the typed text is
        /// parsed as hex.
        /// </summary>
        private byte[] GetPassphrase(byte[] cplc)
        {
            // Try to get passphrase from repository
            byte[] result = GetPassphraseFromRepository(cplc);
            if (result != null)
                return result;

            // Ask user for passphrase
            string passphrase = Microsoft.VisualBasic.Interaction.InputBox("Passphrase (in hex):", "Passphrase Verification", "30303030");
            result = passphrase.HexStringToByteArray();
            // A null or empty byte array ends the operation with an exception, which the calling
            // Run method's catch turns into a failed result screen.
            if (result == null || result.Length == 0)
                throw new ApplicationException("Passphrase is empty or passphrase entry was canceled");

            return result;
        }

        private void OnLoad()
        {
            // Set version
            Text = $"QuanoVel Card Enroll";
            labelVersion.Text = Misc.Utilities.GetApplicationVersion().ToString();
            // The reader manager must be initialized before the reader selector opens on the next
            // line; OnClose terminates it.
            ZCardReaderManager.Initialize();

            OpenReaderSelection();
        }

        /// <summary>
        /// On form closing, a running worker is asked to stop; CancelAsync only sets
        /// CancellationPending, which the operations check where they poll.
        /// </summary>
        private void OnClose()
        {
            if (backgroundWorker.IsBusy)
                backgroundWorker.CancelAsync();

            ZCardReaderManager.Terminate();
        }

        /// <summary>
        /// Detaches the removal handler from the old reader so a later removal there cannot trigger
        /// navigation, and re-arms the self-check for the next selected card.
        /// </summary>
        private void OpenReaderSelection()
        {
            if (_currentReader != null)
                _currentReader.CardRemoved -= CurrentReaderOnCardRemoved;

            _doSelfCheck = true;

            SetControl(_selectorControl);
        }

        /// <summary>
        /// Maps the number of samples already collected to an animation. Indices 0 to 3 share the
        /// centered placement, and 4 through 9 each ask for a different offset; for example, after
        /// 5 samples the backward animation is shown. Any other index throws.
        /// </summary>
        private Image GetPlacementAnimations(int index)
        {
            switch (index)
            {
                case 0:
                case 1:
                case 2:
                case 3:
                    return Resources.Animation_FingerCentered;

                case 4:
                    return Resources.Animation_FingerForward;

                case 5:
                    return Resources.Animation_FingerBackward;

                case 6:
                    return Resources.Animation_FingerLeftForward;

                case 7:
                    return Resources.Animation_FingerLeftBackward;

                case 8:
                    return Resources.Animation_FingerRightForward;

                case 9:
                    return Resources.Animation_FingerRightBackward;
            }
            throw new ArgumentException("Invalid index received");
        }

        /// <summary>
        /// Text counterpart of GetPlacementAnimations with the same index ranges, so the
        /// instruction and the animation match for a given sample count.
        /// </summary>
        private string GetPlacementInstructions(int index)
        {
            switch (index)
            {
                case 0:
                case 1:
                case 2:
                case 3:
                    return "Place your finger centered over the sensor.";

                case 4:
                    return "Move your finger slightly forward.";

                case 5:
                    return "Move your finger slightly backward.";

                case 6:
                    return "Move your finger slightly to the left and forward.";

                case 7:
                    return "Move your finger slightly to the left and backward.";

                case 8:
                    return "Move your finger slightly to the right and forward.";

                case 9:
                    return "Move your finger slightly to the right and backward.";
            }
            throw new ArgumentException("Invalid index received");
        }

        /// <summary>
        /// Enrolls one finger and returns true only on ZEnrollResult.Success. RunEnroll treats
        /// false as a user cancellation, not an error, so a timeout is thrown instead.
        /// </summary>
        private bool Enroll(BackgroundWorker worker, ZBrisariaCard card, int fingerNumber)
        {
            // This first message carries no animation or percentage, so the progress control shows
            // only a title and description until the card raises its first state.
            worker.ReportProgress(0, new UserState("Enrollment", "Please DO NOT put your finger on sensor ...", false));

            // Add event-handler for BrisariaCard Enroll State change
            EventHandler<ZDravaVexStateEvent> enrollStateHandler = (sender, e) =>
            {
                // Runs on each enrollment state change and derives progress from the session
                // counts; for example, 10 total with 3 remaining gives 7 collected and a 10
                // percent step per sample.
                ZEnrollSession session = e.Session;
                int totalFingerSamples = session.FingerSamplesCount;
                int samplesToCollect = session.FingerSamplesRemainingCount;
                int samplesAlreadyCollected = totalFingerSamples - samplesToCollect;
                double samplePercentage = 100.0 / totalFingerSamples;
                string title = "";
                string description = $"Finger: {fingerNumber + 1}, Progress: {samplesAlreadyCollected} / {totalFingerSamples}";
                Image animation = null;
                bool animationLooped = true;
                int animationMaxFrames = 0;
                TimeSpan sleepTime = TimeSpan.Zero;
                switch (e.State)
                {
                    case ZEnrollState.PutFinger:
                        // The finger prefix appears only before the first sample; for finger index
                        // 1 with nothing collected, the title begins "Enrolling 2 finger."
                        // followed by the centered-placement hint.
                        title = $"{(samplesAlreadyCollected == 0 ? $"Enrolling {fingerNumber + 1} finger. " : "")}{GetPlacementInstructions(samplesAlreadyCollected)}";
                        animation = GetPlacementAnimations(samplesAlreadyCollected);
                        break;

                    case ZEnrollState.HoldFinger:
                        title = "Please keep finger on sensor until BEEP ...";
                        animation = Resources.Animation_Hold;
                        break;

                    case ZEnrollState.FingerSampleRegistered:
                        // The beep marks the captured sample, which the hold prompt tells the user
                        // to wait for.
                        System.Console.Beep();
                        title = $"Please lift the finger up from the sensor ...\r\nFinger captured, touches left: {samplesToCollect}";
                        animation = Resources.Animation_HoldDone;
                        animationLooped = false;
                        break;

                    case ZEnrollState.LiftFingerTooFast:
                        title = "Finger is lifted too fast. Please follow the depicted instructions.";
                        animation = Resources.Animation_LiftTooFast;
                        animationLooped = false;
                        // The only nonzero pause; it keeps the too-fast title up for 4 s before
                        // the next state can replace it.
                        sleepTime = TimeSpan.FromSeconds(4);
                        break;

                    case ZEnrollState.None:
                        break;

                    case ZEnrollState.BadSensorCoverage:
                        title = "Bad sensor coverage, please lift up the finger and retry ...";
                        animation = Resources.Animation_BadCoverage;
                        animationLooped = false;
                        break;
                }

                // Complete, and any state not listed, leave the title empty, so nothing is
                // reported for them.
                if (!string.IsNullOrWhiteSpace(title))
                {
                    // With an animation, the looped flag and frame limit go to the progress
                    // control; otherwise a percentage is sent, for example 7 collected at 10
                    // percent each reports 70.
                    if (animation != null)
                        worker.ReportProgress(0, new UserState(title, description, animation, animationLooped, animationMaxFrames));
                    else
                        worker.ReportProgress(0, new UserState(title, description, true, (int)(samplesAlreadyCollected * samplePercentage)));

                    Thread.Sleep(sleepTime);
                }
            };
            // The handler is attached only for this finger's Enroll call and removed in finally,
            // so handlers from earlier fingers never stack up, even when Enroll throws.
            card.EnrollState += enrollStateHandler;

            try
            {
                // Blocks until the card finishes this finger; results other than Success and
                // Timeout return false.
                ZEnrollResult result = card.Enroll(fingerNumber, ZFingerPosition.Unknown);
                if (result == ZEnrollResult.Timeout)
                    throw new TimeoutException("Finger not found before timeout");
                return result == ZEnrollResult.Success;
            }
            finally
            {
                card.EnrollState -= enrollStateHandler;
            }
        }

        /// <summary>
        /// Shows the progress control and queues the enroll sequence on the worker: reject an
        /// enrolled card, verify the passphrase if needed, delete old enrollment data, enroll each
        /// finger, then re-read bio-info to confirm. The worker returns an Action that
        /// RunWorkerCompleted runs. A worker that is still busy throws here, and CloseCallback's
        /// catch reports it.
        /// </summary>
        private void RunEnroll(ZCard card)
        {
            if (backgroundWorker.IsBusy)
                throw new ApplicationException("Background Worker is busy");

            SetControl(_progressControl, card);
            // Clearing the card first keeps the previous card's info off the panel until the
            // worker assigns the new one.
            _slimPanel.Card = null;
            _progressControl.SetTop(_slimPanel);

            backgroundWorker.RunWorkerAsync(new Func<BackgroundWorker, DoWorkEventArgs, Action>((worker, args) =>
            {
                worker.ReportProgress(0, new UserState("Enrollment", "Enrollment in progress ...", false));
                try
                {
                    _slimPanel.Card = card;
                    ZBrisariaCard c = (ZBrisariaCard)_slimPanel.Card;
                    ZBioInfo bioInfo = c.GetBioInfo();
                    // An enrolled card is refused, so enrolling it again needs a de-enroll from
                    // the action menu first.
                    if (bioInfo.IsEnrolled)
                        throw new InvalidOperationException("Already enrolled");

                    // If passphrase is not verified, then ask user to type it
                    if (c.IsPassphraseVerified == false)
                        c.VerifyPassphrase(GetPassphrase(c.GetCplc().Value));

                    // Delete previous enrollment
                    c.DeleteEnrolled();

                    // Enroll all fingers
                    for (int i = 0; i < bioInfo.EnrollFingerCount; ++i)
                    {
                        // A false result sets Cancel, so RunWorkerCompleted returns without
                        // invoking the empty Action and no result screen is shown.
                        if (!Enroll(worker, c, i))
                        {
                            args.Cancel = true;
                            return () =>
                            {
                                // Canceled by user
                            };
                        }
                    }

                    // Re-read bio-info
                    bioInfo = c.GetBioInfo();
                    // Confirms from freshly read bio-info that the card now reports enrollment; a
                    // mismatch is reported as a failure.
                    if (bioInfo.IsEnrolled == false)
                        throw new ApplicationException("Enrollment completed, but does not match the state");

                    // Built on the worker thread but invoked by RunWorkerCompleted, so the control
                    // updates run on the UI thread.
                    return () => // Done successfully
                    {
                        SetControl(_resultsControl, card);
                        _resultsControl.Title = "Success";
                        _resultsControl.Description = "Enrollment complete.";
                        _resultsControl.Image = Resources.Success;
                    };
                }
                catch (Exception ex)
                {
                    _log.Error($"Failed to enroll. Reason: {ex.Message}", ex);
                    return () =>
                    {
                        SetControl(_resultsControl, card);
                        _resultsControl.Title = "Failed";
                        _resultsControl.Description = $"Enrollment failed. Reason: {ex.Message}";
                        _resultsControl.Image = Resources.Fail;
                        // CloseType is Success while the card is still present, and Fail once it
                        // is removed or null.
                        _resultsControl.CloseType = card != null && !card.IsRemoved ? CloseType.Success : CloseType.Fail;
                    };
                }
            }));
        }

        /// <summary>
        /// Uses the same worker pattern as RunEnroll, but only verifies the passphrase when needed
        /// and deletes the enrolled data; it does not first check whether the card is enrolled.
        /// </summary>
        private void RunDeEnroll(ZCard card)
        {
            if (backgroundWorker.IsBusy)
                throw new ApplicationException("Background Worker is busy");

            SetControl(_progressControl, card);
            _slimPanel.Card = null;
            _progressControl.SetTop(_slimPanel);

            backgroundWorker.RunWorkerAsync(new Func<BackgroundWorker, DoWorkEventArgs, Action>((worker, args) =>
            {
                worker.ReportProgress(0, new UserState("De-Enrollment", "De-Enrollment in progress ...", false));
                try
                {
                    _slimPanel.Card = card;
                    ZBrisariaCard c = (ZBrisariaCard)_slimPanel.Card;

                    // If passphrase is not verified, then ask user to type it
                    if (c.IsPassphraseVerified == false)
                        c.VerifyPassphrase(GetPassphrase(c.GetCplc().Value));
                    
                    // Delete previous enrollment
                    c.DeleteEnrolled();

                    return () => // Done successfully
                    {
                        SetControl(_resultsControl, card);
                        _resultsControl.Title = "Success";
                        _resultsControl.Description = "De-Enrollment successful.";
                        _resultsControl.Image = Resources.Success;
                    };
                }
                catch (Exception ex)
                {
                    _log.Error($"Failed to de-enroll. Reason: {ex.Message}", ex);
                    return () =>
                    {
                        SetControl(_resultsControl, card);
                        _resultsControl.Title = "Failed";
                        _resultsControl.Description = $"De-Enrollment failed. Reason: {ex.Message}";
                        _resultsControl.Image = Resources.Fail;
                        _resultsControl.CloseType = card != null && !card.IsRemoved ? CloseType.Success : CloseType.Fail;
                    };
                }
            }));
        }

        /// <summary>
        /// Requires an enrolled card, waits for a finger, then runs one verification. The result
        /// screen shows Authenticated on a match, and otherwise the card's BioTryCounter.
        /// </summary>
        private void RunAuthenticate(ZCard card)
        {
            if (backgroundWorker.IsBusy)
                throw new ApplicationException("Background Worker is busy");

            SetControl(_progressControl, card);
            _slimPanel.Card = null;
            _progressControl.SetTop(_slimPanel);

            backgroundWorker.RunWorkerAsync(new Func<BackgroundWorker, DoWorkEventArgs, Action>((worker, args) =>
            {
                worker.ReportProgress(0, new UserState("Authentication", "Please put your finger on fingerprint sensor ...", false));
                try
                {
                    _slimPanel.Card = card;
                    ZBrisariaCard c = (ZBrisariaCard)_slimPanel.Card;
                    ZBioInfo bioInfo = c.GetBioInfo();
                    if (!bioInfo.IsEnrolled)
                        throw new InvalidOperationException("Not enrolled");

                    worker.ReportProgress(0, new UserState($"Please put your finger on sensor ...", "", false));
                    // Polls the sensor until a finger is present, checking CancellationPending on
                    // each pass so that closing the progress control, which calls CancelAsync, can
                    // end the wait.
                    while (true)
                    {
                        if (worker.CancellationPending)
                        {
                            args.Cancel = true;
                            return () =>
                            {
                                // Canceled by user
                            };
                        }

                        if (c.IsFingerPresent())
                            break;
                    }

                    worker.ReportProgress(0, new UserState($"Please keep finger on sensor until BEEP ...", "", false));
                    ZVerifyResult result = c.Verify();
                    Console.Beep();
                    c.Reset(true);

                    return () => // Done successfully
                    {
                        SetControl(_resultsControl, card);
                        // The Action captures result and c, so BioTryCounter is read on the UI
                        // thread when the Action runs.
                        _resultsControl.Title = result == ZVerifyResult.Match ? "Authenticated" : $"Not Authenticated, BTC = {c.BioTryCounter}";
                        _resultsControl.Description = "";
                        _resultsControl.Image = result == ZVerifyResult.Match ? Resources.Success : Resources.Fail;
                    };
                }
                catch (Exception ex)
                {
                    _log.Error($"Failed to authenticate. Reason: {ex.Message}", ex);
                    return () =>
                    {
                        SetControl(_resultsControl, card);
                        _resultsControl.Title = "Failed";
                        _resultsControl.Description = $"Authenticate failed. Reason: {ex.Message}";
                        _resultsControl.Image = Resources.Fail;
                        _resultsControl.CloseType = card != null && !card.IsRemoved ? CloseType.Success : CloseType.Fail;
                    };
                }
            }));
        }

        /// <summary>
        /// The self-check runs only when it is enabled in settings, a card was just selected, and
        /// the card is a ZBrisariaCard. A non-success result only warns, while an exception also
        /// disables the action buttons.
        /// </summary>
        private void OpenActionMenu()
        {
            bool enableButtons = true;
            // _doSelfCheck is true only after OpenReaderSelection, so returning to the menu from
            // progress or results skips the check.
            if (AppSettings.Instance.DoSensorSelfCheck && _doSelfCheck && _currentCard is ZBrisariaCard)
            {
                ZBrisariaCard c = (ZBrisariaCard)_currentCard;
                try
                {
                    // Perform BIST
                    ZSensorInfo sensorInfo = c.GetSensorInfo();
                    if (sensorInfo.BistResult != ZBistResult.Success)
                        Misc.Messages.ShowWarning($"Sensor self-check was not successful: {sensorInfo.BistResult}");
                }
                catch (Exception ex)
                {
                    Misc.Messages.ShowWarning("Failed to run sensor self-check, reason: " + ex.Message);
                    enableButtons = false;
                }
                finally
                {
                    // Cleared in finally so that even a failed self-check is not retried for the
                    // same selection.
                    _doSelfCheck = false;
                }
            }

            SetControl(_selectActionControl);
            // Buttons are enabled after SetControl has opened the menu; only an exception during
            // the self-check disables them.
            _selectActionControl.SetEnabled(enableButtons);
        }

        /// <summary>
        /// Closes the current control before replacing it, so only one control is open at a time.
        /// It then opens the new one with the current reader, the given card or else the current
        /// card, and CloseCallback, through which every control reports back. A null control throws
        /// before anything changes.
        /// </summary>
        private void SetControl(Window control, ZCard card = null)
        {
            if (control == null)
                throw new ArgumentNullException(nameof(control));

            _currentControl?.Close();

            panelCenter.Controls.Clear();

            _currentControl = control;
            panelCenter.Controls.Add(control);

            _currentControl.Open(_currentReader, card ?? _currentCard, CloseCallback);
        }

        #endregion

        #region Private Event-Handlers

        /// <summary>
        /// Removal events may arrive off the UI thread, so the handler re-posts itself with
        /// BeginInvoke. Only removal of the selected card while the action menu is shown forces
        /// reader selection; during progress or results, CloseCallback checks IsRemoved when that
        /// control closes.
        /// </summary>
        private void CurrentReaderOnCardRemoved(object sender, ZCardReaderCardEventArgs e)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(() => CurrentReaderOnCardRemoved(sender, e)));
                return;
            }

            if (e.Card == _currentCard && _currentControl == _selectActionControl)
            {
                OpenReaderSelection();
            }
        }

        /// <summary>
        /// Routes by the control that closed: the sender identifies it, and args.Type and
        /// args.Arguments carry its outcome. Any exception, including a busy worker or a failed
        /// cast, is shown and logged, and then reader selection reopens.
        /// </summary>
        private void CloseCallback(object sender, CloseEventArgs args)
        {
            try
            {
                // Reader Selector closed
                if (sender == _selectorControl && args.Type == CloseType.Success)
                {
                    // The selector passes the chosen card as the first argument; a null card
                    // leaves the reader null, and no removal handler is attached.
                    _currentCard = (ZCard)args.Arguments[0];
                    _currentReader = _currentCard?.CardReader;
                    if (_currentReader != null)
                    {
                        _currentReader.CardRemoved += CurrentReaderOnCardRemoved;
                    }

                    OpenActionMenu();
                    return;
                }

                // Action menu closed
                if (sender == _selectActionControl)
                {
                    // A failed close, or a card that is missing or removed, goes back to reader
                    // selection before the chosen action is read.
                    if (args.Type == CloseType.Fail || _currentCard == null || _currentCard.IsRemoved)
                    {
                        OpenReaderSelection();
                        return;
                    }
                    SelectActionControl.Action action = (SelectActionControl.Action)args.Arguments[0];

                    if (action == SelectActionControl.Action.Enroll)
                    {
                        RunEnroll(_currentCard);
                        return;
                    }

                    if (action == SelectActionControl.Action.DeEnroll)
                    {
                        RunDeEnroll(_currentCard);
                        return;
                    }

                    if (action == SelectActionControl.Action.Authenticate)
                    {
                        RunAuthenticate(_currentCard);
                        return;
                    }
                }

                // Progress control closed
                if (sender == _progressControl)
                {
                    ((ZBrisariaCard)_currentCard)?.Cancel();
                    // The card's Cancel and repeated CancelAsync calls request the stop. DoEvents
                    // lets the posted worker completion be processed so IsBusy clears, and the
                    // loop waits 100 ms between checks.
                    while (backgroundWorker.IsBusy)
                    {
                        backgroundWorker.CancelAsync();
                        Application.DoEvents();
                        Thread.Sleep(100);
                    }

                    // Once the worker has stopped, a failed close or a missing or removed card
                    // goes back to reader selection; otherwise the action menu reopens.
                    if (args.Type == CloseType.Fail || _currentCard == null || _currentCard.IsRemoved)
                    {
                        OpenReaderSelection();
                        return;
                    }

                    OpenActionMenu();
                    return;
                }

                // Results control closed
                if (sender == _resultsControl)
                {
                    // Results use the same routing as the progress control.
                    if (args.Type == CloseType.Fail || _currentCard == null || _currentCard.IsRemoved)
                    {
                        OpenReaderSelection();
                        return;
                    }

                    OpenActionMenu();
                }
            }
            catch (Exception ex)
            {
                Misc.Messages.ShowError($"Something went wrong. Reason: {ex.Message}");
                _log.Error($"Failed to process close callback. Reason: {ex.Message}", ex);
                OpenReaderSelection();
            }
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            OnLoad();
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            OnClose();
        }

        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = (BackgroundWorker)sender;
            Func<BackgroundWorker, DoWorkEventArgs, Action> doWorkHandler = (Func<BackgroundWorker, DoWorkEventArgs, Action>)e.Argument;
            // Unpacks the Func passed to RunWorkerAsync and stores the Action it returns as the
            // result, keeping each operation's work and its UI follow-up together.
            e.Result = doWorkHandler(worker, e);
        }

        /// <summary>
        /// Picks the display from the UserState: an animation takes precedence, then a percentage
        /// when IsProgress is set, and otherwise title and description only.
        /// </summary>
        private void backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            UserState userState = (UserState)e.UserState;

            if (userState.Animation != null)
                _progressControl.Set(userState.Title, userState.Description, userState.Animation, userState.IsAnimationLooped, userState.MaxAnimationFrames);
            else if (userState.IsProgress)
                _progressControl.Set(userState.Title, userState.Description, userState.Progress);
            else
                _progressControl.Set(userState.Title, userState.Description);
        }

        private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A canceled run skips the Action, since reading Result after cancellation throws.
            if (e.Cancelled)
                return;
            Action completedHandler = (Action)e.Result;
            completedHandler();
        }

        #endregion

        #region Private User State Class

        /// <summary>
        /// Immutable progress payload. The first constructor describes an animated step, and the
        /// second a text-only or percentage step; ProgressChanged tests Animation first, then
        /// IsProgress.
        /// </summary>
        private sealed class UserState
        {
            #region Properties

            public string Title { get; }
            public string Description { get; }
            public bool IsProgress { get; }
            public int Progress { get; }
            public Image Animation { get; }
            public bool IsAnimationLooped { get; }
            public int MaxAnimationFrames { get; }

            #endregion

            #region Constructors

            public UserState(string title, string description, Image animation, bool isAnimationLooped, int maxAnimationFrames = 0)
            {
                Title = title;
                Description = description;
                Animation = animation;
                IsAnimationLooped = isAnimationLooped;
                MaxAnimationFrames = maxAnimationFrames;
            }

            public UserState(string title, string description, bool isProgress = false, int progress = 0)
            {
                Title = title;
                Description = description;
                IsProgress = isProgress;
                Progress = progress;
            }

            #endregion
        }

        #endregion
    }
}
