/*
 * Runs a two-step password prompt for a fixture. The first valid entry is passed back into
 * ChangePassword as newPassword, and the second must match it before Set is raised and a 3-second
 * one-shot timer is armed. The timer raises Expire and shows a timeout alert unless the base
 * class's Done disarms it first. An invalid entry repeats the same step, a mismatch restarts from
 * the first step, and dismissing either prompt raises Cancel.
 */
using System;
using System.Threading;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dallatia
{
    public class ChangeLightPasswordHelper : LightHelper
    {
        const int MaxTime = 3000;
        public event EventHandler<String> Set;
        public event EventHandler Expire;
        public event EventHandler Cancel;

        public ChangeLightPasswordHelper(Page page, string cancelText):base(page, cancelText) { }

        /// <summary>
        /// newPassword is null on the first step and holds the first entry on the confirming step;
        /// it also picks the prompt message.
        /// </summary>
        public void ChangePassword(string newPassword = null) {
            Device.BeginInvokeOnMainThread(async () => {
                var config = new Acr.UserDialogs.PromptConfig();
                config.Message = newPassword == null ? "Input a new password for the fixture:" : "Input the password again:";
                config.Title = "Change Password";
                config.InputType = Acr.UserDialogs.InputType.NumericPassword;
                config.Placeholder = "4 digits";
                config.OkText = "OK";
                config.CancelText = mCancelText;
                var result = await Acr.UserDialogs.UserDialogs.Instance.PromptAsync(config);
                if (result.Ok) {
                    if (LightMessage.isValidPassword(result.Text))
                    {
                        if (newPassword == null)
                        {
                            ChangePassword(result.Text);
                        }
                        else if (result.Text.Equals(newPassword))
                        {
                            if (Set != null)
                            {
                                Set(this, newPassword);
                            }
                            startTimer();
                        }
                        else
                        {
                            await mPage.DisplayAlert("Password Mismatch", "The password is not same with your previous input.", "OK");
                            // Called with no argument, so the user starts over from the first
                            // entry.
                            ChangePassword();
                        }
                    }
                    else
                    {
                        await mPage.DisplayAlert("Invalid Password", "The password should be 4 digits.", "OK");
                        // Passing newPassword through keeps the user on whichever step they were
                        // on.
                        ChangePassword(newPassword);
                    }
                } else {
                    if (Cancel != null)
                    {
                        Cancel(this, new EventArgs());
                    }
                }
            });
        }

        /// <summary>
        /// A call before expiry pushes the deadline back to a full MaxTime from now instead of
        /// creating a second timer.
        /// </summary>
        public void startTimer()
        {
            if (timer == null)
            {
                timer = new System.Threading.Timer(new TimerCallback(delegate (object stateInfo)
                {
                    if (Expire != null)
                    {
                        Expire(this, new EventArgs());
                    }
                    Device.BeginInvokeOnMainThread(delegate ()
                    {
                        mPage.DisplayAlert("Timeout", "No response received from the fixture.", "OK");
                    });
                }), null, MaxTime, 0);
            }
            else
            {
                timer.Change(MaxTime, 0);
            }
        }
    }
}
