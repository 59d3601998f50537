/*
 * A user control whose checkbox enables two time pickers for a daily start and end time.
 * setFromStateString and getStateString move the selection to and from TimeRangeSelectorState's
 * text form. That form stores times of day in UTC, while the pickers show local time. Ticking the
 * box or changing either picker raises ChangesMade.
 */
namespace RalraRex.Scheduling
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    using GetText;

    public class TimeRangeSelector : UserControl
    {
        private TimeRangeSelectorState tState;
        private EventHandler localeChanged;

        /// <summary>
        /// Today's date, fixed at construction, anchors the time-of-day spans so the pickers can
        /// show them.
        /// </summary>
        private readonly DateTime dateFix = DateTime.Today;

        /// <summary>
        /// Fires when any changes occur in the selection / checkbox state
        /// </summary>
        public event EventHandler ChangesMade;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components;

        private Label betweenLabel;

        private CheckBox checkBox;

        private Label andLabel;

        private DateTimePicker dateTimePicker2;

        private DateTimePicker dateTimePicker1;

        public bool isEnabled
        {
            get
            {
                return this.checkBox.Checked;
            }

            set
            {
                this.checkBox.Checked = value;
            }
        }

        public string checkBoxText
        {
            get
            {
                return this.checkBox.Text;
            }

            set
            {
                this.checkBox.Text = value;
            }
        }

        public TimeRangeSelector()
        {
            this.InitializeComponent();
            this.initText();
            // The handler is kept in a field so Dispose can remove the same delegate; removing a
            // new lambda would not match it.
            this.localeChanged = (s, e) => this.initText();
            L.LocaleChanged += this.localeChanged;
        }

        private void initText()
        {
            this.checkBox.Text = L._("Enable");
            this.betweenLabel.Text = L._("between:");
            this.andLabel.Text = L._("and:");
        }

        public void setFromStateString(string state)
        {
            this.tState = new TimeRangeSelectorState(state, true);
            // The state has already converted the stored UTC times to local, so a stored 16:00:00
            // in UTC+2 is shown as 18:00.
            this.dateTimePicker1.Value = this.dateFix.AddTicks(this.tState.startTime.Ticks);
            this.dateTimePicker2.Value = this.dateFix.AddTicks(this.tState.endTime.Ticks);

            // The checkbox raises CheckedChanged only when its value changes, and that handler
            // also enables or disables the pickers.
            this.isEnabled = this.tState.enabled;
        }

        public string getStateString()
        {
            // The pickers' values are local, so ToUniversalTime turns 18:00 in UTC+2 into the
            // stored 16:00:00.
            this.tState = new TimeRangeSelectorState(
                this.isEnabled, 
                this.dateTimePicker1.Value.ToUniversalTime().TimeOfDay, this.dateTimePicker2.Value.ToUniversalTime().TimeOfDay);

            return this.tState.getStateString();
        }

        private void checkBox_CheckedChanged(object sender, EventArgs e)
        {
            // The pickers start disabled, so they can be edited only while the box is ticked.
            this.dateTimePicker1.Enabled = this.dateTimePicker2.Enabled = this.checkBox.Checked;
            this.OnChangesMade();
        }

        private void OnChangesMade()
        {
            // Copying the handler first means an unsubscribe between the check and the call cannot
            // lead to a null call.
            var handler = this.ChangesMade;
            if (handler != null)
            {
                handler(this, new EventArgs());
            }
        }

        /// <summary>
        /// Both pickers are wired to this handler, so a change to either one raises ChangesMade.
        /// </summary>
        private void dateTimePicker1_ValueChanged(object sender, EventArgs e)
        {
            this.OnChangesMade();
        }

        #region Component Designer generated code

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Unsubscribes before the base disposal so the locale event no longer refers to this
            // control.
            L.LocaleChanged -= this.localeChanged;
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.betweenLabel = new Label();
            this.checkBox = new CheckBox();
            this.andLabel = new Label();
            this.dateTimePicker2 = new DateTimePicker();
            this.dateTimePicker1 = new DateTimePicker();
            this.SuspendLayout();

            // betweenLabel
            this.betweenLabel.AutoSize = true;
            this.betweenLabel.Location = new Point(3, 26);
            this.betweenLabel.Name = "betweenLabel";
            this.betweenLabel.Size = new Size(51, 13);
            this.betweenLabel.TabIndex = 12;
            this.betweenLabel.Text = "between:";

            // checkBox
            this.checkBox.AutoSize = true;
            this.checkBox.Location = new Point(3, 3);
            this.checkBox.Name = "checkBox";
            this.checkBox.Size = new Size(59, 17);
            this.checkBox.TabIndex = 11;
            this.checkBox.Text = "Enable";
            this.checkBox.UseVisualStyleBackColor = true;
            this.checkBox.CheckedChanged += this.checkBox_CheckedChanged;

            // andLabel
            this.andLabel.AutoSize = true;
            this.andLabel.Location = new Point(164, 26);
            this.andLabel.Name = "andLabel";
            this.andLabel.Size = new Size(28, 13);
            this.andLabel.TabIndex = 10;
            this.andLabel.Text = "and:";

            // dateTimePicker2
            this.dateTimePicker2.Enabled = false;
            this.dateTimePicker2.Format = DateTimePickerFormat.Time;
            this.dateTimePicker2.Location = new Point(198, 23);
            this.dateTimePicker2.Name = "dateTimePicker2";
            this.dateTimePicker2.ShowUpDown = true;
            this.dateTimePicker2.Size = new Size(90, 20);
            this.dateTimePicker2.TabIndex = 9;
            this.dateTimePicker2.Value = new DateTime(2011, 11, 30, 20, 0, 0, 0);
            this.dateTimePicker2.ValueChanged += this.dateTimePicker1_ValueChanged;

            // dateTimePicker1
            this.dateTimePicker1.Enabled = false;
            this.dateTimePicker1.Format = DateTimePickerFormat.Time;
            this.dateTimePicker1.Location = new Point(67, 23);
            this.dateTimePicker1.Name = "dateTimePicker1";
            this.dateTimePicker1.ShowUpDown = true;
            this.dateTimePicker1.Size = new Size(90, 20);
            this.dateTimePicker1.TabIndex = 8;
            this.dateTimePicker1.Value = new DateTime(2011, 11, 30, 18, 0, 0, 0);
            this.dateTimePicker1.ValueChanged += this.dateTimePicker1_ValueChanged;

            // TimeRangeSelector
            this.AutoScaleMode = AutoScaleMode.None;
            this.Controls.Add(this.betweenLabel);
            this.Controls.Add(this.checkBox);
            this.Controls.Add(this.andLabel);
            this.Controls.Add(this.dateTimePicker2);
            this.Controls.Add(this.dateTimePicker1);
            this.Name = "TimeRangeSelector";
            this.Size = new Size(300, 48);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
