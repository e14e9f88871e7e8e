using System;
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using Xamarin.Forms;

namespace XLabControls
{
	/// <summary>
	/// The fixture list: a button with the name of each light in ItemsSource, marked offline while the
	/// light is not available and marked for deletion while Editing. Redraws on the main thread.
	/// </summary>
	public class LightListView : StackLayout
	{
		public static readonly BindableProperty ItemsSourceProperty =
			BindableProperty.Create("ItemsSource", typeof(IEnumerable), typeof(LightListView), null, propertyChanged: OnItemsSourceChanged);

		public IEnumerable ItemsSource
		{
			get { return (IEnumerable)GetValue(ItemsSourceProperty); }
			set { SetValue(ItemsSourceProperty, value); }
		}

		public event EventHandler<EventArgs<object>> ItemSelected;

		private bool editing;
		public bool Editing
		{
			get { return editing; }
			set
			{
				editing = value;
				NeedsReload = true;
			}
		}

		private bool needsReload;
		/// <summary>
		/// Setting it from any thread redraws the list once on the main thread.
		/// </summary>
		public bool NeedsReload
		{
			get { return needsReload; }
			set
			{
				needsReload = value;
				if (value)
				{
					Device.BeginInvokeOnMainThread(Reload);
				}
			}
		}

		private static void OnItemsSourceChanged(BindableObject bindable, object oldValue, object newValue)
		{
			var list = (LightListView)bindable;
			if (oldValue is INotifyCollectionChanged oldItems)
			{
				oldItems.CollectionChanged -= list.OnCollectionChanged;
			}
			if (newValue is INotifyCollectionChanged newItems)
			{
				newItems.CollectionChanged += list.OnCollectionChanged;
			}
			list.NeedsReload = true;
		}

		private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			NeedsReload = true;
		}

		private void Reload()
		{
			if (!needsReload)
			{
				return;
			}
			needsReload = false;
			Children.Clear();
			foreach (Dallatia.Light light in ItemsSource?.Cast<object>().ToList() ?? new System.Collections.Generic.List<object>())
			{
				var button = new Button { Text = light.Name };
				button.Clicked += (sender, e) => ItemSelected?.Invoke(this, new EventArgs<object>(light));
				var row = new StackLayout { Orientation = StackOrientation.Horizontal, Children = { button } };
				if (!light.Available)
				{
					row.Children.Add(new Label { Text = "offline" });
				}
				if (Editing)
				{
					row.Children.Add(new Label { Text = "(tap to delete)" });
				}
				Children.Add(row);
			}
		}
	}
}
