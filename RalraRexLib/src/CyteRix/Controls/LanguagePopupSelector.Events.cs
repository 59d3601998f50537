/*
 * Raises SelectedItemChanged with empty event arguments when it has subscribers; the SelectedItem
 * setter calls it for each non-null assignment.
 */
using System;
using System.Windows.Forms;

namespace CyteRix.Controls
{
    partial class LanguagePopupSelector
    {
        #region Protected Methods ( 1 )

        protected virtual void OnSelectedItemChanged()
        {
            if (SelectedItemChanged != null)
                SelectedItemChanged(this, new EventArgs());
        }

        #endregion Protected Methods
    }
}
