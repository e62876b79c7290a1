/*
 * Lets the user pick a smart card reader and connect to its card, and imports card records from a
 * CSV file into the card repository. Open fills the reader list and subscribes to the static
 * reader added and removed events, which keep the list current until Close unsubscribes, so each
 * Open needs a matching Close. Connect hands the found card to the close callback. Import pulls
 * rows lazily through ParseCsv, which keys each row by lowercased header, and ParseCards, which
 * turns rows into Card objects while the import loop saves them.
 */
using System.Windows.Forms;
using Brisaria.SmartCards;
using DravaVex.Extensions;
using DravaVex.Misc;
using DravaVex.Repositories;
using DravaVex.Repositories.Models;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Microsoft.VisualBasic.FileIO;
using log4net;

namespace DravaVex.UserControls
{
    public sealed class ReaderSelectorControl : Window
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(ReaderSelectorControl));

        private readonly ICardRepository _cardRepository;

        private CloseDelegate _closeDelegate;

        private System.ComponentModel.IContainer components = null;

        private Button buttonConnect;
        private ComboBox comboBoxReader;
        private Label labelSelectReader;
        private TableLayoutPanel tableLayoutPanel;
        private Panel panel;
        private Panel panelBottomLeft;
        private Button buttonImport;
        private Panel panelBottomCenter;
        private OpenFileDialog openCsvFileDialog;
        private PictureBox pictureBoxBanner;

        public ReaderSelectorControl(ICardRepository cardRepository)
        {
            InitializeComponent();

            _cardRepository = cardRepository;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            buttonConnect = new Button();
            comboBoxReader = new ComboBox();
            labelSelectReader = new Label();
            tableLayoutPanel = new TableLayoutPanel();
            panel = new Panel();
            panelBottomLeft = new Panel();
            panelBottomCenter = new Panel();
            buttonImport = new Button();
            pictureBoxBanner = new PictureBox();
            openCsvFileDialog = new OpenFileDialog();
            tableLayoutPanel.SuspendLayout();
            panel.SuspendLayout();
            panelBottomLeft.SuspendLayout();
            panelBottomCenter.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)pictureBoxBanner).BeginInit();
            SuspendLayout();
            // 
            // buttonConnect
            // 
            buttonConnect.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Bold, GraphicsUnit.Point, 0);
            buttonConnect.Location = new Point(155, 140);
            buttonConnect.Margin = new Padding(4);
            buttonConnect.Name = "buttonConnect";
            buttonConnect.Size = new Size(184, 119);
            buttonConnect.TabIndex = 2;
            buttonConnect.Text = "Connect";
            buttonConnect.UseVisualStyleBackColor = true;
            buttonConnect.Click += new EventHandler(buttonConnect_Click);
            // 
            // comboBoxReader
            // 
            comboBoxReader.DisplayMember = "Name";
            comboBoxReader.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBoxReader.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            comboBoxReader.FormattingEnabled = true;
            comboBoxReader.Location = new Point(5, 98);
            comboBoxReader.Margin = new Padding(4);
            comboBoxReader.Name = "comboBoxReader";
            comboBoxReader.Size = new Size(483, 33);
            comboBoxReader.TabIndex = 1;
            // 
            // labelSelectReader
            // 
            labelSelectReader.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Bold, GraphicsUnit.Point, 0);
            labelSelectReader.Location = new Point(7, 70);
            labelSelectReader.Margin = new Padding(4, 0, 4, 0);
            labelSelectReader.Name = "labelSelectReader";
            labelSelectReader.Size = new Size(481, 25);
            labelSelectReader.TabIndex = 0;
            labelSelectReader.Text = "Smart Card Reader";
            labelSelectReader.TextAlign = ContentAlignment.TopCenter;
            // 
            // tableLayoutPanel
            // 
            tableLayoutPanel.BackColor = Color.White;
            tableLayoutPanel.ColumnCount = 3;
            tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 500F));
            tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            tableLayoutPanel.Controls.Add(panel, 1, 1);
            tableLayoutPanel.Controls.Add(panelBottomLeft, 0, 2);
            tableLayoutPanel.Controls.Add(panelBottomCenter, 1, 2);
            tableLayoutPanel.Dock = DockStyle.Fill;
            tableLayoutPanel.Location = new Point(0, 0);
            tableLayoutPanel.Margin = new Padding(4);
            tableLayoutPanel.Name = "tableLayoutPanel";
            tableLayoutPanel.RowCount = 3;
            tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 332F));
            tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            tableLayoutPanel.Size = new Size(1205, 490);
            tableLayoutPanel.TabIndex = 0;
            // 
            // panel
            // 
            panel.Controls.Add(labelSelectReader);
            panel.Controls.Add(buttonConnect);
            panel.Controls.Add(comboBoxReader);
            panel.Dock = DockStyle.Fill;
            panel.Location = new Point(356, 83);
            panel.Margin = new Padding(4);
            panel.Name = "panel";
            panel.Size = new Size(492, 324);
            panel.TabIndex = 0;
            // 
            // panelBottomLeft
            // 
            panelBottomLeft.BackColor = Color.White;
            panelBottomLeft.Controls.Add(buttonImport);
            panelBottomLeft.Dock = DockStyle.Fill;
            panelBottomLeft.Location = new Point(4, 415);
            panelBottomLeft.Margin = new Padding(4);
            panelBottomLeft.Name = "panelBottomLeft";
            panelBottomLeft.Size = new Size(344, 71);
            panelBottomLeft.TabIndex = 3;
            // 
            // panelBottomCenter
            // 
            tableLayoutPanel.SetColumnSpan(panelBottomCenter, 2);
            panelBottomCenter.Controls.Add(pictureBoxBanner);
            panelBottomCenter.Dock = DockStyle.Fill;
            panelBottomCenter.Location = new Point(356, 415);
            panelBottomCenter.Margin = new Padding(4);
            panelBottomCenter.Name = "panelBottomCenter";
            panelBottomCenter.Size = new Size(845, 71);
            panelBottomCenter.TabIndex = 4;
            // 
            // buttonImport
            // 
            buttonImport.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            buttonImport.Image = Properties.Resources.FileToTable_16x;
            buttonImport.Location = new Point(4, 13);
            buttonImport.Margin = new Padding(4);
            buttonImport.Name = "buttonImport";
            buttonImport.Size = new Size(118, 55);
            buttonImport.TabIndex = 0;
            buttonImport.Text = "&Import";
            buttonImport.TextAlign = ContentAlignment.MiddleRight;
            buttonImport.TextImageRelation = TextImageRelation.ImageBeforeText;
            buttonImport.UseVisualStyleBackColor = true;
            buttonImport.Click += new EventHandler(buttonImport_Click);
            // 
            // pictureBoxBanner
            // 
            pictureBoxBanner.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            pictureBoxBanner.Image = Properties.Resources.BrisariaBanner;
            pictureBoxBanner.Location = new Point(666, 25);
            pictureBoxBanner.Margin = new Padding(4);
            pictureBoxBanner.Name = "pictureBoxBanner";
            pictureBoxBanner.Size = new Size(175, 43);
            pictureBoxBanner.SizeMode = PictureBoxSizeMode.Zoom;
            pictureBoxBanner.TabIndex = 0;
            pictureBoxBanner.TabStop = false;
            // 
            // openCsvFileDialog
            // 
            openCsvFileDialog.Filter = "CSV files|*.csv|All files|*.*";
            openCsvFileDialog.Title = "Import CSV file ...";
            // 
            // ReaderSelectorControl
            // 
            AutoScaleDimensions = new SizeF(8F, 16F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.White;
            Controls.Add(tableLayoutPanel);
            Margin = new Padding(4);
            Name = "ReaderSelectorControl";
            Size = new Size(1205, 490);
            tableLayoutPanel.ResumeLayout(false);
            panel.ResumeLayout(false);
            panelBottomLeft.ResumeLayout(false);
            panelBottomCenter.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)pictureBoxBanner).EndInit();
            ResumeLayout(false);
        }

        public override void Open(ZCardReader cardReader, ZCard card, CloseDelegate closeCallback)
        {
            _closeDelegate = closeCallback;

            ZCardReaderManager.CardReaderAdded += ZCardReaderManagerOnCardReaderAdded;
            ZCardReaderManager.CardReaderRemoved += ZCardReaderManagerOnCardReaderRemoved;

            comboBoxReader.Items.Clear();

            var readers = ZCardReaderManager.GetReaders().ToArray();
            foreach (var reader in readers) //must make sure that none of the readers is resereved before adding to list
            {
                if (reader.IsEnabled)
                    reader.Disable();
            }

            comboBoxReader.Items.AddRange(readers);

            if (comboBoxReader.Items.Count > 0)
                comboBoxReader.SelectedIndex = 0;

            // A reader passed in by the caller overrides the default selection of the first entry.
            if (cardReader != null)
                comboBoxReader.SelectedItem = cardReader;
        }

        private void ZCardReaderManagerOnCardReaderRemoved(object sender, ZCardReaderManagerCardReaderEventArgs e)
        {
            // Reader events can arrive off the UI thread; BeginInvoke queues this same handler on
            // the UI thread without waiting, and there the else branch runs.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new MethodInvoker(() => ZCardReaderManagerOnCardReaderRemoved(sender, e)));
            }
            else
            {
                comboBoxReader.Items.Remove(e.CardReader);

                // Removing the selected reader leaves no selection, so the first remaining reader,
                // if any, is selected.
                if (comboBoxReader.SelectedItem == null)
                {
                    if (comboBoxReader.Items.Count > 0)
                        comboBoxReader.SelectedIndex = 0;
                }
            }
        }

        private void ZCardReaderManagerOnCardReaderAdded(object sender, ZCardReaderManagerCardReaderEventArgs e)
        {
            if (this.InvokeRequired)
            {
                 this.BeginInvoke(new MethodInvoker(() => ZCardReaderManagerOnCardReaderAdded(sender, e)));
            }
            else
            {
                comboBoxReader.Items.Add(e.CardReader);
                
                // Only a reader added to an empty list becomes selected; later additions leave the
                // current choice alone.
                if (comboBoxReader.SelectedItem == null)
                {
                    if (comboBoxReader.Items.Count > 0)
                        comboBoxReader.SelectedIndex = 0;
                }
            }
        }

        public override void Close()
        {
            // This mirrors the subscriptions in Open; the events are static, so without it these
            // handlers keep firing and keep this control reachable.
            ZCardReaderManager.CardReaderAdded -= ZCardReaderManagerOnCardReaderAdded;
            ZCardReaderManager.CardReaderRemoved -= ZCardReaderManagerOnCardReaderRemoved;

        }

        private void buttonConnect_Click(object sender, System.EventArgs e)
        {
            ZCardReader cardReader = comboBoxReader.SelectedItem as ZCardReader;
            if (cardReader == null)
                return;

            // Open disabled every listed reader, so the chosen one is enabled only here, when
            // Connect is pressed.
            if (!cardReader.IsEnabled)
                cardReader.Enable();

            var card = cardReader.GetCard();
            // Without a card, the error is shown and the control stays open so the user can retry.
            if (card == null)
            {
                Messages.ShowError("No cards present in/on selected reader!");
                return;
            }

            _closeDelegate(this, new CloseEventArgs(CloseType.Success, card));
        }

        private void buttonImport_Click(object sender, System.EventArgs e)
        {
            try
            {
                if (openCsvFileDialog.ShowDialog() == DialogResult.OK)
                {
                    string filePath = openCsvFileDialog.FileName;

                    // ParseCards is lazy, so a FormatException from any row is raised inside this
                    // loop and caught below; cards saved from earlier rows stay saved. A card
                    // whose CPLC the repository already returns is skipped, not overwritten.
                    foreach (Card card in ParseCards(filePath))
                    {
                        if (_cardRepository.Get(card.Cplc) == null)
                            _cardRepository.Save(card);
                    }


                    Messages.ShowInformation("Import successful!");
                }
            }
            catch (Exception ex)
            {
                Messages.ShowError("Import of card information has failed. Reason: " + ex.Message);
                _log.Error("Import of card information has failed. Reason: " + ex.Message, ex);
            }
        }

        private IEnumerable<Card> ParseCards(string filePath)
        {
            // The cplc and passphrase columns are required and a FormatException is thrown without
            // them; puk, manufacturer_key and customer_key are optional. Headers such as CPLC also
            // match because ParseCsv lowercases them. Hex values are stored as byte arrays.
            foreach(IDictionary<string, string> row in ParseCsv(filePath))
            {
                Card card = new Card();

                if (!row.ContainsKey("cplc"))
                    throw new FormatException("CPLC column value is missing in CSV file");
                card.Cplc = row["cplc"];

                if (!row.ContainsKey("passphrase"))
                    throw new FormatException("Passphrase column value is missing in CSV file");
                card.Passphrase = row["passphrase"]?.HexStringToByteArray();

                if (row.ContainsKey("puk"))
                    card.Puk = row["puk"]?.HexStringToByteArray();

                if (row.ContainsKey("manufacturer_key"))
                    card.ManufacturerKey = row["manufacturer_key"]?.HexStringToByteArray();

                if (row.ContainsKey("customer_key"))
                    card.CustomerKey = row["customer_key"]?.HexStringToByteArray();

                yield return card;
            }
        }

        private IEnumerable<IDictionary<string, string>> ParseCsv(string filePath)
        {
            // Reads a semicolon-delimited file whose first row is the header, skipping lines that
            // start with #. For example, header CPLC;Passphrase; with row A1;B2; yields {cplc: A1,
            // passphrase: B2}, and the empty third header is dropped. The parser is disposed when
            // enumeration ends.
            using (TextFieldParser parser = new TextFieldParser(filePath))
            {
                parser.TextFieldType = FieldType.Delimited;
                parser.SetDelimiters(";");
                parser.CommentTokens = new string[] { "#" };

                string[] headers = parser.ReadFields();
                // A file with no rows yields nothing, so the import reports success without saving
                // anything.
                if (headers == null)
                    yield break;

                while (!parser.EndOfData)
                {
                    string[] fields = parser.ReadFields();
                    if (fields == null)
                        continue;

                    // Every row must have exactly as many fields as the header.
                    if (fields.Length != headers.Length)
                        throw new FormatException("CSV has inconsistent rows and headers");

                    Dictionary<string, string> row = new Dictionary<string, string>();
                    for(int fieldIndex = 0; fieldIndex < headers.Length; fieldIndex++)
                    {
                        string key = headers[fieldIndex].ToLower();
                        if (string.IsNullOrWhiteSpace(key))
                            continue;

                        // Two headers that are equal after lowercasing make Add throw, which fails
                        // the import.
                        row.Add(key, fields[fieldIndex]);
                    }

                    yield return row;
                }
            }
        }
    }
}
