/*
 * Base for the prompt helpers: holds the page used for alerts, the cancel button text and the
 * shared timeout timer that Done disarms.
 */
using System.Threading;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dallatia
{
    public abstract class LightHelper
    {
        protected Page mPage;
        protected string mCancelText;
        protected System.Threading.Timer timer;

        public LightHelper(Page page, string cancelText)
        {
            mPage = page;
            mCancelText = cancelText;
        }

        public void Done()
        {
            timer.Change(Timeout.Infinite, 0);
        }
    }
}
