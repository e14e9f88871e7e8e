/*
 * Shows a TextInfo as HTML. The text is read from an embedded resource named "Dallatia.Droid."
 * followed by HtmlFile and loaded into a WebView. The base URL comes from the platform IBaseUrl
 * service. The back, homepage and action handlers pop the modal page, open the homepage or raise
 * the TextInfo's Action.
 */
using System;
using System.Reflection;
using Xamarin.Forms;

namespace Dallatia
{
    public partial class TextPage : ContentPage
    {
		private TextInfo mText;
		
        public TextPage(TextInfo textInfo)
        {
            InitializeComponent();
            
            BindingContext = textInfo;
            mText = textInfo;
            
			// Help pages are embedded resources named "Dallatia.Droid." plus HtmlFile.
			var assembly = typeof(TextPage).GetTypeInfo().Assembly;
			var ns = "Dallatia.Droid.";
			var stream = assembly.GetManifestResourceStream(ns + textInfo.HtmlFile);
			// Stays empty when no resource matches, so the page shows blank rather than failing.
			var text = "";
			if (stream != null)
			{
				using (var reader = new System.IO.StreamReader(stream))
				{
					text = reader.ReadToEnd();
				}
			}

            var source = new HtmlWebViewSource();
            source.Html = text;

            // Relative links and images in the HTML resolve against this platform-supplied base
            // URL.
            source.BaseUrl = DependencyService.Get<IBaseUrl>().Get();
            webView.Source = source;
        }

        void back(System.Object sender, System.EventArgs e)
        {
            Navigation.PopModalAsync();
        }

		void homepage(System.Object sender, System.EventArgs e)
		{
            App.ShowHomepage();
        }
        
        void action(System.Object sender, System.EventArgs e)
        {
			mText.OnAction();
        }
    }
}
