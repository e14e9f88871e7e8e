/*
 * Prompts the user for a new fixture name. Once a valid name is given, it raises Set with that
 * name and arms a one-shot timeout, which raises Expire and shows a timeout alert unless Done
 * disarms it first. Names are trimmed and must be non-empty and at most 16 bytes in UTF-8;
 * otherwise an alert is shown and the prompt repeats. Dismissing the prompt raises Cancel instead.
 * The dialog work is posted to the main thread, while the timer callback runs on a thread-pool
 * thread.
 */
using System;
using System.Threading;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dallatia
{
    public class ChangeLightNameHelper : LightHelper
    {
        /// <summary>
        /// Milliseconds, here 10 seconds, between raising Set and raising Expire.
        /// </summary>
        const int MaxTime = 10000;
        public event EventHandler<String> Set;
        public event EventHandler Expire;
        public event EventHandler Cancel;

        public ChangeLightNameHelper(Page page, string cancelText):base(page, cancelText) { }

        public void ChangeName()
        {
            Device.BeginInvokeOnMainThread(async () => {
                var config = new Acr.UserDialogs.PromptConfig();
                config.Message = "Input a new name for the fixture:";
                config.Title = "Change Name";
                config.InputType = Acr.UserDialogs.InputType.Default;
                config.Placeholder = "16 or less characters";
                config.OkText = "OK";
                config.CancelText = mCancelText;
                var result = await Acr.UserDialogs.UserDialogs.Instance.PromptAsync(config);
                if (result.Ok)
                {
                    string newName = result.Text;
                    if (newName != null)
                    {
                        newName = newName.Trim();
                    }
                    // The limit counts UTF-8 bytes, not characters: eight two-byte letters already
                    // reach 16, so a ninth is rejected.
                    if (String.IsNullOrEmpty(newName) || System.Text.Encoding.UTF8.GetBytes(newName).Length>16) {
                        await mPage.DisplayAlert("Name Your Fixture", "Please specify a name with 16 or less letters or numbers.", "OK");
                        // Re-prompts by posting a fresh dialog; the current call does not wait for
                        // it.
                        ChangeName();
                    } else {
                        if (Set != null)
                        {
                            Set(this, newName);
                        }

                        // The timer is created once and reused; a later rename only re-arms it,
                        // and period 0 makes it fire at most once per arming.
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
                else
                {
                    if (Cancel != null)
                    {
                        Cancel(this, new EventArgs());
                    }
                }
            });
        }
    }
}
