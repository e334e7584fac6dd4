/*
 * Shows the captcha window modally and blocks the calling thread until it closes. A separate STA
 * thread runs showForm, and the constructor joins it, so the result is ready once construction
 * returns.
 */
using System.Threading;
using System.Net;
using System.Windows.Forms;

namespace TerraIncognita
{
    public class SolveCaptcha
    {
        private string gUrl;
        private CookieCollection cookies;
        private bool isGoodCaptcha;

        public SolveCaptcha(string url, CookieCollection cookies)
        {
            this.gUrl = url;
            this.cookies = cookies;
            Thread thread = new Thread(showForm);
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = false;
            thread.Start();
            thread.Join();
        }

        private void showForm()
        {
            Form mainForm = (Form)FormMainUI.Win32Window;           //hack
            // When called off the main window's thread, showForm reruns itself there through
            // Invoke, which waits for it to finish. The dialog is therefore owned by the main UI
            // thread, and the extra thread only waits.
            if (mainForm.InvokeRequired)
            {
                mainForm.Invoke(new MethodInvoker(showForm));
                return;
            }

            FormCaptcha newForm = new FormCaptcha(gUrl);
            newForm.cookies = cookies;            //copy link, no need for clone
            newForm.ShowDialog(FormMainUI.Win32Window);
            isGoodCaptcha = newForm.isGoodCaptcha();
            newForm.Dispose();
        }

        public bool checkCaptcha()
        {
            return isGoodCaptcha;
        }
    }
}
