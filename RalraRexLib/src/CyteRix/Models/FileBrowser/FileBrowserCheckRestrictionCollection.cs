/*
 * Combines several file browser restrictions into one check: a path is allowed only if every
 * restriction allows it, and an empty collection allows everything. Settings-changed events from
 * each restriction added through Add are re-raised as CheckRestrictionChanged.
 */
using System;
using System.Collections.Generic;

namespace CyteRix.Models.FileBrowser
{
    public class FileBrowserCheckRestrictionCollection : List<IFileBrowserCheckRestriction>, IDisposable
    {
        public event EventHandler CheckRestrictionChanged;

        /// <summary>
        /// Adds a restriction and forwards its settings-changed event as CheckRestrictionChanged.
        /// </summary>
        public new void Add(IFileBrowserCheckRestriction restriction)
        {
            base.Add(restriction);
            restriction.RestrictionSettingsChanged += new EventHandler(restriction_RestrictionSettingsChanged);
        }

        /// <summary>
        /// Disposes each restriction and stops listening to its settings-changed event.
        /// </summary>
        public void Dispose()
        {
            foreach (var restriction in this)
            {
                restriction.Dispose();
                restriction.RestrictionSettingsChanged -= new EventHandler(restriction_RestrictionSettingsChanged);
            }
        }

        void restriction_RestrictionSettingsChanged(object sender, EventArgs e)
        {
            OnCheckRestrictionChanged();
        }

        protected virtual void OnCheckRestrictionChanged()
        {
            if (CheckRestrictionChanged != null)
            {
                CheckRestrictionChanged(this, new EventArgs());
            }
        }

        /// <summary>
        /// Stops at the first denial, so later restrictions are not asked and do not raise their
        /// own hit events.
        /// </summary>
        public bool isDirAllowed(string dir)
        {
            foreach (var restriction in this)
            {
                if (!restriction.isDirectoryAllowed(dir))
                {
                    return false;
                }
            }
            return true;
        }
        public bool isFileAllowed(string file)
        {
            foreach (var restriction in this)
            {
                if (!restriction.isFileCheckAllowed(file))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
