/*
 * Sends trace output to a TextBox. Each Write or WriteLine hands ctl.BeginInvokeAction an action
 * that appends the text, with null characters turned into non-breaking spaces and CRLF added for
 * WriteLine, and then scrolls to the end.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;

namespace Helpers.Winforms {
  public class TextBoxTraceListener : TraceListener {
    readonly TextBox ctl;

    public TextBoxTraceListener(TextBox textbox) {
      this.ctl=textbox;
    }

    public override void Write(string message) {
      ctl.BeginInvokeAction(() => {
        this.ctl.DeselectAll();
        this.ctl.AppendText(message.Replace('\0','\u00a0'));
        this.ctl.ScrollToCaret();
      });
    }

    public override void WriteLine(string message) {
      ctl.BeginInvokeAction(() => {
        this.ctl.DeselectAll();
        this.ctl.AppendText(message.Replace('\0', '\u00a0') + "\r\n");
        this.ctl.ScrollToCaret();
      });
    }
  }
}
