/*
 * Shows a MenuInfo as a column of themed buttons with the background-image effect, one per item.
 * Each button is followed by its description label when the item has one. Spacer views placed
 * before every button and after the last one share the spare height. A button press is mapped back
 * to its item index and passed to MenuInfo.
 */
using System;
using System.Collections.Generic;

using Xamarin.Forms;

namespace Dallatia
{
	public partial class MenuPage : ContentPage
	{
		private MenuInfo mMenu;

		/// <summary>
		/// Buttons are added in the same order as menu.Items, so a button's index here is its
		/// item's index.
		/// </summary>
		private List<Object> buttons = new List<object>();

		public MenuPage(MenuInfo menu)
		{
			InitializeComponent();
			
			mMenu = menu;
			BindingContext = menu;
			
			foreach (MenuItem item in menu.Items)
			{
				Button button = new Button();
				button.Text = item.Caption;
                button.TextColor = App.ThemeColor;
                button.FontSize = 16;
                button.FontAttributes = FontAttributes.Bold;
				button.HorizontalOptions = LayoutOptions.Center;
				button.VerticalOptions = LayoutOptions.Fill;
				button.WidthRequest = 297;
				button.HeightRequest = 40;
				BgImageEffect.SetBackgroundImage(button, ImageSource.FromFile("segments.png") as FileImageSource);
				BgImageEffect.SetHighlightedImage(button, ImageSource.FromFile("segments_highlight.png") as FileImageSource);
				// Enabled after both images are set, so the attached effect finds them in place.
				BgImageEffect.SetHasEffect(button, true);
				button.Clicked += OnMenuButton;

				buttons.Add(button);

				// Each spacer fills and expands, so the buttons are spread evenly down the layout.
				menuButtons.Children.Add(dummyView());
				menuButtons.Children.Add(button);

				if (item.Description != null)
				{
					Label label = new Label();
					label.Text = item.Description;
					label.TextColor = App.ThemeColor;
                    label.FontSize = 18;
                    label.FontAttributes = FontAttributes.Bold;
					label.HorizontalOptions = LayoutOptions.Start;
					label.Margin = new Thickness(40, 0);

					menuButtons.Children.Add(label);
				}
			}
			
			menuButtons.Children.Add(dummyView());
		}

		private View dummyView()
		{
			return new StackLayout() { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand };
		}

		void back(System.Object sender, System.EventArgs e)
		{
            Navigation.PopModalAsync();
		}

		void homepage(System.Object sender, System.EventArgs e)
		{
            App.ShowHomepage();
		}

        private void OnMenuButton(object sender, EventArgs e)
        {
			// IndexOf gives -1 for a sender that is not one of these buttons, and such presses are
			// dropped.
			int index = buttons.IndexOf(sender);

			if (index >= 0)
			{
				mMenu.OnMenuItemClicked(index);
			}
        }
    }
}
