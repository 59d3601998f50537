namespace RalraRex.Controls.SkinV2
{
    using System.Drawing;

    /// <summary>
    /// Colour set used by Button.OnPaint. Fields are public and mutable; the field initialisers are
    /// the Blue style.
    /// </summary>
    public class ButtonStyle
    {
        #region [Properties]

        /// <summary>
        /// The top gradient color
        /// </summary>
        public Color TOP_GRADIENT = Color.FromArgb(229, 239, 242);

        /// <summary>
        /// The bottom gradient color
        /// </summary>
        public Color BOTTOM_GRADIENT = Color.FromArgb(190, 221, 237);

        /// <summary>
        /// The border defined color
        /// </summary>
        public Color BORDER = Color.FromArgb(155, 188, 209);

        /// <summary>
        /// The focus border defined color
        /// </summary>
        public Color FOCUS_BORDER_COLOR = Color.FromArgb(188, 133, 240);

        /// <summary>
        /// The drop shadow defined color
        /// </summary>
        public Color DROP_SHADOW = Color.FromArgb(180, 255, 255, 255);

        /// <summary>
        /// The hover text
        /// </summary>
        public Color HOVER_TEXT = Color.FromArgb(72, 119, 183);

        /// <summary>
        /// The text drop shadow
        /// </summary>
        public Color TEXT_DROP_SHADOW = Color.FromArgb(160, 255, 255, 255);
        #endregion

        /// <summary>
        /// Creates a new button style
        /// </summary>
        public ButtonStyle()
        { }

        /// <summary>
        /// Sets all seven colours at once, with parameters in the same order as the fields.
        /// </summary>
        public ButtonStyle(Color TOP_GRADIENT, Color BOTTOM_GRADIENT, Color BORDER, Color FOCUS_BORDER_COLOR, Color DROP_SHADOW, Color HOVER_TEXT, Color TEXT_DROP_SHADOW)
        {
            this.TOP_GRADIENT = TOP_GRADIENT;
            this.BOTTOM_GRADIENT = BOTTOM_GRADIENT;
            this.BORDER = BORDER;
            this.FOCUS_BORDER_COLOR = FOCUS_BORDER_COLOR;
            this.DROP_SHADOW = DROP_SHADOW;
            this.HOVER_TEXT = HOVER_TEXT;
            this.TEXT_DROP_SHADOW = TEXT_DROP_SHADOW;
        }
    }
}
