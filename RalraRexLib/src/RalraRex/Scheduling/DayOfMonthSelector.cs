/*
 * A month-day picker: 31 toggle buttons for days 1 to 31, plus a Last Day toggle and a Select All
 * button, whose selection is saved and restored as a text state. The constructor builds the
 * designer controls first, then translates their captions, then adds the day buttons, and initText
 * only works in that order. getStateString writes the buttons and Last Day in order, and
 * setFromStateString reads them back through AdvancedBackupScheduling.getMonthDayStates. User
 * clicks on a day, on Last Day or on Select All raise ChangesMade, and the locale handler stays on
 * GetText.L until Dispose removes it.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;

namespace RalraRex.Scheduling
{
    public class DayOfMonthSelector : UserControl
    {
        public event EventHandler ChangesMade;

        /// <summary>
        /// Day buttons in day order, so index 0 is day 1 and index 30 is day 31. It stays null
        /// until initControls runs, and both state methods check for that.
        /// </summary>
        private List<CheckBox> checkButtons;
        private System.ComponentModel.IContainer components = null;
        private CheckBox lastDayCheckbox;
        private Button selectAllButton;
        /// <summary>
        /// Kept in a field so that Dispose can remove the same delegate that the constructor added.
        /// </summary>
        private EventHandler localeChanged;

        public DayOfMonthSelector()
        {
            // Must run first, because initText writes to selectAllButton and lastDayCheckbox,
            // which only exist after this call.
            InitializeComponent();
            initText();
            initControls();
            localeChanged = new EventHandler((s, e) => { initText(); });
            GetText.L.LocaleChanged += localeChanged;
        }


        private void initText()
        {
            selectAllButton.Text = GetText.L._("Select All");
            lastDayCheckbox.Text = GetText.L._("Last Day");
        }

        /// <summary>
        /// Applies flags by position. Entries past the 31 buttons are ignored, and missing ones
        /// leave buttons unchanged.
        /// </summary>
        public void setFromStateString(string state)
        {
            MonthDayStateList mds = AdvancedBackupScheduling.getMonthDayStates(state);
            if (checkButtons == null) { return; }

            // An index past the 31 buttons throws inside the try, and the empty catch turns that
            // throw into a skip of that one entry.
            for (Int32 i = 0; i < mds.Count; i++)
            {
                try
                {
                    this.checkButtons[i].Checked = mds[i];
                }
                catch (Exception) { }
            }
            try
            {
                lastDayCheckbox.Checked = mds.lastDayChecked;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Gives 31 comma-separated flags for days 1 to 31, then the Last Day flag. With only day 2
        /// and Last Day set: "0,1,0,...,0|l=1".
        /// </summary>
        public string getStateString()
        {
            // An empty string is returned when initControls has not run.
            if (checkButtons == null) { return ""; }
            string output = "";
            foreach (CheckBox cb in checkButtons)
            {
                output += cb.Checked ? "1" : "0";
                output += ",";
            }
            // One comma follows each flag, so trimming removes only the separator after day 31.
            output = output.TrimEnd(new char[] { ',' });
            output += "|l=" + (lastDayCheckbox.Checked ? "1" : "0");
            return output;
        }

        private void initControls()
        {
            checkButtons = new List<CheckBox>();
            int width = 30;
            int height = 20;
            int dayIndex = 1;
            // Four rows of eight 30x20 buttons stop at day 31, leaving the last row with seven and
            // ending at y=80, above the buttons at y=83.
            for (int x = 0; x < 4; x++)
            {
                for (int y = 0; y < 8; y++)
                {
                    if (dayIndex > 31) { break; }
                    CheckBox cb = new CheckBox();
                    cb.Appearance = System.Windows.Forms.Appearance.Button;
                    checkButtons.Add(cb);
                    cb.Left = y * width;
                    cb.Top = x * height;
                    // The Tag holds the day as an int, and no code in this file reads it.
                    cb.Tag = dayIndex;
                    cb.Text = dayIndex.ToString();
                    cb.Height = height;
                    cb.Width = width;
                    cb.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
                    // Only user clicks raise ChangesMade. Setting Checked in code does not, hence
                    // the explicit call in selectAllButton_Click.
                    cb.Click += new EventHandler(dayClickHandler);
                    this.Controls.Add(cb);
                    dayIndex++;
                }
            }
        }

        /// <summary>
        /// If Last Day is unchecked, checks everything. Otherwise checks any unchecked day, and if
        /// none was unchecked, clears all, so a second click on a full selection empties it.
        /// </summary>
        private void selectAllButton_Click(object sender, EventArgs e)
        {
            // Worked case: Last Day is checked and day 5 is not. Day 5 gets checked and
            // isAllChecked turns false, so nothing is cleared.
            bool isAllChecked = this.lastDayCheckbox.Checked;
            if (!isAllChecked) { this.lastDayCheckbox.Checked = true; }
            foreach (CheckBox cb in checkButtons)
            {
                if (!isAllChecked) { cb.Checked = true; }
                if (!cb.Checked)
                {
                    cb.Checked = true;
                    isAllChecked = false;
                }
            }
            // Reached only when Last Day and all 31 days were already checked.
            if (isAllChecked)
            {
                this.lastDayCheckbox.Checked = false;
                foreach (CheckBox cb in checkButtons)
                { cb.Checked = false; }
            }
            // Raised once for the whole batch, because setting Checked in code above raises
            // nothing.
            OnChangesMade();
        }

        private void dayClickHandler(object sender, EventArgs e)
        {
            OnChangesMade();
        }

        private void OnChangesMade()
        {
            if (ChangesMade != null) { ChangesMade(this, new EventArgs()); }
        }

        protected override void Dispose(bool disposing)
        {
            // Removed for both disposing true and false, before the base class tears the control
            // down.
            GetText.L.LocaleChanged -= localeChanged;
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Last Day shares dayClickHandler, so a user click on it also raises ChangesMade.
        /// </summary>
        private void InitializeComponent()
        {
            this.lastDayCheckbox = new CheckBox();
            this.selectAllButton = new Button();
            this.SuspendLayout();
            // 
            // lastDayCheckbox
            // 
            this.lastDayCheckbox.Appearance = System.Windows.Forms.Appearance.Button;
            this.lastDayCheckbox.AutoSize = true;
            this.lastDayCheckbox.Location = new System.Drawing.Point(151, 83);
            this.lastDayCheckbox.Name = "lastDayCheckbox";
            this.lastDayCheckbox.Size = new System.Drawing.Size(59, 23);
            this.lastDayCheckbox.TabIndex = 0;
            this.lastDayCheckbox.Text = "Last Day";
            this.lastDayCheckbox.UseVisualStyleBackColor = true;
            this.lastDayCheckbox.Click += new EventHandler(this.dayClickHandler);
            // 
            // selectAllButton
            // 
            this.selectAllButton.Location = new System.Drawing.Point(0, 83);
            this.selectAllButton.Name = "selectAllButton";
            this.selectAllButton.Size = new System.Drawing.Size(75, 23);
            this.selectAllButton.TabIndex = 1;
            this.selectAllButton.Text = "Select All";
            this.selectAllButton.UseVisualStyleBackColor = true;
            this.selectAllButton.Click += new EventHandler(this.selectAllButton_Click);
            // 
            // DayOfMonthSelector
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.selectAllButton);
            this.Controls.Add(this.lastDayCheckbox);
            this.Name = "DayOfMonthSelector";
            this.Size = new System.Drawing.Size(296, 110);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
