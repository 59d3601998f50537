/*
 * A week-of-month picker: a 5x7 grid of check boxes with clickable day and week captions, which it
 * turns into a text state and back. Captions and translations come first, then initControls places
 * the grid using the Monday and First caption positions as its origin. A click on a caption
 * toggles a whole column or row through flipColumn or flipRow, and a click on a single box raises
 * ChangesMade directly. setFromStringState reads the text through
 * AdvancedBackupScheduling.getWeekDayStates, and Dispose removes the locale handler from
 * GetText.L.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;

namespace RalraRex.Scheduling
{
    /// <summary>
    /// Five week rows (first to fourth, then last) by seven day columns, Monday first, matching the
    /// label Tags.
    /// </summary>
    public class DayOfWeekSelector : UserControl
    {
        public event EventHandler ChangesMade;

        /// <summary>
        /// Indexed as checkBoxes[row][column]. It is filled by initControls, so both state methods
        /// depend on the constructor having finished.
        /// </summary>
        private List<List<CheckBox>> checkBoxes;
        private EventHandler localeChanged;

        private System.ComponentModel.IContainer components = null;
        private LinkLabel mondayLabel;
        private LinkLabel tuesdayLabel;
        private LinkLabel wednesdayLabel;
        private LinkLabel thursdayLabel;
        private LinkLabel fridayLabel;
        private LinkLabel saturdayLabel;
        private LinkLabel sundayLabel;
        private LinkLabel weekOneLabel;
        private LinkLabel weekTwoLabel;
        private LinkLabel weekThreeLabel;
        private LinkLabel lastWeekLabel;
        private LinkLabel weekFourLabel;

        /// <summary>
        /// Rows are joined by "|" and boxes by ",". With only Monday of the first week checked:
        /// "1,0,0,0,0,0,0" followed by four "|0,0,0,0,0,0,0" groups.
        /// </summary>
        public string getStateString()
        {
            string ret = "";
            foreach (List<CheckBox> row in checkBoxes)
            {
                foreach (CheckBox cb in row)
                {
                    ret += (cb.Checked ? "1" : "0") + ",";
                }
                // Each row drops its own trailing comma before the "|" is added, and the last "|"
                // is trimmed after the loop.
                ret = ret.TrimEnd(new char[] { ',' });
                ret += "|";
            }
            return ret.TrimEnd(new char[] { '|' });
        }

        /// <summary>
        /// States are matched by row and column. Extra entries are ignored, and boxes with no entry
        /// keep their value.
        /// </summary>
        public void setFromStringState(string state)
        {

            List<List<Boolean>> states = AdvancedBackupScheduling.getWeekDayStates(state);
            for (int x = 0; x < checkBoxes.Count; x++)
            {
                for (int y = 0; y < checkBoxes[x].Count; y++)
                {
                    try
                    {
                        if (states.Count > x && states[x].Count > y
                            && checkBoxes.Count > x && checkBoxes[x].Count > y)
                            checkBoxes[x][y].Checked = states[x][y];
                    }
                    catch (Exception) { }
                }
            }
        }

        public DayOfWeekSelector()
        {
            // initControls reads designer label positions, so InitializeComponent has to come
            // before it.
            InitializeComponent();
            initText();
            initControls();
            localeChanged = new EventHandler((s, e) => { initText(); });
            GetText.L.LocaleChanged += localeChanged;
        }

        /// <summary>
        /// Only the row captions are re-translated; day letters keep their designer text.
        /// </summary>
        private void initText()
        {
            weekOneLabel.Text = GetText.L._("First");
            weekTwoLabel.Text = GetText.L._("Second");
            weekThreeLabel.Text = GetText.L._("Third");
            weekFourLabel.Text = GetText.L._("Fourth");
            lastWeekLabel.Text = GetText.L._("Last");
        }

        private void initControls()
        {
            // InitializeComponent ends with ResumeLayout(false), which skips the pending layout.
            // This call forces that layout before the label positions are read.
            this.PerformLayout();

            // With the designer values the origin is (56, 28). The box at row 4, column 6 lands at
            // 56+6*23=194 and 28+4*22=116, which are Sunday's x and the Last row's y.
            int startLeft = mondayLabel.Left;
            int startTop = weekOneLabel.Top;

            // Row step 22 matches the row label spacing (28, 50, 72, 94, 116). Column step 23
            // roughly follows the day labels from x=56.
            int width = 23;
            int height = 22;


            checkBoxes = new List<List<CheckBox>>();

            for (int x = 0; x < 5; x++)
            {
                checkBoxes.Add(new List<CheckBox>()); //prepare the checkbox array

                for (int y = 0; y < 7; y++)
                {
                    CheckBox cb = new CheckBox();
                    cb.Text = "";
                    // With empty text, the 13x13 size leaves only the box showing.
                    cb.Height = 13;
                    cb.Width = 13;

                    checkBoxes[x].Add(cb); //add the button to the proper point in the button array
                    this.Controls.Add(cb);
                    cb.Left = (y * width) + startLeft;
                    cb.Top = (x * height) + startTop;
                    // Only user clicks raise ChangesMade. The Checked changes made by
                    // setFromStringState and by the flip methods do not pass through here.
                    cb.Click += new EventHandler(cb_Click);
                }
            }
        }

        private void cb_Click(object sender, EventArgs e)
        {
            OnChangesMade();
        }

        /// <summary>
        /// Checks every box if any is unchecked; clears them all only when all were checked.
        /// </summary>
        private void flipRow(List<CheckBox> boxes)
        {
            bool checkAll = false;
            foreach (CheckBox cb in boxes)
            {
                if (!cb.Checked)
                {
                    checkAll = true;
                    break;
                }
            }

            // checkAll is true if any box was unchecked, so mixed rows become fully checked.
            foreach (CheckBox cb in boxes) { cb.Checked = checkAll; }
            OnChangesMade();
        }

        /// <summary>
        /// Same toggle for one day across all weeks; rows too short for colIndex are skipped.
        /// </summary>
        private void flipColumn(int colIndex)
        {
            bool checkAll = false;
            foreach (List<CheckBox> row in checkBoxes)
            {
                if (row.Count <= colIndex) { continue; }
                if (!row[colIndex].Checked)
                {
                    checkAll = true;
                    break;
                }
            }

            // The same length guard as in the first pass, so a short row neither affects the
            // decision nor gets set.
            foreach (List<CheckBox> row in checkBoxes)
            {
                if (row.Count <= colIndex) { continue; }
                row[colIndex].Checked = checkAll;
            }
            // Raised once per toggle, not once per box.
            OnChangesMade();
        }

        /// <summary>
        /// The row comes from the label's string Tag. "Last" has "4" and "Fourth" has "3", so the
        /// row index follows the Tag, not the designer order.
        /// </summary>
        private void weekClickHandler(object sender, EventArgs e)
        {
            // Senders that are not controls are ignored.
            if (!(sender is Control)) { return; }
            Control control = sender as Control;

            if (control.Tag == null || !(control.Tag is string)) { return; }
            int row = -1;
            // The week caption Tags are "0" to "4", one per grid row. A Tag that does not parse
            // changes nothing.
            if (int.TryParse(control.Tag.ToString(), out row))
            {
                this.flipRow(checkBoxes[row]);
            }
        }

        /// <summary>
        /// Also wired to the control's own Click. Its Tag is not set here, so clicks on the
        /// background stop at the Tag check.
        /// </summary>
        private void dayClickHandler(object sender, EventArgs e)
        {
            if (!(sender is Control)) { return; }
            Control control = sender as Control;

            if (control.Tag == null || !(control.Tag is string)) { return; }
            int col = -1;
            // The day caption Tags are "0" for Monday through "6" for Sunday, which match the grid
            // columns.
            if (int.TryParse(control.Tag.ToString(), out col))
            {
                this.flipColumn(col);
            }
        }

        private void OnChangesMade()
        {
            if (ChangesMade != null) { ChangesMade(this, new EventArgs()); }
        }

        protected override void Dispose(bool disposing)
        {
            // Removed for both disposing true and false, before the base class disposes the
            // control.
            GetText.L.LocaleChanged -= localeChanged;
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The handlers depend on each caption's Tag, so editing a Tag here changes which row or
        /// column that caption toggles.
        /// </summary>
        private void InitializeComponent()
        {
            this.mondayLabel = new LinkLabel();
            this.tuesdayLabel = new LinkLabel();
            this.wednesdayLabel = new LinkLabel();
            this.thursdayLabel = new LinkLabel();
            this.fridayLabel = new LinkLabel();
            this.saturdayLabel = new LinkLabel();
            this.sundayLabel = new LinkLabel();
            this.weekOneLabel = new LinkLabel();
            this.weekTwoLabel = new LinkLabel();
            this.weekThreeLabel = new LinkLabel();
            this.lastWeekLabel = new LinkLabel();
            this.weekFourLabel = new LinkLabel();
            this.SuspendLayout();
            // 
            // mondayLabel
            // 
            this.mondayLabel.Location = new System.Drawing.Point(56, 6);
            this.mondayLabel.Name = "mondayLabel";
            this.mondayLabel.Size = new System.Drawing.Size(15, 16);
            this.mondayLabel.TabIndex = 35;
            this.mondayLabel.TabStop = true;
            this.mondayLabel.Tag = "0";
            this.mondayLabel.Text = "M";
            this.mondayLabel.Click += new EventHandler(this.dayClickHandler);
            // 
            // tuesdayLabel
            // 
            this.tuesdayLabel.Location = new System.Drawing.Point(79, 6);
            this.tuesdayLabel.Name = "tuesdayLabel";
            this.tuesdayLabel.Size = new System.Drawing.Size(15, 16);
            this.tuesdayLabel.TabIndex = 36;
            this.tuesdayLabel.TabStop = true;
            this.tuesdayLabel.Tag = "1";
            this.tuesdayLabel.Text = "T";
            this.tuesdayLabel.Click += new EventHandler(this.dayClickHandler);
            // 
            // wednesdayLabel
            // 
            this.wednesdayLabel.Location = new System.Drawing.Point(101, 6);
            this.wednesdayLabel.Name = "wednesdayLabel";
            this.wednesdayLabel.Size = new System.Drawing.Size(15, 16);
            this.wednesdayLabel.TabIndex = 37;
            this.wednesdayLabel.TabStop = true;
            this.wednesdayLabel.Tag = "2";
            this.wednesdayLabel.Text = "W";
            this.wednesdayLabel.Click += new EventHandler(this.dayClickHandler);
            // 
            // thursdayLabel
            // 
            this.thursdayLabel.Location = new System.Drawing.Point(125, 6);
            this.thursdayLabel.Name = "thursdayLabel";
            this.thursdayLabel.Size = new System.Drawing.Size(15, 16);
            this.thursdayLabel.TabIndex = 38;
            this.thursdayLabel.TabStop = true;
            this.thursdayLabel.Tag = "3";
            this.thursdayLabel.Text = "T";
            this.thursdayLabel.Click += new EventHandler(this.dayClickHandler);
            // 
            // fridayLabel
            // 
            this.fridayLabel.Location = new System.Drawing.Point(148, 6);
            this.fridayLabel.Name = "fridayLabel";
            this.fridayLabel.Size = new System.Drawing.Size(15, 16);
            this.fridayLabel.TabIndex = 39;
            this.fridayLabel.TabStop = true;
            this.fridayLabel.Tag = "4";
            this.fridayLabel.Text = "F";
            this.fridayLabel.Click += new EventHandler(this.dayClickHandler);
            // 
            // saturdayLabel
            // 
            this.saturdayLabel.Location = new System.Drawing.Point(171, 6);
            this.saturdayLabel.Name = "saturdayLabel";
            this.saturdayLabel.Size = new System.Drawing.Size(15, 16);
            this.saturdayLabel.TabIndex = 40;
            this.saturdayLabel.TabStop = true;
            this.saturdayLabel.Tag = "5";
            this.saturdayLabel.Text = "S";
            this.saturdayLabel.Click += new EventHandler(this.dayClickHandler);
            // 
            // sundayLabel
            // 
            this.sundayLabel.Location = new System.Drawing.Point(194, 6);
            this.sundayLabel.Name = "sundayLabel";
            this.sundayLabel.Size = new System.Drawing.Size(15, 16);
            this.sundayLabel.TabIndex = 41;
            this.sundayLabel.TabStop = true;
            this.sundayLabel.Tag = "6";
            this.sundayLabel.Text = "S";
            this.sundayLabel.Click += new EventHandler(this.dayClickHandler);
            // 
            // weekOneLabel
            // 
            this.weekOneLabel.Location = new System.Drawing.Point(0, 28);
            this.weekOneLabel.Name = "weekOneLabel";
            this.weekOneLabel.Size = new System.Drawing.Size(51, 16);
            this.weekOneLabel.TabIndex = 42;
            this.weekOneLabel.TabStop = true;
            this.weekOneLabel.Tag = "0";
            this.weekOneLabel.Text = "First";
            this.weekOneLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.weekOneLabel.Click += new EventHandler(this.weekClickHandler);
            // 
            // weekTwoLabel
            // 
            this.weekTwoLabel.Location = new System.Drawing.Point(0, 50);
            this.weekTwoLabel.Name = "weekTwoLabel";
            this.weekTwoLabel.Size = new System.Drawing.Size(51, 16);
            this.weekTwoLabel.TabIndex = 43;
            this.weekTwoLabel.TabStop = true;
            this.weekTwoLabel.Tag = "1";
            this.weekTwoLabel.Text = "Second";
            this.weekTwoLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.weekTwoLabel.Click += new EventHandler(this.weekClickHandler);
            // 
            // weekThreeLabel
            // 
            this.weekThreeLabel.Location = new System.Drawing.Point(0, 72);
            this.weekThreeLabel.Name = "weekThreeLabel";
            this.weekThreeLabel.Size = new System.Drawing.Size(51, 16);
            this.weekThreeLabel.TabIndex = 44;
            this.weekThreeLabel.TabStop = true;
            this.weekThreeLabel.Tag = "2";
            this.weekThreeLabel.Text = "Third";
            this.weekThreeLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.weekThreeLabel.Click += new EventHandler(this.weekClickHandler);
            // 
            // lastWeekLabel
            // 
            this.lastWeekLabel.Location = new System.Drawing.Point(0, 116);
            this.lastWeekLabel.Name = "lastWeekLabel";
            this.lastWeekLabel.Size = new System.Drawing.Size(51, 16);
            this.lastWeekLabel.TabIndex = 46;
            this.lastWeekLabel.TabStop = true;
            this.lastWeekLabel.Tag = "4";
            this.lastWeekLabel.Text = "Last";
            this.lastWeekLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lastWeekLabel.Click += new EventHandler(this.weekClickHandler);
            // 
            // weekFourLabel
            // 
            this.weekFourLabel.Location = new System.Drawing.Point(0, 94);
            this.weekFourLabel.Name = "weekFourLabel";
            this.weekFourLabel.Size = new System.Drawing.Size(51, 16);
            this.weekFourLabel.TabIndex = 45;
            this.weekFourLabel.TabStop = true;
            this.weekFourLabel.Tag = "3";
            this.weekFourLabel.Text = "Fourth";
            this.weekFourLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.weekFourLabel.Click += new EventHandler(this.weekClickHandler);
            // 
            // DayOfWeekSelector
            // 
            this.AutoScaleMode = AutoScaleMode.None;
            this.Controls.Add(this.lastWeekLabel);
            this.Controls.Add(this.weekFourLabel);
            this.Controls.Add(this.weekThreeLabel);
            this.Controls.Add(this.weekTwoLabel);
            this.Controls.Add(this.weekOneLabel);
            this.Controls.Add(this.sundayLabel);
            this.Controls.Add(this.saturdayLabel);
            this.Controls.Add(this.fridayLabel);
            this.Controls.Add(this.thursdayLabel);
            this.Controls.Add(this.wednesdayLabel);
            this.Controls.Add(this.tuesdayLabel);
            this.Controls.Add(this.mondayLabel);
            this.Name = "DayOfWeekSelector";
            this.Size = new System.Drawing.Size(231, 145);
            this.Click += new EventHandler(this.dayClickHandler);
            this.ResumeLayout(false);
        }
    }
}
