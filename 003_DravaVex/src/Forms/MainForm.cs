/*
 * Runs a smart-card fingerprint workflow in one panel that shows a single control at a time:
 * reader selection, action menu, progress or results. SetControl swaps the control in the panel
 * and hands it CloseCallback, which picks the next screen from which control closed and with what
 * close type. Enroll, de-enroll and authenticate each pass a function to the BackgroundWorker.
 * That function runs on the worker thread, posts UserState progress reports, and returns an Action
 * that RunWorkerCompleted invokes on the UI thread to show the outcome. The current reader, card
 * and control are shared across these steps, along with a flag that limits the sensor self-check
 * to once per card selection.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using log4net;
using Microsoft.VisualBasic;
using DravaVex.Controls;
using DravaVex.Extensions;
using DravaVex.Misc;
using DravaVex.Properties;
using DravaVex.Repositories;
using DravaVex.Repositories.Sql;
using DravaVex.Settings;
using DravaVex.UserControls;
using Brisaria.SmartCards;
using Brisaria.SmartCards.BrisariaCard;

namespace DravaVex.Forms
{
	public partial class MainForm : BaseForm
	{
		#region Variables

		/// <summary>
		/// Built once from the database settings, shared by every instance, and also handed to the
		/// reader selector.
		/// </summary>
		private static readonly ICardRepository CardRepository = new SqlCardRepository(AppSettings.Instance.Database);

		private readonly ILog _log = LogManager.GetLogger(typeof(MainForm));
		/// <summary>
		/// Sits at the top of the progress control. Its Card is cleared before each operation and
		/// set inside the worker function, which then reads the card back from it.
		/// </summary>
		private readonly CardInfoPanel _slimPanel = new CardInfoPanel();

		private readonly SelectActionControl _selectActionControl = new SelectActionControl();
		private readonly ResultsControl _resultsControl = new ResultsControl();
		private readonly ProgressControl _progressControl = new ProgressControl();
		private readonly ReaderSelectorControl _selectorControl = new ReaderSelectorControl(CardRepository);

		/// <summary>
		/// The control currently in panelCenter. SetControl closes it before it is replaced.
		/// </summary>
		private Window _currentControl;
		/// <summary>
		/// The reader whose CardRemoved event is subscribed in CloseCallback. OpenReaderSelection
		/// detaches the handler but keeps the reference.
		/// </summary>
		private ZCardReader _currentReader;
		private ZCard _currentCard;
		/// <summary>
		/// Set on each return to reader selection and cleared by OpenActionMenu after one attempt.
		/// </summary>
		private bool _doSelfCheck;

		#endregion

		#region Functions.Private

		/// <summary>
		/// Looks the card up by the hex form of its CPLC. A null CPLC, a missing record or a
		/// database error all yield null; errors are logged, so GetPassphrase falls back to asking
		/// the user.
		/// </summary>
		private byte[] GetPassphraseFromRepository(byte[] cplc)
		{
			try
			{
				return CardRepository.Get(cplc?.ByteArrayToHexString())?.Passphrase;
			}
			catch (Exception e)
			{
				_log.Error("Unable to retrieve passphrase from database. Reason: " + e.Message, e);
			}
			return null;
		}

		private byte[] GetPassphrase(byte[] cplc)
		{
			var value = GetPassphraseFromRepository(cplc);
			if (value != null)
			{
				return value;
			}

			// This runs on the worker thread, because RunEnroll and RunDeEnroll call GetPassphrase
			// from their worker functions. The box opens with a prefilled default.
			value = Interaction.InputBox("Passphrase (in hex):", "Passphrase Verification", "30303030")
				.HexStringToByteArray();

			// A null or empty conversion result is rejected; the exception surfaces as a failed
			// operation on the results screen.
			if (value == null || value.Length == 0)
			{
				throw new ApplicationException("Passphrase is empty or passphrase entry was canceled");
			}

			return value;
		}

		private void OnLoad()
		{
			Text = "GALVOLIX Card Enroll";
			labelVersion.Text = Utilities.GetApplicationVersion().ToString();

			// The reader manager starts before the selector is shown; OnClose terminates it.
			ZCardReaderManager.Initialize();

			OpenReaderSelection();
		}

		private void OnClose()
		{
			// Cancellation is only requested, not awaited, before the manager is terminated.
			if (backgroundWorker.IsBusy)
			{
				backgroundWorker.CancelAsync();
			}

			ZCardReaderManager.Terminate();
		}

		/// <summary>
		/// Has two constructors for two display modes. ProgressChanged checks Animation first, then
		/// IsProgress, and otherwise shows only the title and description.
		/// </summary>
		private sealed class UserState
		{
			public string Title { get; }
			public string Description { get; }

			public bool IsProgress { get; }
			public int Progress { get; }

			public Image Animation { get; }
			public bool IsAnimationLooped { get; }
			public int MaxAnimationFrames { get; }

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
		}

		private void OpenReaderSelection()
		{
			// Detaching the handler stops a removal on the old reader from reopening selection
			// later. CloseCallback attaches it again once a card is chosen.
			if (_currentReader != null)
			{
				_currentReader.CardRemoved -= CurrentReaderOnCardRemoved;
			}

			_doSelfCheck = true;
			SetControl(_selectorControl);			
		}

		/// <summary>
		/// The index is the count of samples already captured for this finger. Indexes 0 to 3 show
		/// the centered animation and 4 to 9 show directional ones, so a session with more than ten
		/// samples reaches the default case and throws.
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
				default:
					throw new ArgumentException("Invalid index received");
			}
		}

		/// <summary>
		/// Uses the same index mapping as GetPlacementAnimations; the two switches must stay in
		/// step.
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
				default:
					throw new ArgumentException("Invalid index received");
			}
		}

		/// <summary>
		/// Enrolls one finger and turns the card's state events into progress reports. It throws on
		/// a timeout, which RunEnroll shows as a failure, and returns false when canceled; the
		/// handler is detached even if Enroll throws.
		/// </summary>
		private bool Enroll(BackgroundWorker worker, ZBrisariaCard card, int fingerNumber)
		{
			worker.ReportProgress(0, new UserState("Enrollment", "Please DO NOT put your finger on sensor ...", false, 0));

			// Captures worker and fingerNumber. For example, total 8 and remaining 5 give current
			// 3 and samplePercentage 12.5, so a progress report would carry (int)37.5 = 37.
			void HandleEvent(object sender, ZDravaVexStateEvent e)
			{
				var session = e.Session;
				var total = session.FingerSamplesCount;
				var remaining = session.FingerSamplesRemainingCount;
				var current = total - remaining;
				var samplePercentage = 100.0 / total;

				var title = "";
				var description = $"Finger: {fingerNumber + 1}, Progress: {current} / {total}";

				Image animation = null;
				var isAnimationLooped = true;
				var maxAnimationFrames = 0;
				var waitTime = TimeSpan.Zero;

				// States not listed here leave the title empty, so no report is sent and there is
				// no wait.
				switch (e.State)
				{
					case ZEnrollState.PutFinger:
						// The finger prefix appears only before the first sample, e.g. "Enrolling
						// 1 finger. Place your finger centered over the sensor."
						title = $"{(current == 0 ? $"Enrolling {fingerNumber + 1} finger. " : "")}" + GetPlacementInstructions(current);
						animation = GetPlacementAnimations(current);
						break;
					case ZEnrollState.HoldFinger:
						title = $"Please keep finger on sensor until BEEP ...";
						animation = Resources.Animation_Hold;
						break;
					case ZEnrollState.FingerSampleRegistered:
						Console.Beep();
						title = $"Please lift the finger up from the sensor ...\r\nFinger captured, touches left: {remaining}";
						animation = Resources.Animation_HoldDone;
						isAnimationLooped = false;
						break;
					case ZEnrollState.LiftFingerTooFast:
						title = $"Finger is lifted too fast. Please follow the depicted instructions.";
						animation = Resources.Animation_LiftTooFast;
						isAnimationLooped = false;
						// Thread.Sleep below blocks the thread that raised the event for 4
						// seconds, keeping this message on screen before the next state arrives.
						waitTime = TimeSpan.FromSeconds(4);
						break;
					case ZEnrollState.BadSensorCoverage:
						title = $"Bad sensor coverage, please lift up the finger and retry ...";
						animation = Resources.Animation_BadCoverage;
						isAnimationLooped = false;
						break;
				}

				if (!string.IsNullOrWhiteSpace(title))
				{
					if (animation != null)
					{
						worker.ReportProgress(0, new UserState(title, description, animation, isAnimationLooped, maxAnimationFrames));
					}
					else
					{
						worker.ReportProgress(0, new UserState(title, description, true, (int)(current * samplePercentage)));
					}

					Thread.Sleep(waitTime);
				}
			}

			// Subscribing before Enroll is called ensures the first state events are caught.
			card.EnrollState += HandleEvent;
			try
			{
				var result = card.Enroll(fingerNumber, ZFingerPosition.Unknown);
				if (result == ZEnrollResult.Timeout)
				{
					throw new TimeoutException("Finger not found before timeout");
				}

				// Any non-timeout result other than Success returns false, which RunEnroll treats
				// as cancellation.
				return result == ZEnrollResult.Success;
			}
			finally
			{
				card.EnrollState -= HandleEvent;
			}
		}

		private void RunEnroll(ZCard card)
		{
			// Throwing here is caught by CloseCallback, which shows the error and returns to
			// reader selection.
			if (backgroundWorker.IsBusy)
			{
				throw new ApplicationException("Background Worker is busy");
			}

			SetControl(_progressControl, card);

			// The panel is cleared before the progress screen is shown, so the previous card does
			// not appear while the new run starts.
			_slimPanel.Card = null;
			_progressControl.SetTop(_slimPanel);

			backgroundWorker.RunWorkerAsync(new Func<BackgroundWorker, DoWorkEventArgs, Action>((worker, args) =>
			{
				worker.ReportProgress(0, new UserState("Enrollment", "Enrollment in progress ...", false, 0));
				try
				{
					_slimPanel.Card = card;

					// The cast throws for cards that are not ZBrisariaCard; the catch below shows
					// this as a failed enrollment.
					var brisariaCard = (ZBrisariaCard)_slimPanel.Card;
					var bioInfo = brisariaCard.GetBioInfo();
					if (bioInfo.IsEnrolled)
					{
						throw new InvalidOperationException("Already enrolled");
					}

					if (!brisariaCard.IsPassphraseVerified)
					{
						// The passphrase is only requested when the card has not already verified
						// one in this session.
						brisariaCard.VerifyPassphrase(GetPassphrase(brisariaCard.GetCplc().Value));
					}

					brisariaCard.DeleteEnrolled();

					// The number of fingers to enroll comes from the card's bio info read before
					// deletion.
					for (var fingerNumber = 0; fingerNumber < bioInfo.EnrollFingerCount; fingerNumber++)
					{
						if (!Enroll(worker, brisariaCard, fingerNumber))
						{
							// Setting Cancel makes RunWorkerCompleted skip the returned delegate,
							// so the screen stays where CloseCallback's progress branch put it.
							args.Cancel = true;
							return delegate { };
						}
					}

					// re-check after enrollment
					bioInfo = brisariaCard.GetBioInfo();
					if (!bioInfo.IsEnrolled)
					{
						throw new ApplicationException("Enrollment completed, but does not match the state");
					}

					// The delegate is invoked later on the UI thread; the worker itself never
					// touches the result controls.
					return delegate
					{
						SetControl(_resultsControl, card);
						_resultsControl.Title = "Success";
						_resultsControl.Description = "Enrollment complete.";
						_resultsControl.Image = Resources.Success;
					};
				}
				catch (Exception e)
				{
					_log.Error("Failed to enroll. Reason: " + e.Message, e);
					return delegate
					{
						SetControl(_resultsControl, card);
						_resultsControl.Title = "Failed";
						_resultsControl.Description = "Enrollment failed. Reason: " + e.Message;
						_resultsControl.Image = Resources.Fail;
						// Evaluated when the delegate runs. If the card is gone, closing the
						// results goes back to reader selection; otherwise it goes to the action
						// menu.
						_resultsControl.CloseType = card == null || card.IsRemoved ? CloseType.Fail : CloseType.Success;
					};
				}
			}));
		}

		/// <summary>
		/// Follows the same pattern as RunEnroll but does no enrollment-state check, so it deletes
		/// enrolled data whether or not any exists.
		/// </summary>
		private void RunDeEnroll(ZCard card)
		{
			if (backgroundWorker.IsBusy)
			{
				throw new ApplicationException("Background Worker is busy");
			}

			SetControl(_progressControl, card);

			_slimPanel.Card = null;
			_progressControl.SetTop(_slimPanel);

			backgroundWorker.RunWorkerAsync(new Func<BackgroundWorker, DoWorkEventArgs, Action>((worker, args) =>
			{
				worker.ReportProgress(0, new UserState("De-Enrollment", "De-Enrollment in progress ...", false, 0));
				try
				{
					_slimPanel.Card = card;

					var brisariaCard = (ZBrisariaCard)_slimPanel.Card;
					if (!brisariaCard.IsPassphraseVerified)
					{
						brisariaCard.VerifyPassphrase(GetPassphrase(brisariaCard.GetCplc().Value));
					}

					brisariaCard.DeleteEnrolled();

					return delegate
					{
						SetControl(_resultsControl, card);
						_resultsControl.Title = "Success";
						_resultsControl.Description = "De-Enrollment successful.";
						_resultsControl.Image = Resources.Success;
					};
				}
				catch (Exception e)
				{
					_log.Error("Failed to de-enroll. Reason: " + e.Message, e);
					return delegate
					{
						SetControl(_resultsControl, card);
						_resultsControl.Title = "Failed";
						_resultsControl.Description = "De-Enrollment failed. Reason: " + e.Message;
						_resultsControl.Image = Resources.Fail;
						_resultsControl.CloseType = card == null || card.IsRemoved ? CloseType.Fail : CloseType.Success;
					};
				}
			}));
		}

		private void RunAuthenticate(ZCard card)
		{
			if (backgroundWorker.IsBusy)
			{
				throw new ApplicationException("Background Worker is busy");
			}

			SetControl(_progressControl, card);

			_slimPanel.Card = null;
			_progressControl.SetTop(_slimPanel);

			backgroundWorker.RunWorkerAsync(new Func<BackgroundWorker, DoWorkEventArgs, Action>((worker, args) =>
			{
				worker.ReportProgress(0, new UserState("Authentication", "Please put your finger on fingerprint sensor ...", false, 0));
				try
				{
					_slimPanel.Card = card;

					var brisariaCard = (ZBrisariaCard)_slimPanel.Card;
					if (!brisariaCard.GetBioInfo().IsEnrolled)
					{
						throw new InvalidOperationException("Not enrolled");
					}

					// Wait for finger present
					worker.ReportProgress(0, new UserState("Please put your finger on sensor ...", ""));
					// Polls the sensor in a tight loop and checks for cancellation on each pass;
					// the progress branch of CloseCallback requests it.
					do
					{
						if (worker.CancellationPending)
						{
							args.Cancel = true;
							return delegate { };
						}

					} while (!brisariaCard.IsFingerPresent());

					// Authenticate
					worker.ReportProgress(0, new UserState("Please keep finger on sensor until BEEP ...", ""));
					var result = brisariaCard.Verify();
					Console.Beep();

					// Reset card object to prevent status 69 82 (i.e. already verified and incrementing bio try counter)
					brisariaCard.Reset(true);

					return delegate
					{
						SetControl(_resultsControl, card);
						// BioTryCounter is read when the delegate runs on the UI thread, after the
						// Reset above.
						_resultsControl.Title = result == ZVerifyResult.Match ? "Authenticated" : $"Not Authenticated, BTC = {brisariaCard.BioTryCounter}";
						_resultsControl.Description = "";
						_resultsControl.Image = result == ZVerifyResult.Match ? Resources.Success : Resources.Fail;
					};
				}
				catch (Exception e)
				{
					_log.Error("Failed to authenticate. Reason: " + e.Message, e);
					return delegate
					{
						SetControl(_resultsControl, card);
						_resultsControl.Title = "Failed";
						_resultsControl.Description = "Authenticate failed. Reason: " + e.Message;
						_resultsControl.Image = Resources.Fail;
						_resultsControl.CloseType = card == null || card.IsRemoved ? CloseType.Fail : CloseType.Success;
					};
				}
			}));
		}

		/// <summary>
		/// The self-check runs only when settings enable it, a card was just selected, and the card
		/// is a ZBrisariaCard. A failed BIST only shows a warning; an exception disables the
		/// actions. Either way it is not retried until reader selection opens again.
		/// </summary>
		private void OpenActionMenu()
		{
			// Defaults to true, so disabled checks, repeat visits and non-Brisaria cards leave the
			// actions enabled.
			var selfCheckSuccess = true;
			if (AppSettings.Instance.DoSensorSelfCheck && _doSelfCheck)
			{
				var brisariaCard = _currentCard as ZBrisariaCard;
				if (brisariaCard != null)
				{
					try
					{
						var sensorInfo = brisariaCard.GetSensorInfo();
						if (sensorInfo.BistResult != ZBistResult.Success)
						{
							Messages.ShowWarning($"Sensor self-check was not successful: {sensorInfo.BistResult}");
						}
					}
					catch (Exception e)
					{
						Messages.ShowWarning("Failed to run sensor self-check, reason: " + e.Message);
						selfCheckSuccess = false;
					}
					finally
					{
						_doSelfCheck = false;
					}
				}
			}

			SetControl(_selectActionControl);
			_selectActionControl.SetEnabled(selfCheckSuccess);
		}

		#endregion

		#region Functions.Public

		public MainForm()
		{
			InitializeComponent();
		}

		private void SetControl(Window control, ZCard card = null)
		{
			// The order is close old, clear panel, add new, then Open, so only one control is live
			// at a time.
			if (control == null)
			{
				throw new ArgumentNullException(nameof(control));
			}

			_currentControl?.Close();

			panelCenter.Controls.Clear();
			_currentControl = control;
			panelCenter.Controls.Add(control);

			// Card selection will have null card, but will take it from reader selection
			_currentControl.Open(_currentReader, card ?? _currentCard, CloseCallback);
		}

		private void CurrentReaderOnCardRemoved(object sender, ZCardReaderCardEventArgs e)
		{
			// CardRemoved can arrive off the UI thread, so the handler re-posts itself through
			// BeginInvoke and returns.
			if (InvokeRequired)
			{
				BeginInvoke(new MethodInvoker(() => 
				{
					CurrentReaderOnCardRemoved(sender, e);
				}));
				return;
			}

			// Reacts only while the action menu shows the removed card. The progress and results
			// paths check IsRemoved themselves when they close.
			if (ReferenceEquals(e.Card, _currentCard) && ReferenceEquals(_currentControl, _selectActionControl))
			{
				OpenReaderSelection();
			}
		}

		/// <summary>
		/// Routes by which control closed. A selector close with a type other than Success matches
		/// no branch and leaves the screen unchanged.
		/// </summary>
		private void CloseCallback(object sender, CloseEventArgs args)
		{
			try
			{
				if (ReferenceEquals(sender, _selectorControl) && args.Type == CloseType.Success)
				{
					// The selector passes the chosen card as the first argument; a null card
					// leaves the reader null and unsubscribed.
					_currentCard = (ZCard)args.Arguments[0];
					_currentReader = _currentCard?.CardReader;
					if (_currentReader != null)
					{
						_currentReader.CardRemoved += CurrentReaderOnCardRemoved;
					}
					OpenActionMenu();
				}
				else if (ReferenceEquals(sender, _selectActionControl))
				{
					if (args.Type == CloseType.Fail || _currentCard == null || _currentCard.IsRemoved)
					{
						OpenReaderSelection();
						return;
					}

					// An action value other than the three handled below starts nothing.
					var action = (SelectActionControl.Action)args.Arguments[0];
					if (action == SelectActionControl.Action.Enroll)
					{
						RunEnroll(_currentCard);
					}
					else if (action == SelectActionControl.Action.DeEnroll)
					{
						RunDeEnroll(_currentCard);
					}
					else if (action == SelectActionControl.Action.Authenticate)
					{
						RunAuthenticate(_currentCard);
					}
				}
				else if (ReferenceEquals(sender, _progressControl))
				{
					(_currentCard as ZBrisariaCard)?.Cancel();

					// The card is asked to cancel first. The loop then keeps requesting
					// cancellation, pumping messages with DoEvents so that pending worker events
					// can be handled, and sleeps 100 ms between checks until the worker stops.
					while (backgroundWorker.IsBusy)
					{
						backgroundWorker.CancelAsync();
						Application.DoEvents();
						Thread.Sleep(100);
					}

					if (args.Type == CloseType.Fail || _currentCard == null || _currentCard.IsRemoved)
					{
						OpenReaderSelection();
					}
					else
					{
						OpenActionMenu();
					}
				}
				else if (ReferenceEquals(sender, _resultsControl))
				{
					if (args.Type == CloseType.Fail || _currentCard == null || _currentCard.IsRemoved)
					{
						OpenReaderSelection();
					}
					else
					{
						OpenActionMenu();
					}
				}
			}
			catch (Exception e)
			{
				// Any failure in routing, including a busy worker, is shown, logged and followed
				// by a return to reader selection.
				Messages.ShowError("Something went wrong. Reason: " + e.Message);
				_log.Error("Failed to process close callback. Reason: " + e.Message, e);
				OpenReaderSelection();
			}
		}

		#endregion

		#region Events.Form

		private void MainForm_Load(object sender, EventArgs e)
		{
			OnLoad();
		}

		private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			OnClose();
		}

		#endregion

		#region Events.BackgroundWorker

		private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			var worker = (BackgroundWorker) sender;
			var workerFunc = (Func<BackgroundWorker, DoWorkEventArgs, Action>)e.Argument;
			// The argument is the function built by a Run method; its Action becomes the result
			// for RunWorkerCompleted.
			e.Result = workerFunc(worker, e);
		}

		private void backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			var userState = (UserState) e.UserState;

			// Raised on the UI thread. An animation takes priority over a percentage, which takes
			// priority over plain text.
			if (userState.Animation != null)
			{
				_progressControl.Set(
					userState.Title, 
					userState.Description, 
					userState.Animation,
					userState.IsAnimationLooped, 
					userState.MaxAnimationFrames);
			}
			else if (userState.IsProgress)
			{
				_progressControl.Set(userState.Title, userState.Description, userState.Progress);
			}
			else
			{
				_progressControl.Set(userState.Title, userState.Description);
			}
		}

		private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// Canceled runs skip the screen change because CloseCallback's progress branch has
			// already chosen the next screen.
			if (e.Cancelled)
			{
				return;
			}

			var switchFunc = (Action)e.Result;
			switchFunc();
		}

		#endregion
	}
}
