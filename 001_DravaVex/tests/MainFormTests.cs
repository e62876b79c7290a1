/*
 * Drives the main window end to end against readers that are directories under app.Readers.Dir. In
 * each directory, a "card" file of key=value lines is the inserted card and a "finger" file is
 * whatever lies on the sensor. Tests reach the form's controls by field name through App.Field and
 * read or change them inside app.On, while clicks, dialogs and results texts go through the App
 * helper. The helpers are meant to be used in order: Start writes the card, Connect selects the
 * reader and waits for the action menu, Run drives one action to its results text, and
 * CloseResults leaves the results screen before the next action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Brisaria.SmartCards;
using Brisaria.SmartCards.BrisariaCard;
using Brisaria.Tests;
using DravaVex.Forms;
using DravaVex.Repositories.Models;
using DravaVex.Repositories.Sql;
using DravaVex.UserControls;
using Xunit;

namespace DravaVex.Tests
{
    public class MainFormTests
    {
        #region Helpers

        /// <summary>
        /// A CPLC of its own, so that no other test shares the card's state or stored passphrase.
        /// </summary>
        private static string NewCplc()
        {
            // Three GUIDs in N format give 96 hex digits; uppercased and cut to the first 84, they
            // make an 84-character CPLC, the same length BioTests pads its CPLCs to.
            return string.Concat(Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N")).ToUpper().Substring(0, 84);
        }

        /// <summary>
        /// "Reader A" with a card of the given lines and a CPLC of its own, and an empty "Reader B".
        /// </summary>
        private static App Start(out string cplc, params string[] lines)
        {
            // Both readers exist as directories, but only Reader A gets a card file, so Reader B
            // serves as the reader with no card.
            var readers = new Readers("Reader A", "Reader B");
            cplc = NewCplc();
            // One setting per line, with the cplc line appended after the caller's lines.
            readers.Write("Reader A", "card", string.Join("\n", lines.Concat(new[] { "cplc=" + cplc })));
            return new App(readers);
        }

        private static void Select(App app, string reader)
        {
            // The returned 0 only gives the lambda a result for app.On; it is discarded.
            app.On(() =>
            {
                ComboBox combo = App.Field<ComboBox>(app.Current, "comboBoxReader");
                // Single throws if the named reader is not listed, or is listed more than once.
                combo.SelectedItem = combo.Items.Cast<ZCardReader>().Single(r => r.Name == reader);
                return 0;
            });
        }

        private static void Connect(App app, string reader = "Reader A")
        {
            Select(app, reader);
            app.Click("buttonConnect");
            // Connecting is finished only when the action menu replaces the reader selector.
            App.WaitFor(() => app.On(() => app.Current is SelectActionControl));
        }

        private static string[] ReaderNames(App app)
        {
            return app.On(() => App.Field<ComboBox>(app.Current, "comboBoxReader").Items.Cast<ZCardReader>().Select(r => r.Name).ToArray());
        }

        private static ZBrisariaCard CurrentCard(App app)
        {
            // The cast throws InvalidCastException unless the connected card is a ZBrisariaCard,
            // which is what a card file with no type line produces.
            return (ZBrisariaCard)App.Field<ZCard>(app.Form, "_currentCard");
        }

        private static void AnswerPassphrase(App app, string passphrase)
        {
            app.WorkerDialog(dialog =>
            {
                // A null passphrase leaves the box empty and presses Cancel instead of OK.
                dialog.Controls.OfType<TextBox>().Single().Text = passphrase ?? "";
                dialog.Controls.OfType<Button>().Single(b => b.Text == (passphrase != null ? "OK" : "Cancel")).PerformClick();
            });
        }

        /// <summary>
        /// Runs the job of an action button to its results, working the sensor as the progress
        /// screen asks: the finger is placed when it says to place it and lifted when it says to lift
        /// it. A passphrase, when given, answers the passphrase prompt (null cancels it).
        /// </summary>
        private static string Run(App app, string button, string finger = "thumb", bool asksPassphrase = false, string passphrase = null, List<string> titles = null)
        {
            // Reader A's sensor is the finger file in its directory: the file is present while a
            // finger lies on the sensor, and its content names the finger.
            string sensor = Path.Combine(app.Readers.Dir, "Reader A", "finger");
            app.Click(button);
            // The prompt comes straight after the click, so it is answered before the progress
            // screen is polled.
            if (asksPassphrase)
                AnswerPassphrase(app, passphrase);
            App.WaitFor(() =>
            {
                // null means no progress screen is showing at this poll.
                string title = app.On(() => app.Current is ProgressControl progress ? App.Field<Label>(progress, "labelTitle").Text : null);
                if (title == null)
                    return app.On(() => app.Current is ResultsControl);
                // Each distinct title is recorded once, in the order it first appears.
                if (titles != null && !titles.Contains(title))
                    titles.Add(title);
                // The finger is placed only if it is absent, so it is written once per prompt and
                // not on every poll. Authenticate asks with PUT YOUR FINGER, which does not match
                // here, so the authenticate tests write the finger file themselves.
                if (title.Contains("PLACE YOUR FINGER") && !File.Exists(sensor))
                    app.Readers.Write("Reader A", "finger", finger);
                if (title.Contains("LIFT THE FINGER") && File.Exists(sensor))
                    File.Delete(sensor);
                // Returning false keeps polling until a results screen ends the wait.
                return false;
            });
            // Clears the sensor so the next action starts with no finger; File.Delete does not
            // throw if the file is already gone.
            File.Delete(sensor);
            return app.Results();
        }

        private static void CloseResults(App app)
        {
            app.Click("buttonOk");
            // Waits until the results screen has been replaced, so the next click reaches the
            // action menu.
            App.WaitFor(() => app.On(() => !(app.Current is ResultsControl)));
        }

        #endregion

        #region Tests

        [Fact]
        public void StartShowsTheWindowAndFollowsTheReaders()
        {
            using (App app = new App(new Readers("Reader A", "Reader B")))
            {
                Assert.Equal(App.Title, app.On(() => app.Form.Text));
                // The version label shows the version of the assembly that holds MainForm.
                Assert.Equal(typeof(MainForm).Assembly.GetName().Version.ToString(), app.On(() => App.Field<Label>(app.Form, "labelVersion").Text));
                Assert.Equal(new[] { "Reader A", "Reader B" }, ReaderNames(app));

                Directory.CreateDirectory(Path.Combine(app.Readers.Dir, "Reader C"));
                Directory.Delete(Path.Combine(app.Readers.Dir, "Reader A"));
                // The reader list follows the directories with no user action, so the test waits
                // for the new list instead of asserting at once.
                App.WaitFor(() => ReaderNames(app).SequenceEqual(new[] { "Reader B", "Reader C" }));
            }
        }

        [Fact]
        public void ConnectOpensTheActionMenuForTheCardInTheSelectedReader()
        {
            using (App app = Start(out _))
            {
                Select(app, "Reader B");
                app.Click("buttonConnect");
                // Reader B has no card file, so connecting there shows this message and the form
                // stays on reader selection.
                Assert.Equal("No cards present in/on selected reader!", app.Dialog());
                Assert.IsType<ReaderSelectorControl>(app.On(() => app.Current));

                Connect(app);
                Assert.Equal("Reader A", CurrentCard(app).CardReader.Name);
                // Each shown action stays in sight inside the menu's panel.
                Assert.True(app.On(() =>
                {
                    Panel panel = App.Field<FlowLayoutPanel>(app.Current, "panel");
                    // A button counts as in sight only when its whole bounds fit in the panel's
                    // client area.
                    return panel.Controls.Cast<Control>().Where(b => b.Visible).All(b => panel.ClientRectangle.Contains(b.Bounds));
                }));
            }
        }

        [Fact]
        public void ImportStoresTheNewCardsOfTheCsv()
        {
            string stored = NewCplc(), added = NewCplc();
            var repository = new SqlCardRepository(App.Database);
            repository.Save(new Card { Cplc = stored, Passphrase = new byte[] { 1, 2 } });
            string csv = Path.GetTempFileName();
            // The CSV holds a comment line, a header, a row for the card that is already stored,
            // and a row for a new card with an empty Customer_Key.
            File.WriteAllText(csv, $"# cards\nCPLC;Passphrase;PUK;Customer_Key\n{stored};30303030;3132;\n{added};0a0b;3132;FF00\n");

            using (App app = new App(new Readers("Reader A")))
            {
                Assert.Equal("Import successful!", Import(app, csv));
                // The row for the stored CPLC leaves the stored passphrase {1, 2} in place instead
                // of replacing it with 30303030.
                Assert.Equal(new byte[] { 1, 2 }, repository.Get(stored).Passphrase);
                Card card = repository.Get(added);
                // Hex is read regardless of letter case: "0a0b" gives {0x0A, 0x0B}.
                Assert.Equal(new byte[] { 0x0A, 0x0B }, card.Passphrase);
                Assert.Equal(new byte[] { 0x31, 0x32 }, card.Puk);
                Assert.Equal(new byte[] { 0xFF, 0x00 }, card.CustomerKey);
                // The CSV has no manufacturer key column, so the field stays null.
                Assert.Null(card.ManufacturerKey);

                // The lowercase headers here are still matched: the error is about the missing
                // passphrase column, not the cplc column.
                File.WriteAllText(csv, $"cplc;puk\n{NewCplc()};3132\n");
                Assert.Equal("Import of card information has failed. Reason: Passphrase column value is missing in CSV file", Import(app, csv));
                File.WriteAllText(csv, $"cplc;passphrase\n{NewCplc()};30;31\n");
                // The row has three values under two headers.
                Assert.Equal("Import of card information has failed. Reason: CSV has inconsistent rows and headers", Import(app, csv));
                File.WriteAllText(csv, $"cplc;passphrase\n{NewCplc()};3G\n");
                Assert.StartsWith("Import of card information has failed. Reason: '3G' is not a hex value", Import(app, csv));
            }
            File.Delete(csv);
        }

        /// <summary>
        /// Chooses the file in the open file dialog and returns the message that the import shows.
        /// </summary>
        private static string Import(App app, string csv)
        {
            // The dialog is fetched before the click that opens it.
            OpenFileDialog fileDialog = app.On(() => App.Field<OpenFileDialog>(app.Current, "openCsvFileDialog"));
            app.Click("buttonImport");
            app.Dialog(_ =>
            {
                App.Field<ComboBox>(fileDialog, "fileNameComboBox").Text = csv;
                App.Field<Button>(fileDialog, "openSaveButton").PerformClick();
            });
            // After the file is chosen, the import's message box holds its outcome.
            return app.Dialog();
        }

        [Fact]
        public void ANewlySelectedCardsSensorIsChecked()
        {
            using (App app = Start(out _, "bist=1"))
            {
                Select(app, "Reader A");
                app.Click("buttonConnect");
                // bist=1 fails the self-check, but the action menu still opens and enrolling stays
                // enabled.
                Assert.Equal("Sensor self-check was not successful: OpenShortFailed", app.Dialog());
                App.WaitFor(() => app.On(() => app.Current is SelectActionControl));
                Assert.True(app.On(() => App.Field<Button>(app.Current, "buttonEnroll").Enabled));

                // Not again for the same card until reader selection opens again.
                app.Click("buttonAuthenticate");
                Assert.Equal("Failed: Authenticate failed. Reason: Not enrolled", app.Results());
                CloseResults(app);
                // A single open form shows that no second self-check dialog appeared.
                Assert.Single(app.On(() => Application.OpenForms.Cast<Form>().ToArray()));
            }

            // With the setting off, no self-check dialog appears on connect. The setting is
            // restored in finally so that later tests keep the check.
            App.Setting("DoSensorSelfCheck", "false");
            try
            {
                using (App app = Start(out _, "bist=1"))
                {
                    Connect(app);
                    Assert.Single(app.On(() => Application.OpenForms.Cast<Form>().ToArray()));
                }
            }
            finally
            {
                App.Setting("DoSensorSelfCheck", "true");
            }
        }

        [Fact]
        public void EnrollEnrollsEveryFingerWithThePassphraseFromTheStore()
        {
            using (App app = Start(out string cplc, "passphrase=0A0B0C0D", "fingers=2", "samples=2"))
            {
                // Storing this CPLC's passphrase lets enrollment go ahead without the passphrase
                // prompt.
                new SqlCardRepository(App.Database).Save(new Card { Cplc = cplc, Passphrase = new byte[] { 0x0A, 0x0B, 0x0C, 0x0D } });
                Connect(app);
                var titles = new List<string>();

                // With fingers=2 and samples=2, the progress screen prompts for finger 1 and then
                // finger 2.
                Assert.Equal("Success: Enrollment complete.", Run(app, "buttonEnroll", titles: titles));
                Assert.Contains("ENROLLING 1 FINGER. PLACE YOUR FINGER CENTERED OVER THE SENSOR.", titles);
                Assert.Contains("ENROLLING 2 FINGER. PLACE YOUR FINGER CENTERED OVER THE SENSOR.", titles);
                Assert.Contains("PLEASE KEEP FINGER ON SENSOR UNTIL BEEP ...", titles);
                Assert.True(CurrentCard(app).GetBioInfo().IsEnrolled);

                CloseResults(app);
                // A second enrollment on an enrolled card is refused.
                Assert.Equal("Failed: Enrollment failed. Reason: Already enrolled", Run(app, "buttonEnroll"));
            }
        }

        [Fact]
        public void EnrollAsksForAPassphraseThatIsNotStored()
        {
            using (App app = Start(out _, "samples=1"))
            {
                Connect(app);
                // Cancelling the prompt ends the job with this failure.
                Assert.Equal("Failed: Enrollment failed. Reason: Passphrase is empty or passphrase entry was canceled",
                             Run(app, "buttonEnroll", asksPassphrase: true));
                CloseResults(app);
                // Seven digits cannot form whole bytes, so the passphrase is refused before it
                // reaches the card.
                Assert.StartsWith("Failed: Enrollment failed. Reason: '3030303' is not a hex value", Run(app, "buttonEnroll", asksPassphrase: true, passphrase: "3030303"));
                CloseResults(app);
                // A wrong passphrase uses one of the card's tries; here 2 are left after one miss.
                Assert.Equal("Failed: Enrollment failed. Reason: Wrong passphrase, 2 tries left", Run(app, "buttonEnroll", asksPassphrase: true, passphrase: "31313131"));
                CloseResults(app);
                // 30303030 is the passphrase of a card file that has no passphrase line.
                Assert.Equal("Success: Enrollment complete.", Run(app, "buttonEnroll", asksPassphrase: true, passphrase: "30303030"));
            }
        }

        [Fact]
        public void DeEnrollDeletesTheEnrollment()
        {
            using (App app = Start(out _, "samples=1"))
            {
                Connect(app);
                // Enrolling first gives de-enrollment something to delete.
                Assert.Equal("Success: Enrollment complete.", Run(app, "buttonEnroll", asksPassphrase: true, passphrase: "30303030"));
                CloseResults(app);

                Assert.Equal("Success: De-Enrollment successful.", Run(app, "buttonDeEnroll"));
                Assert.False(CurrentCard(app).GetBioInfo().IsEnrolled);
            }
        }

        [Fact]
        public void AuthenticateMatchesTheEnrolledFinger()
        {
            using (App app = Start(out _, "samples=1"))
            {
                Connect(app);
                // Before any enrollment, authenticating fails without reading the sensor.
                Assert.Equal("Failed: Authenticate failed. Reason: Not enrolled", Run(app, "buttonAuthenticate"));
                CloseResults(app);
                Run(app, "buttonEnroll", asksPassphrase: true, passphrase: "30303030");
                CloseResults(app);

                // Run does not place a finger for authenticate, so the finger is written
                // beforehand. Run deletes it afterwards, so each attempt writes it again.
                app.Readers.Write("Reader A", "finger", "index");
                // index does not match the enrolled thumb.
                Assert.Equal("Not Authenticated, BTC = 4: ", Run(app, "buttonAuthenticate"));
                CloseResults(app);
                app.Readers.Write("Reader A", "finger", "thumb");
                Assert.Equal("Authenticated: ", Run(app, "buttonAuthenticate"));
                CloseResults(app);
                app.Readers.Write("Reader A", "finger", "thumb");
                // A second match also succeeds, since each authenticate runs in its own card
                // session.
                Assert.Equal("Authenticated: ", Run(app, "buttonAuthenticate"));
            }
        }

        [Fact]
        public void CancelEndsTheRunningJobAndReturnsToTheActionMenu()
        {
            using (App app = Start(out string cplc, "samples=1"))
            {
                // The stored passphrase means no prompt appears, so the job reaches the sensor
                // prompt directly.
                new SqlCardRepository(App.Database).Save(new Card { Cplc = cplc, Passphrase = new byte[] { 0x30, 0x30, 0x30, 0x30 } });
                Connect(app);

                app.Click("buttonEnroll");
                App.WaitFor(() => app.On(() => app.Current is ProgressControl progress && App.Field<Label>(progress, "labelTitle").Text.Contains("PLACE YOUR FINGER")));
                app.Click("buttonCancel");
                App.WaitFor(() => app.On(() => app.Current is SelectActionControl));
                // The cancelled job leaves the card unenrolled.
                Assert.False(CurrentCard(app).GetBioInfo().IsEnrolled);

                Run(app, "buttonEnroll");
                CloseResults(app);
                app.Click("buttonAuthenticate");
                // Authenticate's prompt wording differs from enroll's, so the wait looks for PUT
                // YOUR FINGER.
                App.WaitFor(() => app.On(() => app.Current is ProgressControl progress && App.Field<Label>(progress, "labelTitle").Text.Contains("PUT YOUR FINGER")));
                app.Click("buttonCancel");
                App.WaitFor(() => app.On(() => app.Current is SelectActionControl));
            }
        }

        [Fact]
        public void TakingTheCardOutReturnsToReaderSelection()
        {
            using (App app = Start(out string cplc, "samples=1"))
            {
                Connect(app);
                // Deleting the card file takes the card out; the form then leaves the action menu
                // by itself.
                app.Readers.Delete("Reader A", "card");
                App.WaitFor(() => app.On(() => app.Current is ReaderSelectorControl));

                // The results of a card taken out mid-job return there too.
                app.Readers.Write("Reader A", "card", "cplc=" + cplc);
                Thread.Sleep(600); // the stand-in finds it on its next scan
                Connect(app);
                new SqlCardRepository(App.Database).Save(new Card { Cplc = cplc, Passphrase = new byte[] { 0x30, 0x30, 0x30, 0x30 } });
                app.Click("buttonEnroll");
                App.WaitFor(() => app.On(() => app.Current is ProgressControl progress && App.Field<Label>(progress, "labelTitle").Text.Contains("PLACE YOUR FINGER")));
                app.Readers.Delete("Reader A", "card");
                // The job fails with the reader named, and its results show without any OK click.
                Assert.Equal("Failed: Enrollment failed. Reason: Card is removed from reader Reader A", app.Results());
                app.Click("buttonOk");
                // After a removed card, OK leads to reader selection instead of the action menu.
                App.WaitFor(() => app.On(() => app.Current is ReaderSelectorControl));
            }
        }

        [Fact]
        public void BackReturnsToReaderSelection()
        {
            using (App app = Start(out _))
            {
                Connect(app);
                app.Click("buttonBack");
                App.WaitFor(() => app.On(() => app.Current is ReaderSelectorControl));
                // Going back keeps both readers listed.
                Assert.Equal(new[] { "Reader A", "Reader B" }, ReaderNames(app));
            }
        }

        #endregion
    }
}
