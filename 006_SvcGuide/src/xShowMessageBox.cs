/*
 * Shows messages in non-modal xMsgBox windows. Each ConnectSession gets one window, kept in a
 * dictionary and reused by later calls for that session. A single further window serves messages
 * without a session. Close(sess) forgets and disposes a session's window, and Close() disposes the
 * sessionless one.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;

namespace SvcGuide
{
    public class xShowMessageBox
    {
        private string m_strCaption;
        /// <summary>
        /// Holds at most one window per session until Close(sess) removes it.
        /// </summary>
        Dictionary<ConnectSession, xMsgBox> msgBoxs;
        xMsgBox m_msgBoxNoSession;

        public xShowMessageBox( string strCaption = "" )
        {
            m_strCaption = strCaption;
            msgBoxs = new Dictionary<ConnectSession, xMsgBox>();
        }

        /// <summary>
        /// Returns -1 for a null session, otherwise the message length. The title, with the
        /// session's exchange text, is set only when the window is first made.
        /// </summary>
        public int Show(ConnectSession sess, string strMsg, 
            MessageBoxButtons Button = MessageBoxButtons.AbortRetryIgnore)
        {
            if (sess == null)
                return -1;

            xMsgBox msgBox = null;
            if (msgBoxs.Count > 0 && msgBoxs.TryGetValue(sess, out msgBox))
            {
                // The button text follows Button on every call, so a reused window goes back to
                // its default for a default call.
                msgBox.button_cancel.Text = Button != MessageBoxButtons.AbortRetryIgnore ? "確定" : "取消";

                msgBox.ShowText(strMsg);
                msgBox.Show();
            }
            else
            {
                msgBox = new xMsgBox();
                msgBoxs.Add(sess, msgBox);
                if (Button != MessageBoxButtons.AbortRetryIgnore)
                    msgBox.button_cancel.Text = "確定";

                msgBox.Text = string.Format("{0} [{1}]", m_strCaption, sess.McExchToString);
                msgBox.ShowText(strMsg);
                msgBox.Show();
            }
            return strMsg.Length;
        }

        public int Show(string strMsg, 
            MessageBoxButtons Button = MessageBoxButtons.AbortRetryIgnore)
        {
            // Each call makes a new window and keeps only the last, so the earlier one is
            // closed first.
            Close();
            m_msgBoxNoSession = new xMsgBox();

            m_msgBoxNoSession.Text = string.Format("{0} [{1}]", m_strCaption, "");
            m_msgBoxNoSession.ShowText(strMsg);
            m_msgBoxNoSession.Show();
         
            return strMsg.Length;
        }

        /// <summary>
        /// The entry is removed before disposing, so the next Show for that session makes a new
        /// window. Dispose runs through Invoke on the window's own thread, and any exception is
        /// swallowed.
        /// </summary>
        public void Close(ConnectSession sess)
        {
            try
            {
                if (sess != null)
                {
                    xMsgBox msgBox;
                    if (msgBoxs.TryGetValue(sess, out msgBox))
                    {
                        msgBoxs.Remove(sess);

                        msgBox?.Invoke(new MethodInvoker(() =>
                        {
                            msgBox.Dispose();
                        }));
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The field is not cleared, so it still refers to the disposed window until the next
        /// Show(string) replaces it.
        /// </summary>
        public void Close()
        {
            try
            {
                m_msgBoxNoSession?.Invoke(new MethodInvoker(() =>
                {
                    m_msgBoxNoSession.Dispose();
                }));
            }
            catch (Exception)
            {
            }
        }
    }

}
