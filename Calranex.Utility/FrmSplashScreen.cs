/*
 * Shows a borderless loading splash with one or two bold status lines and an optional cancel
 * button. Callers usually go through Default, which keeps one shared instance until that form
 * closes. The text properties route through UpdateLabel, which hops onto the UI thread, so
 * background workers can set them directly. The form places itself on Load and picks its height on
 * Shown, so label and button settings must be made before it is shown.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

using SplashScreenNoCancel.Properties;

namespace Calranex.Utility
{ // Method provides opportunity for Cancel
    public class FrmSplashScreen : Form
    {
        /// <summary>
        /// Shared instance behind Default; the FormClosed handler clears it so the next access
        /// builds a fresh form.
        /// </summary>
        private static FrmSplashScreen _defaultInstance;
        private Button _btnButtonCancel;
        private Label _labelDisplay;
        private Label _labelDisplay2;
        private bool _cancelClicked;
        /// <summary>
        /// Only read when the form is shown, where it picks the height; it does not hide the second
        /// label.
        /// </summary>
        public  bool                   ShowSecondLabel     { get;  set; }

        /// <summary>
        /// Set this before showing, because the Shown handler reads it to choose the height.
        /// </summary>
        public bool CancelButtonVisible
        {
            get { return _btnButtonCancel.Visible; }
            set { _btnButtonCancel.Visible = value; }
        }

        public string SplashLabelText
        {
            get { return _labelDisplay.Text; }
            set { UpdateLabel(value); }
        }

        public string SplashSecondLabelText
        {
            get { return _labelDisplay2.Text; }
            set { UpdateLabel(value, pSecondLabel: true); }
        }

        private delegate void UpdateLabelDelegate(string pNewText, bool pSecondLabel);

        /// <summary>
        /// Method to change the text on a splash screens label
        /// </summary>
        /// <param name="pNewText">Text to change to</param>
        /// <param name="pSecondLabel">if <see langword="true" /> change 2nd label</param>
        private void UpdateLabel(string pNewText, bool pSecondLabel = false)
        {
            // A call from a worker thread is marshalled to the label's UI thread with Invoke,
            // which blocks the caller until the text is set.
            if (_labelDisplay.InvokeRequired)
            {
                _labelDisplay.Invoke(new UpdateLabelDelegate(UpdateLabel), pNewText, pSecondLabel);
                return;
            }

            try
            {
                if (pSecondLabel)
                { _labelDisplay2.Text = pNewText; }
                else
                { _labelDisplay.Text = pNewText; }
            }
            catch (Exception ex)
            {
                // A failed text update is logged to the console and swallowed, breaking into an
                // attached debugger only.
                System.Console.WriteLine(ex);
                if (Debugger.IsAttached)
                { Debugger.Break(); }
            }
        }
        #region Default Methods

        private System.ComponentModel.IContainer components = null;

        public static FrmSplashScreen Default
        {
            get
            {
                if (_defaultInstance == null)
                {
                    _defaultInstance = new FrmSplashScreen();

                    // Once this form closes, the handler clears the static field, so a closed,
                    // disposed form is never handed out again.
                    _defaultInstance.FormClosed += DefaultInstance_FormClosed;
                }

                return _defaultInstance;
            }
        }

        /// <summary>
        /// Setup what will happen when the form is closed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void DefaultInstance_FormClosed(object sender, FormClosedEventArgs e)
        {
            _defaultInstance = null;
        }

        public FrmSplashScreen()
        {
            StartPosition = FormStartPosition.CenterParent;
            InitializeComponent();
            // Defaults to OK, so a modal caller sees Cancel only after the button is clicked;
            // ShowDialog clears it, and FormClosing restores it.
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Method that will run when the cancel button is clicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnButtonCancelClick(object sender, EventArgs e)
        {
            // On a modal form, setting DialogResult also closes it.
            _cancelClicked = true;
            DialogResult = DialogResult.Cancel;
        }

        private void FrmSplashScreenFormClosing(object sender, FormClosingEventArgs e)
        {
            // A modal form closed by code gets Cancel; only the button means Cancel.
            if (!_cancelClicked)
            { DialogResult = DialogResult.OK; }
        }

        private void FrmSplashScreenLoad(object sender, EventArgs e)
        {
            if (Owner == null)
            { CenterToScreen(); }
            else
            {
                // Centers horizontally over the owner, for example owner Left 200, Width 800, form
                // Width 136 gives 200 + 400 - 68 = 532, and sits 100 pixels below the owner's top
                // edge.
                Left = Owner.Left + (Owner.Width / 2) - (Width / 2);
                Top = Owner.Top + 100;
            }
        }

        private void FrmSplashScreen_Shown(object sender, EventArgs e)
        {
            // The first label ends at 146 and the second at 166, so 148 shows one line and 171
            // shows both; the Cancel button lies below them.
            if (_btnButtonCancel.Visible)
            { Height = _btnButtonCancel.Bottom + 5; }
            else if (ShowSecondLabel)
            { Height = 171; }
            else
            { Height = 148; }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            _btnButtonCancel = new Button();
            _labelDisplay = new Label();
            _labelDisplay2 = new Label();
            SuspendLayout();
            // 
            // _btnButtonCancel
            // 
            _btnButtonCancel.Image = Resources.x_24;
            _btnButtonCancel.ImageAlign = ContentAlignment.MiddleLeft;
            _btnButtonCancel.Location = new Point(57, 189);
            _btnButtonCancel.Name = "_btnButtonCancel";
            _btnButtonCancel.Size = new Size(90, 32);
            _btnButtonCancel.TabIndex = 0;
            _btnButtonCancel.Text = @"Cancel     ";
            _btnButtonCancel.TextAlign = ContentAlignment.MiddleRight;
            _btnButtonCancel.UseVisualStyleBackColor = true;
            _btnButtonCancel.UseWaitCursor = true;
            _btnButtonCancel.Visible = false;
            _btnButtonCancel.Click += BtnButtonCancelClick;
            // 
            // _labelDisplay
            // 
            _labelDisplay.Anchor = AnchorStyles.Top;
            _labelDisplay.BackColor = Color.Gainsboro;
            _labelDisplay.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Bold, GraphicsUnit.Point, 0);
            _labelDisplay.Location = new Point(0, 126);
            _labelDisplay.Name = "_labelDisplay";
            _labelDisplay.Size = new Size(137, 20);
            _labelDisplay.TabIndex = 1;
            _labelDisplay.Text = @"Loading Data...";
            _labelDisplay.TextAlign = ContentAlignment.TopCenter;
            // 
            // _labelDisplay2
            // 
            _labelDisplay2.Anchor = AnchorStyles.Top;
            _labelDisplay2.BackColor = Color.Gainsboro;
            _labelDisplay2.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Bold, GraphicsUnit.Point, 0);
            _labelDisplay2.Location = new Point(0, 146);
            _labelDisplay2.Name = "_labelDisplay2";
            _labelDisplay2.Size = new Size(137, 20);
            _labelDisplay2.TabIndex = 2;
            _labelDisplay2.TextAlign = ContentAlignment.TopCenter;
            // 
            // FrmSplashScreen
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.Gainsboro;
            BackgroundImage = Resources.database_search_128;
            BackgroundImageLayout = ImageLayout.None;
            ClientSize = new Size(136, 185);
            Controls.Add(_labelDisplay2);
            Controls.Add(_btnButtonCancel);
            Controls.Add(_labelDisplay);
            Cursor = Cursors.WaitCursor;
            DoubleBuffered = true;
            FormBorderStyle = FormBorderStyle.None;
            Name = "FrmSplashScreen";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Text = "Form1";
            TransparencyKey = Color.White;
            Load += FrmSplashScreenLoad;
            FormClosing += FrmSplashScreenFormClosing;
            Shown += FrmSplashScreen_Shown;
            ResumeLayout(false);
        }
        #endregion
    }
}
