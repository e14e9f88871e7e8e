/*
 * Describes a menu as data: a title, a description and captioned items, each with an optional
 * description. MenuPage draws one button per item and reports presses through OnMenuItemClicked,
 * which raises MenuItemClicked with the item's index.
 */
using System;

namespace Dallatia
{
	public class MenuItem
	{
		public string Caption;
		public string Description;

		public MenuItem(string caption, string description = null)
		{
			Caption = caption;
			Description = description;
		}
	}

	public class MenuInfo
	{
        public string Title { get; set; }
        public string Description { get; set; }
        public MenuItem[] Items { get; set; }

		public event EventHandler<int> MenuItemClicked;

		public void OnMenuItemClicked(int index)
		{
			if (MenuItemClicked != null)
			{
				MenuItemClicked(this, index);
			}
		}
	}
}
