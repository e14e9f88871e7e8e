/*
 * Describes a text page: its title, an HTML resource name and an optional action button whose
 * press raises Action. ActionEnabled starts false.
 */
using System;

namespace Dallatia
{
    public class TextInfo
    {
        public string Title { get; set; }
        public string HtmlFile { get; set; }
		public string ActionTitle { get; set; }
		public bool ActionEnabled { get; set; }
  		public event EventHandler Action;

		public TextInfo(string title, string htmlFile)
		{
			Title = title;
			HtmlFile = htmlFile;
			ActionEnabled = false;
		}
        
		public void OnAction()
		{
			if (Action != null)
			{
				Action(this, EventArgs.Empty);
			}
		}
   }
}
