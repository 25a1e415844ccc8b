// Stand-in for Android's Android.Views menus: IMenu and IMenuItem, items kept in Android's order (by order, then insertion).
using System.Collections.Generic;

namespace Android.Views
{
	public interface IMenu
	{
		IMenuItem Add(int groupId, int itemId, int order, string title);
		IMenuItem Add(string title);
		int Size();
		IMenuItem GetItem(int index);
		IMenuItem FindItem(int id);
		void RemoveItem(int id);
		void Clear();
	}

	public interface IMenuItem
	{
		int ItemId { get; }
		int GroupId { get; }
		int Order { get; }
		string Title { get; }
	}

	internal sealed class MenuImpl : IMenu
	{
		readonly List<MenuItemImpl> items = new List<MenuItemImpl>();

		public IMenuItem Add(int groupId, int itemId, int order, string title)
		{
			var item = new MenuItemImpl(groupId, itemId, order, title);
			int index = items.Count;
			for (int i = items.Count - 1; i >= 0; i--) {
				if (items[i].Order <= order) { index = i + 1; break; }
				index = i;
			}
			items.Insert(index, item);
			return item;
		}

		public IMenuItem Add(string title) => Add(0, 0, 0, title);
		public int Size() => items.Count;
		public IMenuItem GetItem(int index) => items[index];

		public IMenuItem FindItem(int id)
		{
			foreach (var item in items)
				if (item.ItemId == id)
					return item;
			return null;
		}

		/// <summary>
		/// This stub removes every item with this id, while Android's menu removes only the first
		/// one it finds.
		/// </summary>
		public void RemoveItem(int id) => items.RemoveAll(i => i.ItemId == id);
		public void Clear() => items.Clear();

		public IReadOnlyList<IMenuItem> Items => items;
	}

	internal sealed class MenuItemImpl : IMenuItem
	{
		public MenuItemImpl(int groupId, int itemId, int order, string title)
		{
			GroupId = groupId;
			ItemId = itemId;
			Order = order;
			Title = title;
		}

		public int ItemId { get; }
		public int GroupId { get; }
		public int Order { get; }
		public string Title { get; }

		public override string ToString() => ItemId + ": " + Title;
	}
}
