// Stand-in for Acr.UserDialogs, which the registry does not serve: the prompt and progress dialogs the app
// opens appear on the text screen (Screen.cs) and are answered there with `ok [TEXT]` or `cancel`.
using System;
using System.Threading;
using System.Threading.Tasks;
using Android.App;

namespace Acr.UserDialogs
{
    public enum InputType { Default, NumericPassword }

    public enum MaskType { Black, None }

    public class PromptConfig
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string Placeholder { get; set; }
        public string OkText { get; set; } = "OK";
        public string CancelText { get; set; } = "Cancel";
        public InputType InputType { get; set; }
    }

    public class PromptResult
    {
        public PromptResult(bool ok, string text) { Ok = ok; Text = text; }
        public bool Ok { get; }
        public string Text { get; }
    }

    public class ProgressDialogConfig
    {
        public string Title { get; set; }
        public string CancelText { get; set; }
        public Action OnCancel { get; set; }
        public bool IsDeterministic { get; set; }
        public bool AutoShow { get; set; } = true;
        public MaskType MaskType { get; set; }

        public ProgressDialogConfig SetCancel(string cancelText, Action onCancel)
        {
            CancelText = cancelText;
            OnCancel = onCancel;
            return this;
        }
    }

    public interface IUserDialogs
    {
        Task<PromptResult> PromptAsync(PromptConfig config, CancellationToken? cancelToken = null);
    }

    public static class UserDialogs
    {
        public static IUserDialogs Instance { get; private set; }

        /// <summary>
        /// The activity is not used. Prompts open on the text screen instead of over the activity,
        /// as the Android library shows them.
        /// </summary>
        public static void Init(Activity activity) { Instance = new ScreenDialogs(); }

        class ScreenDialogs : IUserDialogs
        {
            public Task<PromptResult> PromptAsync(PromptConfig config, CancellationToken? cancelToken = null)
            {
                var result = new TaskCompletionSource<PromptResult>();
                var dialog = new AndroidStub.Dialog("prompt", config.Title, (config.Message == null ? "" : config.Message + " ") + "(" + config.Placeholder + ")",
                    config.OkText, config.CancelText, (ok, text) => result.TrySetResult(new PromptResult(ok, text ?? "")));
                AndroidStub.Screen.Open(dialog);
                cancelToken?.Register(() =>
                {
                    AndroidStub.Screen.Dismiss(dialog);
                    result.TrySetCanceled();
                });
                return result.Task;
            }
        }
    }

    public class ProgressDialog
    {
        readonly ProgressDialogConfig config;
        AndroidStub.Dialog dialog;

        /// <summary>
        /// The activity, IsDeterministic and MaskType are never read here. The dialog shows only
        /// its title and cancel text, with no percentage and no mask.
        /// </summary>
        public ProgressDialog(ProgressDialogConfig config, Activity activity)
        {
            this.config = config;
            Title = config.Title;
            if (config.AutoShow)
                Show();
        }

        string title;

        public string Title
        {
            get { return title; }
            set
            {
                title = value;
                if (dialog != null)
                    dialog.Title = value;
            }
        }

        public bool IsShowing => dialog != null && AndroidStub.Screen.IsOpen(dialog);

        public void Show()
        {
            if (IsShowing)
                return;
            dialog = new AndroidStub.Dialog("progress", Title, null, null, config.CancelText, (ok, text) => config.OnCancel?.Invoke());
            AndroidStub.Screen.Open(dialog);
        }

        public void Hide()
        {
            if (dialog != null)
                AndroidStub.Screen.Dismiss(dialog);
        }
    }
}
