/*
 * Shows the selected language as a flag and an underlined label, and clicking the control, flag or
 * label opens a popup list of six languages. initList builds the items and a lookup by full tag
 * and by two-letter prefix, then binds the list. Picking a row updates SelectedItem, which
 * refreshes the label and flag and raises SelectedItemChanged. setLocale selects by tag from code
 * and sets _internalSetMode so the list's change handler does not assign the item a second time.
 */
using RalraRex.Controls;

using System;
using System.Drawing;
using System.Windows.Forms;

using PopupControl;

namespace CyteRix.Controls
{
    public partial class LanguagePopupSelector : UserControl
    {
        #region fields ( 6 )

        private System.Collections.Generic.List<LanguageListItem> _languages = new System.Collections.Generic.List<LanguageListItem>();
        /// <summary>
        /// Holds two keys per language, the full tag and its first two letters, so "fr" and "fr-FR"
        /// both find French; a later item with the same prefix would replace the earlier one's
        /// prefix entry.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, LanguageListItem> _lookupDictionary = new System.Collections.Generic.Dictionary<string, LanguageListItem>();
        private Popup _popup;
        /// <summary>
        /// True while setLocale syncs the list, so _list_SelectedIndexChanged skips its
        /// reassignment.
        /// </summary>
        private bool _internalSetMode;
        private LanguageListItem _selectedItem;
        private ListBox _list = new ListBox();

        #endregion fields

        #region Public Events

        public event EventHandler SelectedItemChanged;

        #endregion Public Events

        #region Constructors

        public LanguagePopupSelector()
        {
            // Must run before initList, which looks up flag images in imageList by key.
            InitializeComponent();
            try
            {
                initList();

                _popup = new Popup(_list);

                _popup.ShowingAnimation = PopupAnimations.TopToBottom | PopupAnimations.Slide;
                _popup.AcceptAlt = false;
                _popup.BackColor = Color.White;

                this.Click += new EventHandler(clicked);
                fastDrawPictureBox1.Click += new EventHandler(clicked);
                shadowLabel1.Click += new EventHandler(clicked);
            }
            catch (Exception)
            {
            }
        }

        #endregion Constructors

        #region Properties ( 1 )

        public LanguageListItem SelectedItem
        {
            get { return _selectedItem; }
            set
            {
                _selectedItem = value;

                // A non-null value shows "Name (tag)" and the flag and raises SelectedItemChanged,
                // even when the same item is assigned again; null clears both and raises nothing.
                if (_selectedItem != null)
                {
                    this.shadowLabel1.text = _selectedItem.ToString();
                    this.fastDrawPictureBox1.BackgroundImage = _selectedItem.FlagImage;

                    OnSelectedItemChanged();
                }
                else
                {
                    this.shadowLabel1.text = "";
                    this.fastDrawPictureBox1.BackgroundImage = null;
                }
            }
        }

        #endregion Properties

        #region Public Methods ( 1 )

        public void setLocale(string ietfLanguageTag)
        {
            if (string.IsNullOrEmpty(ietfLanguageTag))
            {
                return;
            }
            string fullCodeOption = "";
            string wildCardOption = "";
            // An exact tag wins; otherwise the first two letters are tried, so "fr-CA" picks
            // French (fr-FR) and "en" picks English. With no match the selection stays as it was.
            if (_lookupDictionary.ContainsKey(ietfLanguageTag))
            {
                fullCodeOption = ietfLanguageTag;
            }
            else if (_lookupDictionary.ContainsKey(ietfLanguageTag.Substring(0, 2)))
            {
                wildCardOption = ietfLanguageTag.Substring(0, 2);
            }

            try
            {
                _internalSetMode = true;
                if (!string.IsNullOrEmpty(fullCodeOption))
                {
                    SelectedItem = _lookupDictionary[fullCodeOption];
                }
                else if (!string.IsNullOrEmpty(wildCardOption))
                {
                    SelectedItem = _lookupDictionary[wildCardOption];
                }
                // Moves the list highlight to the chosen item; the flag set above stops the list
                // handler from assigning SelectedItem again and raising the event twice.
                _list.SelectedItem = this.SelectedItem;
            }
            finally
            {
                // Cleared in finally so a failed lookup cannot leave the list handler disabled.
                _internalSetMode = false;
            }
        }

        #endregion Public Methods

        #region Private Methods ( 5 )

        private void initList()
        {
            this._languages = new System.Collections.Generic.List<LanguageListItem>();
            this._lookupDictionary = new System.Collections.Generic.Dictionary<string, LanguageListItem>();

            this._languages.Add(new LanguageListItem("en-US", "English", imageList.Images["us.png"]));
            this._languages.Add(new LanguageListItem("fr-FR", "French", imageList.Images["fr.png"]));
            this._languages.Add(new LanguageListItem("de-DE", "German", imageList.Images["de.png"]));
            this._languages.Add(new LanguageListItem("it-IT", "Italian", imageList.Images["it.png"]));
            this._languages.Add(new LanguageListItem("pt-PT", "Portuguese", imageList.Images["pt.png"]));
            this._languages.Add(new LanguageListItem("es-ES", "Spanish", imageList.Images["es.png"]));

            foreach (var i in this._languages)
            {
                this._lookupDictionary[i.IetfLanguageTag] = i;
                this._lookupDictionary[i.IetfLanguageTag.Substring(0, 2)] = i;
            }

            // The list has no parent form yet, so it gets its own BindingContext for the
            // DataSource binding to fill Items.
            this._list.BindingContext = new BindingContext();
            this._list.DataSource = this._languages;
            this._list.Click += new EventHandler(_list_Click);
            // The first language (English, en-US) starts selected; this runs before the
            // SelectedIndexChanged handler is attached, so that handler is not called for it.
            if (this._list.Items.Count > 0)
            {
                this._list.SelectedIndex = 0;
                this.SelectedItem = (LanguageListItem)this._list.Items[0];
            }
            this._list.SelectedIndexChanged += new EventHandler(_list_SelectedIndexChanged);
            this._list.ItemHeight = 20;
            this._list.MinimumSize = new Size(140, 60);
            // Rows are drawn by _list_DrawItem at a fixed 20-pixel height.
            this._list.DrawMode = DrawMode.OwnerDrawFixed;
            this._list.BorderStyle = BorderStyle.None;
            this._list.DrawItem += new DrawItemEventHandler(_list_DrawItem);
            this._list.IntegralHeight = false;
        }

        private void _list_DrawItem(object sender, DrawItemEventArgs e)
        {
            e.DrawBackground();
            // Index is -1 when there is no item to draw, so only the background is painted.
            if (e.Index >= 0)
            {
                int x = e.Bounds.X, y = e.Bounds.Y, width = e.Bounds.Width, height = e.Bounds.Height;

                var lli = (LanguageListItem)this._list.Items[e.Index];

                // The flag sits 4 pixels from the left, with its top 5 pixels above the row's
                // middle: for a 20-pixel row starting at y 40 it is drawn at y 45.
                e.Graphics.DrawImage(lli.FlagImage, 4, height / 2 - 5 + y);

                using (StringFormat format = new StringFormat())
                {
                    format.Alignment = StringAlignment.Near;
                    format.LineAlignment = StringAlignment.Center;
                    // Text starts 24 pixels in, past the flag, and is centred vertically in the
                    // row.
                    e.Graphics.DrawString(lli.ToString(), this.Font, SystemBrushes.ControlText, new RectangleF(x + 24, y + 1, width, height), format);
                }

                e.DrawFocusRectangle();
            }
        }

        private void _list_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_internalSetMode) return;
            this.SelectedItem = (LanguageListItem)this._list.SelectedItem;
        }

        private void _list_Click(object sender, EventArgs e)
        {
            // The selection has already reached SelectedItem through _list_SelectedIndexChanged,
            // so this only closes the popup.
            this._popup.Hide();
        }

        private void clicked(object sender, EventArgs e)
        {
            // Sizes the list to show every row without scrolling: 6 items × 20 = 120 pixels high
            // and at least 140 wide. The popup takes the list's size, and the same sizes are set
            // again once it is shown.
            int height = this._list.ItemHeight * this._list.Items.Count;
            this._list.MinimumSize = new Size(140, height);
            this._list.Height = height;
            this._popup.Width = this._list.Width;
            this._popup.Height = this._list.Height;
            this._popup.Show(this);
            this._list.MinimumSize = new Size(140, height);
            this._list.Height = height;
            this._popup.Height = this._list.Height;
            this._popup.Width = this._list.Width;
        }

        #endregion Private Methods
    }

    public class LanguageListItem
    {
        #region Properties ( 3 )

        public string IetfLanguageTag { get; set; }

        public Image FlagImage { get; set; }

        public string Name { get; set; }

        #endregion Properties

        #region Constructors ( 1 )

        public LanguageListItem(string ietfLanguageTag, string name, Image flagImage)
        {
            this.IetfLanguageTag = ietfLanguageTag;
            this.Name = name;
            this.FlagImage = flagImage;
        }

        #endregion Constructors

        #region Public Methods ( 1 )

        /// <summary>
        /// Text used for both the label and each list row, for example "English (en-US)".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} ({1})", this.Name, this.IetfLanguageTag);
        }

        #endregion Public Methods
    }
}
