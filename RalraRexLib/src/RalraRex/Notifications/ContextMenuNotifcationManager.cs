/*
 * Shows a new notification window. It first walks the open forms: each sticky ContextNotification
 * adds its height plus 20 to an offset, and each non-sticky one gets a single "MoveUp" message.
 * For example, two sticky windows of height 80 give an offset of 200. The new window then opens on
 * its own background thread with that offset.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;

namespace RalraRex.Notifications
{
    public static class ContextMenuNotifcationManager
    {
        public static void showNotification(Image icon, string title, string message, string linkTarget, bool sticky)
        {
            int stickyOffset = 0;

            MessageHelper msger = new MessageHelper();
            var handleList = new List<IntPtr>();

            for (int i = 0; i < Application.OpenForms.Count; i++)
            {
                Form f;

                // Forms can close while this loop runs, so an index that is no longer valid is
                // skipped.
                try { f = Application.OpenForms[i]; }
                catch (Exception e) { continue; }

                if (f is ContextNotification)
                {
                    var notification = (ContextNotification)f;

                    if (notification.sticky)
                    {
                        stickyOffset += notification.Height + 20;
                        handleList.Add(notification.getHandle());
                    }
                    else
                    {
                        var handle = notification.getHandle();

                        // The handle list makes sure each window is sent only one "MoveUp" per
                        // call.
                        if (!handleList.Contains(handle))
                        {
                            msger.sendWindowsStringMessage((int)handle, 0, "MoveUp");
                            handleList.Add(handle);
                        }
                    }
                }
            }

            inObj o = new inObj() { icon = icon, title = title, message = message, linkTarget = linkTarget, sticky = sticky, stickyOffset = stickyOffset };

            try
            {
                new Thread(new ParameterizedThreadStart(threadNotification)) { IsBackground = true }.Start(o);
            }
            catch (Exception e) { }
        }

        static private void threadNotification(object o)
        {
            try
            {
                inObj o2 = (inObj)o;

                // The window gets its own copy of the icon, since it runs on another thread.
                ContextNotification ui = new ContextNotification((Image)o2.icon.Clone(), o2.title, o2.message, o2.linkTarget, o2.sticky, o2.stickyOffset);
                // ShowDialog runs a message loop on this thread until the window closes.
                ui.ShowDialog(null);
            }
            catch (Exception e) { }
        }
    }
}
