/*
 * Shows grey hint text in an empty TextBox by sending the Win32 EM_SETCUEBANNER message. That
 * message needs a window handle, so if none exists yet it is sent from HandleCreated.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace Helpers.Winforms {
  public static class watermark {
    // This is for a watermark in TextBox
    private const uint ECM_FIRST = 0x1500;
    private const uint EM_SETCUEBANNER = ECM_FIRST + 1;

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    static extern IntPtr SendMessage(
      IntPtr hWnd,
      uint Msg,
      uint wParam,
      [MarshalAs(UnmanagedType.LPWStr)] string lParam
    );

    public static void SetWatermark(this TextBox textBox, string watermarkText) {
      if(textBox.IsHandleCreated)
        SendMessage(textBox.Handle, EM_SETCUEBANNER, 0, watermarkText);
      else
        textBox.HandleCreated += (o, e) => SendMessage(textBox.Handle, EM_SETCUEBANNER, 0, watermarkText);
    }
  }
}
